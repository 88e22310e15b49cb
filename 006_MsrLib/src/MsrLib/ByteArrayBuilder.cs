/*
 * Accumulates bytes in a growable memory stream, turning chars and strings into bytes through the
 * chosen text encoding (ASCII unless one is given) and turning numbers into packed BCD,
 * zero-padded decimal or uppercase hex digits. Each Append returns the builder itself so calls can
 * be chained, and ToByteArray copies out everything written so far. Single characters and numeric
 * fields are first staged in two small scratch arrays owned by the instance and then copied into
 * the stream. Every path except Append(byte) and the hex dump of a byte array ends in the
 * byte-array Append.
 */
using System;
using System.Text;
using System.IO;

// Since byte arrays only know about bytes, not encodings.. this creates an object covering a different string appending methods...
namespace MsrLib
{
    [Serializable]
    internal sealed class ByteArrayBuilder
    {
        /// <summary>
        /// Holds every appended byte; Length reads its length and ToByteArray copies it out.
        /// </summary>
        private readonly MemoryStream _ms;

        /// <summary>
        /// Applies only to char and string appends; the numeric appends write ASCII digit codes
        /// directly whatever this is.
        /// </summary>
        private readonly Encoding _encoding;

        /// <summary>
        /// Defaults to ASCII and an 8-byte starting capacity; the stream grows past that on its
        /// own.
        /// </summary>
        public ByteArrayBuilder() : this( Encoding.ASCII, 8 ) { }

        public ByteArrayBuilder( int initialCapacity ) : this( Encoding.ASCII, initialCapacity ) { }

        public ByteArrayBuilder( Encoding encoding ) : this( encoding, 8 ) { }

        public ByteArrayBuilder( Encoding encoding, int initialCapacity )
        {
            // text output encoding
            _ms = new MemoryStream( initialCapacity );
            _encoding = encoding;
        }

        public int Length
        {
            // Narrows the stream's long length to int.
            get { return (int)_ms.Length; }
        }
        public int Capacity
        {
            get { return _ms.Capacity; }
        }

        /// <summary>
        /// Has no body, so the calls made before bulk appends change no state; the memory stream
        /// enlarges itself as it is written.
        /// </summary>
        public void EnsureCapacity( int size )
        {
        }

        // appending simple ASCII characters
        public ByteArrayBuilder Append( byte b )
        {
            _ms.WriteByte( b );
            return this;
        }

        /// <summary>
        /// Scratch buffers shared by the char and numeric appends; the next such call overwrites
        /// them, so each method copies its staged bytes into the stream before returning.
        /// </summary>
        private readonly char[] onechar = new char[ 1 ];

        /// <summary>
        /// Its 16 bytes bound the staged output: at most 16 decimal or hex digits per call, and one
        /// encoded char must fit here.
        /// </summary>
        private readonly byte[] char_bytes = new byte[ 16 ];

        public ByteArrayBuilder Append( char ch )
        {
            onechar[ 0 ] = ch;
            // b is the number of bytes the encoder produced for the char, 1 under ASCII.
            int b = _encoding.GetBytes( onechar, 0, 1, char_bytes, 0 );
            return Append( char_bytes, 0, b );
        }

        public ByteArrayBuilder Append( char ch, int repeatCount )
        {
            onechar[ 0 ] = ch;
            // Encodes once and copies the same bytes repeatCount times, so a count of zero or less
            // writes nothing.
            int bytes_needed = _encoding.GetBytes( onechar, 0, 1, char_bytes, 0 );
            EnsureCapacity( (int)_ms.Length + bytes_needed * repeatCount );
            for ( int i = 0; i < repeatCount; i++ ) {
                Append( char_bytes, 0, bytes_needed );
            }
            return this;
        }

        // appending/building strings of data
        public ByteArrayBuilder AppendFormat( string format, params object[] args )
        {
            // A null provider makes string.Format use the current culture.
            return AppendFormat( null, format, args );
        }

        public ByteArrayBuilder AppendFormat( IFormatProvider provider, string format, params object[] args )
        {
            return Append( string.Format( provider, format, args ) );
        }

        public ByteArrayBuilder Append( string s )
        {
            // A null string appends nothing instead of throwing.
            if ( s == null ) {
                return this;
            }
            return Append( _encoding.GetBytes( s ) );
        }

        public ByteArrayBuilder Append( string s, int offset, int count )
        {
            // Unlike Append(string), a null s is not skipped here; Substring is called on it
            // directly.
            return Append( s.Substring( offset, count ) );
        }

        public ByteArrayBuilder Append( char[] s, int offset, int count )
        {
            // Only the exact null, 0, 0 combination is a no-op; a null array with any other range
            // reaches the encoder.
            if ( s == null && offset == 0 && count == 0 ) {
                return this;
            }
            return Append( _encoding.GetBytes( s, offset, count ) );
        }

        // appending byte arrays of data
        public ByteArrayBuilder Append( byte[] b )
        {
            if ( b == null ) {
                return this;
            }
            return Append( b, 0, b.Length );
        }

        public ByteArrayBuilder Append( byte[] b, int offset, int count )
        {
            // Same null, 0, 0 rule as the char-array overload; anything else goes straight to the
            // stream's Write.
            if ( b == null && offset == 0 && count == 0 ) {
                return this;
            }
            _ms.Write( b, offset, count );
            return this;
        }


        // appending numerics
        public ByteArrayBuilder AppendBcd( long value, int num_digits )
        {
            // Packs two decimal digits per byte, most significant first, odd digit counts padding
            // a leading zero nibble; 1234 with 4 digits gives 0x12 0x34, and with 5 gives 0x00
            // 0x12 0x34.
            int len_needed = ( num_digits + 1 ) / 2;

            for ( int i = len_needed - 1; i >= 0; --i ) {
                byte tb;
                // Once the value is used up, the remaining higher bytes become 0x00, which
                // supplies the leading zero padding.
                if ( value == 0 ) {
                    tb = 0;
                }
                else {
                    // The low digit lands in the low nibble here and the next digit in the high
                    // nibble, in the order the loop fills bytes from the right.
                    tb = (byte)( value % 10 );
                    value /= 10;
                    tb |= (byte)( ( value % 10 ) << 4 );
                    value /= 10;
                }
                char_bytes[ i ] = tb;
            }
            return Append( char_bytes, 0, len_needed );
        }

        public ByteArrayBuilder AppendBcd( int value, int num_digits )
        {
            // Same packing as the long overload, working on an int.
            int len_needed = ( num_digits + 1 ) / 2;

            for ( int i = len_needed - 1; i >= 0; --i ) {
                byte tb;
                if ( value == 0 ) {
                    tb = 0;
                }
                else {
                    tb = (byte)( value % 10 );
                    value /= 10;
                    tb |= (byte)( ( value % 10 ) << 4 );
                    value /= 10;
                }
                char_bytes[ i ] = tb;
            }
            return Append( char_bytes, 0, len_needed );
        }

        private static byte ToHexDigit( byte b )
        {
            // OR with '0' equals adding it because '0' has a zero low nibble and b < 10; 10 to 15
            // map to 'A' to 'F', so only inputs 0 to 15 are meaningful.
            if ( b < 10 ) {
                return (byte)( b | '0' );
            }
            return (byte)( b + 'A' - 10 );
        }

        public ByteArrayBuilder AppendDec( long value, int num_digits )
        {
            byte[] tc = char_bytes;
            // x counts digits written and is capped both by num_digits and by the 16-byte scratch
            // array.
            int x = 0;
            for ( ; x < tc.Length && x < num_digits; ++x ) {
                byte tb;
                if ( value == 0 ) {
                    tb = (byte)'0';
                }
                else {
                    byte v = (byte)( value % 10 );
                    value /= 10;
                    tb = (byte)( v | '0' );
                }
                // Digits fill the scratch array from its end backward; for 42 with 5 digits
                // tc[11..15] holds "00042", and 12345 with 3 digits keeps only "345".
                tc[ tc.Length - x - 1 ] = tb;
            }
            return Append( tc, tc.Length - x, x );
        }

        public ByteArrayBuilder AppendDec( int value, int num_digits )
        {
            byte[] tc = char_bytes;
            int x = 0;
            for ( ; x < tc.Length && x < num_digits; ++x ) {
                byte tb;
                if ( value == 0 ) {
                    tb = (byte)'0';
                }
                else {
                    byte v = (byte)( value % 10 );
                    value /= 10;
                    tb = (byte)( v | '0' );
                }
                tc[ tc.Length - x - 1 ] = tb;
            }
            // Appends just the x digits at the tail of the scratch array, in
            // most-significant-first order.
            return Append( tc, tc.Length - x, x );
        }

        public ByteArrayBuilder AppendHex( byte[] value )
        {
            // Each byte becomes two uppercase hex chars, high nibble first, so 0x3A gives "3A".
            EnsureCapacity( Length + value.Length * 2 );
            foreach ( byte b in value ) {
                byte hi, low;

                hi = (byte)( b >> 4 );
                this.Append( ToHexDigit( hi ) );
                low = (byte)( b & 0xf );
                this.Append( ToHexDigit( low ) );
            }
            return this;
        }

        public ByteArrayBuilder AppendHex( int value, int num_digits )
        {
            byte[] tc = char_bytes;
            int x = 0;
            for ( ; x < tc.Length && x < num_digits; ++x ) {
                byte tb;
                if ( value == 0 ) {
                    tb = (byte)'0';
                }
                else {
                    // Takes the low nibble and shifts right by four, so 255 with 4 digits gives
                    // "00FF".
                    tb = ToHexDigit( (byte)( value & 15 ) );
                    value >>= 4;
                }
                tc[ tc.Length - x - 1 ] = tb;
            }
            return Append( tc, tc.Length - x, x );
        }

        public byte[] ToByteArray()
        {
            // MemoryStream.ToArray returns a copy, so later appends do not change an array already
            // handed out.
            return _ms.ToArray();
        }
    }
}
