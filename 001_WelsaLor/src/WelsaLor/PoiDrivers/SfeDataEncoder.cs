using System;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Builds the plain text of a secure form entry and hands it to an encryption callback. The
    /// plain text is a 4-byte big-endian UTC timestamp (seconds since 1970) followed by one
    /// record per field: the field id, its type ('n' digits packed two to a byte, an odd count
    /// ending in a 0xF nibble, or 'a' bytes as given), the data length and the data. The
    /// capacity given to the constructor bounds the plain text (what one block of the key can
    /// take); Dispose clears it.
    /// </summary>
    internal sealed class SfeDataEncoder : IDisposable
    {
        private byte[] _buffer;
        private int _length;

        public SfeDataEncoder(int capacity)
        {
            _buffer = new byte[capacity];
        }

        public void WriteTimestamp()
        {
            long seconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Reserve(4);
            for (int shift = 24; shift >= 0; shift -= 8)
                _buffer[_length++] = (byte)(seconds >> shift);
        }

        public void AddNumeric(int id, string digits)
        {
            AddNumeric(id, System.Text.Encoding.ASCII.GetBytes(digits));
        }

        /// <summary>
        /// Adds ASCII digits packed two to a byte, e.g. "12345" becomes 12 34 5F.
        /// </summary>
        public void AddNumeric(int id, byte[] digits)
        {
            byte[] packed = new byte[(digits.Length + 1) / 2];
            for (int i = 0; i < digits.Length; i++)
            {
                if (digits[i] < '0' || digits[i] > '9')
                    throw new ArgumentException("Field " + id + " is not numeric");
                packed[i / 2] |= (byte)((digits[i] - '0') << (i % 2 == 0 ? 4 : 0));
            }
            if (digits.Length % 2 == 1)
                packed[packed.Length - 1] |= 0x0F;
            AddField(id, 'n', packed);
            Array.Clear(packed, 0, packed.Length);
        }

        public void AddByteArray(int id, byte[] data)
        {
            AddField(id, 'a', data);
        }

        /// <summary>
        /// Encrypts the plain text with the callback; the copy handed to it is cleared afterwards.
        /// </summary>
        public byte[] GetCiphertext(Func<byte[], byte[]> encrypt)
        {
            byte[] plain = new byte[_length];
            Array.Copy(_buffer, plain, _length);
            try
            {
                return encrypt(plain);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        public void Dispose()
        {
            if (_buffer != null)
                Array.Clear(_buffer, 0, _buffer.Length);
            _buffer = null;
            _length = 0;
        }

        private void AddField(int id, char type, byte[] data)
        {
            if (id < 0 || id > 255 || data.Length > 255)
                throw new ArgumentOutOfRangeException("id", "Field " + id + " does not fit a record");
            Reserve(3 + data.Length);
            _buffer[_length++] = (byte)id;
            _buffer[_length++] = (byte)type;
            _buffer[_length++] = (byte)data.Length;
            Array.Copy(data, 0, _buffer, _length, data.Length);
            _length += data.Length;
        }

        private void Reserve(int count)
        {
            if (_buffer == null)
                throw new ObjectDisposedException("SfeDataEncoder");
            if (_length + count > _buffer.Length)
                throw new InvalidOperationException("Secure form data exceeds " + _buffer.Length + " bytes");
        }
    }
}
