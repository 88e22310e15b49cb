/*
 * Models one chip tag/value element and converts it to and from bytes. Elements are built from
 * ASCII text, a string or integer of BCD digits, a big-endian binary integer, or raw bytes.
 * SerializeTo and DeserializeFrom write and read the element as TLV: a one- or two-byte tag, a
 * short- or long-form length, then the value bytes. Naming, display text and numeric decoding go
 * through the ChipTagInfo that ChipTags.GetTagInfo returns for the tag. Scaled decimals divide a
 * decoded integer by a power of ten from PowersOf10.
 */
using System;
using System.IO;
using System.Text;
using MsrLib;

namespace OperaServiceLibrary.SyroLix
{
    /// <summary>
    /// Represents a single tag/value pair from or to be written to a card chip.
    /// </summary>
    [Serializable]
    public sealed class ChipDataElement : IFormattable
    {
        /// <summary>
        /// The tag is stored in 16 bits; ValidateTagId allows only 1 to 65535 before the cast, so
        /// the cast never loses bits.
        /// </summary>
        private readonly ushort _tagId;
        /// <summary>
        /// The byte[] constructor keeps the caller's array without copying it, so later changes to
        /// that array show through here.
        /// </summary>
        private readonly byte[] _value;
        /// <summary>
        /// Set by the text factories, or filled the first time StringValue formats the value, so
        /// later reads skip the formatter.
        /// </summary>
        private string _stringValue;

        public int TagId { get { return _tagId; } }

        public byte[] Value { get { return _value; } }

        static void ValidateTagId(int tagId)
        {
            // Zero is rejected along with negatives, so a stray 00 byte read as a tag makes
            // construction throw.
            if (tagId <= 0 || tagId > ushort.MaxValue)
                throw new ArgumentException("Invalid tagId", "tagId");
        }

        /// <summary>
        /// No validation here; each caller checks tagId first. Encoding.ASCII turns non-ASCII
        /// characters into '?', while _stringValue keeps the text as given.
        /// </summary>
        private ChipDataElement(int tagId, string text)
        {
            _tagId = (ushort)tagId;
            _stringValue = text;
            _value = Encoding.ASCII.GetBytes(text);
        }

        public static ChipDataElement CreateText(int tagId, string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            ValidateTagId(tagId);
            return new ChipDataElement(tagId, text);
        }

        static int GetNybble(char ch)
        {
            // Returns the 0 to 15 value for characters in these three ranges, or -1 for anything
            // else; CreateBcd relies on that -1.
            if (ch >= '0' && ch <= '?')
                return ch - '0';
            if (ch >= 'A' && ch <= 'F')
                return ch - 'A' + 10;
            if (ch >= 'a' && ch <= 'f')
                return ch - 'a' + 10;
            return -1;
        }

        public static ChipDataElement CreateBcd(int tagId, string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            ValidateTagId(tagId);
            // Empty text gives an empty value through the text constructor, with "" as its cached
            // string.
            if (text.Length == 0)
                return new ChipDataElement(tagId, text);
            // Odd-length input gets a leading zero so each byte holds two digits: "123" becomes
            // "0123", stored as 01 23.
            if (text.Length % 2 != 0)
                text = "0" + text;
            byte[] v = new byte[text.Length / 2];
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                int a = GetNybble(text[i]);
                a = a << 4 | GetNybble(text[i + 1]);
                // A -1 from either character makes a negative, because -1 shifted left stays
                // negative and -1 ORed with anything is -1, so one check covers both digits.
                if (a < 0)
                    throw new ArgumentException("Invalid characters in string", "text");
                v[i >> 1] = (byte)a;
            }
            var ret = new ChipDataElement(tagId, v);
            // The cached string is the padded text, so StringValue returns "0123" for input "123".
            ret._stringValue = text;
            return ret;
        }

        public static ChipDataElement CreateBcd(int tagId, int value, int digits)
        {
            // Digits are rounded up to an even count, since whole bytes are filled.
            if (digits % 2 != 0)
                digits++;
            ValidateTagId(tagId);
            byte[] v = new byte[digits / 2];
            // Fills from the last byte backwards, two decimal digits per byte. For 1234 in 5
            // digits (rounded to 3 bytes) this gives 00 12 34; leading bytes stay zero.
            for (int i = v.Length - 1; i >= 0 && value > 0; i--)
            {
                int ones = value % 10;
                value /= 10;
                int tens = value % 10;
                value /= 10;
                v[i] = (byte)(tens << 4 | ones);
            }
            // Anything left over means the number needs more digits. A negative value skips the
            // loop and also ends up here.
            if (value != 0)
                throw new InvalidOperationException("CreateBcd(): the value did not fit into the specified number of digits!");
            return new ChipDataElement(tagId, v);
        }

        public static ChipDataElement CreateBin(int tagId, int value, int size)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value", value, "Value may not be negative");
            if (size < 0)
                throw new ArgumentOutOfRangeException("size", size, "Size may not be negative");
            ValidateTagId(tagId);
            byte[] v = new byte[size];
            // Fills from the last byte backwards, giving big-endian order: 0x1234 with size 3
            // becomes 00 12 34.
            for (int i = v.Length - 1; i >= 0 && value > 0; i--)
            {
                v[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
            // Bytes left over mean the value is too big for size bytes; a value of 0 with size 0
            // gives an empty array.
            if (value != 0)
                throw new InvalidOperationException("CreateBin(): the value did not fit into the specified number of bytes!");
            return new ChipDataElement(tagId, v);
        }

        public ChipDataElement(int tagId, byte[] value)
        {
            if (value == null) throw new ArgumentNullException("value");
            ValidateTagId(tagId);
            _tagId = (ushort)tagId;
            _value = value;
        }

        public ChipDataElement(int tagId, ArraySegment<byte> value)
        {
            ValidateTagId(tagId);
            _tagId = (ushort)tagId;
            byte[] v = new byte[value.Count];
            // The check on Count lets an empty segment, even one with no array, give an empty
            // value. Otherwise the bytes are copied, so the element does not share the segment's
            // array.
            if (value.Count > 0)
                Array.Copy(value.Array, value.Offset, v, 0, value.Count);
            _value = v;
        }

        /// <summary>
        /// Tags 0x1000 to 0x10FF, the same two-byte range that ReadTagId accepts after a first byte
        /// of 0x10.
        /// </summary>
        public bool IsInteracTag { get { return (_tagId & 0xFF00) == 0x1000; } }

        string TagIdString
        {
            // Tags up to 0x7F are shown as two hex digits, larger ones as four, so 0x82 is shown
            // as "0082".
            get { return _tagId <= (ushort)0x7F ? _tagId.ToString("X2") : _tagId.ToString("X4"); }
        }

        bool LooksLikeText
        {
            get
            {
                var value = _value;
                if (value == null)
                    return false;
                for (int i = 0; i < value.Length; i++)
                    if (value[i] < 0x20 || value[i] >= 0x7F)
                        return false;
                return true;
            }
        }

        public ChipTagInfo GetTagInfo(bool throwOnError)
        {
            return ChipTags.GetTagInfo(this.TagId, throwOnError);
        }

        public string PrintableValue
        {
            get
            {
                // Display text is built by the tag's ChipTagInfo, which falls back to braces
                // around ASCII text or hex when no formatter works.
                var info = GetTagInfo(true);
                return info.GetPrintableValue(this);
            }
        }

        public string StringValue
        {
            get
            {
                if (_stringValue != null)
                    return _stringValue;
                var info = GetTagInfo(false);
                if (info == null || info.Formatter == null)
                    throw new NotSupportedException("Do not know how to convert tag ID " + TagIdString + " value to text!");

                // Unlike PrintableValue this passes false and throws when there is no
                // formatter, not falling back to a hex dump.
                return _stringValue = info.Formatter.GetStringValue(this);
            }
        }

        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// format and prov are not used. The result looks like "9F02 name = value", with tags below
        /// 256 shown in two invariant hex digits.
        /// </summary>
        public string ToString(string format, IFormatProvider prov)
        {
            var info = GetTagInfo(true);
            var sb = new StringBuilder();
            sb.Append(info.TagId.ToString(info.TagId < 256 ? "X2" : "X4", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(' ');
            sb.Append(info.TagName).Append(" = ").Append(info.GetPrintableValue(this));
            return sb.ToString();
        }

        static void WriteTlvLength(Stream s, int length)
        {
            // Below 127 the length fits in one byte. From 127 upward the long form is written,
            // which ReadTlvLength also reads back.
            if (length < 127)
                s.WriteByte((byte)length);
            else
                WriteLongFormLength(s, length);
        }

        static void WriteLongFormLength(Stream s, int length)
        {
            WriteLongFormLengthByte(s, length, 0);
        }

        private static void WriteLongFormLengthByte(Stream s, int length, int bytecount)
        {
            // Recursion writes the most significant byte first. For 300 (0x012C) the innermost
            // call writes the count byte 0x82, and the unwinding calls write 01 and then 2C.
            if (length > 255)
                WriteLongFormLengthByte(s, length >> 8, bytecount + 1);
            else
                s.WriteByte((byte)(0x80 | (bytecount + 1)));
            s.WriteByte((byte)(length & 0xFF));
        }

        internal void SerializeTo(Stream s)
        {                                                                                               
            // Tags up to 255 take one byte; larger tags take two bytes, high byte first.
            if (_tagId <= 255)
                s.WriteByte((byte)_tagId);
            else
            {
                s.WriteByte((byte)(_tagId >> 8));
                s.WriteByte((byte)(_tagId & 0xFF));
            }
            WriteTlvLength(s, _value.Length);
            s.Write(_value, 0, _value.Length);
        }

        static int ReadTagId(Stream s)
        {
            int id0 = s.ReadByte();
            // Low five bits all set in the first byte mean a second tag byte follows, as in 9F 02
            // giving 0x9F02.
            // A first byte of 0x10 likewise starts a two-byte Interac tag in the 0x10xx range.
            if ((id0 & 0x1F) == 0x1F || id0 == 0x10)
                id0 = id0 << 8 | s.ReadByte();
            return (ushort)id0;
        }

        static int ReadTlvLength(Stream s)
        {
            var v = s.ReadByte();
            if (v < 0)
                throw new EndOfStreamException();
            // Short form: a first byte below 128 is the length itself.
            if (v < 128)
                return v;
            // Long form: the low seven bits count the big-endian length bytes that follow, so 82
            // 01 2C reads as 300 and a bare 0x80 reads as 0.
            int count = v & 0x7F;
            v = 0;
            while (count-- > 0)
            {
                int b = s.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                // Checked before the shift, so a length that would pass int.MaxValue throws
                // instead of wrapping round to a negative number.
                if (v > (int.MaxValue >> 8))
                    throw new InvalidDataException("TLV length is out of range");
                v = (v << 8) | b;
            }
            return v;
        }

        private static byte[] ReadValueBytes(Stream s, int len)
        {
            if (s.CanSeek)
            {
                // On a seekable stream, a length larger than the remaining bytes throws before any
                // buffer is allocated.
                if (len > s.Length - s.Position)
                    throw new EndOfStreamException();
                var buf = new byte[len];
                int read = 0;
                while (read < len)
                {
                    // Read may return fewer bytes than asked for, so the loop runs until len bytes
                    // have arrived.
                    int n = s.Read(buf, read, len - read);
                    if (n <= 0)
                        throw new EndOfStreamException();
                    read += n;
                }
                return buf;
            }
            // Without a length check, bytes are gathered in 4 KB chunks, so memory grows only with
            // the data that actually arrives, not with the declared length.
            using (var ms = new MemoryStream())
            {
                var chunk = new byte[4096];
                int remaining = len;
                while (remaining > 0)
                {
                    int n = s.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (n <= 0)
                        throw new EndOfStreamException();
                    ms.Write(chunk, 0, n);
                    remaining -= n;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// This element alone in TLV form, as SerializeTo writes it.
        /// </summary>
        public byte[] SerializeTLV()
        {
            var ms = new MemoryStream();
            SerializeTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The same value under another tag; the value array is shared.
        /// </summary>
        public ChipDataElement CloneWithNewTagId(int tagId)
        {
            // The tag passes through the public constructor, so an out-of-range tagId throws
            // ArgumentException.
            return new ChipDataElement(tagId, _value);
        }

        internal static ChipDataElement DeserializeFrom(Stream s)
        {
            // Tag, length and value are read in order, leaving the stream at the next element so
            // repeated calls walk a TLV list.
            int tag = ReadTagId(s);
            int len = ReadTlvLength(s);
            var buf = ReadValueBytes(s, len);
            return new ChipDataElement(tag, buf);
        }

        public int GetBcdValue()
        {
            var info = GetTagInfo(true);
            return info.GetBcdValue(this);
        }

        public int GetBinValue()
        {
            var info = GetTagInfo(true);
            return info.GetBinValue(this);
        }

        public decimal GetBinValue(int exponent)
        {
            var info = GetTagInfo(true);
            return info.GetBinValue(this, exponent);
        }
    }

    /// <summary>
    /// Holds one tag's id, a display name that defaults to the hex id, and an optional formatter.
    /// It turns elements into display text and decodes BCD or big-endian binary values into
    /// integers or power-of-ten-scaled decimals.
    /// </summary>
    [Serializable]
    public sealed class ChipTagInfo
    {
        private readonly int _tagId;
        private readonly string _tagName;
        private readonly IChipDataElementFormatter _formatter;

        public ChipDataElementFormatClass FormatClass { get { return _formatter != null ? _formatter.FormatClass : ChipDataElementFormatClass.Unknown; } }

        public bool IsInteracTag { get { return (_tagId & 0xFF00) == 0x1000; } }

        public int TagId { get { return _tagId; } }

        public string TagName { get { return _tagName; } }

        public IChipDataElementFormatter Formatter { get { return _formatter; } }

        internal static string FormatTagId(int tagId)
        {
            return tagId <= (ushort)0x7F ? tagId.ToString("X2") : tagId.ToString("X4");
        }

        public string TagIdString { get { return FormatTagId(_tagId); } }

        /// <summary>
        /// Printable ASCII only, 0x20 to 0x7E; an empty array counts as text and prints as "{}".
        /// </summary>
        private static bool LooksLikeText(byte[] _value)
        {
            byte[] value = _value;
            if (value == null)
                return false;
            for (int i = 0; i < value.Length; i++)
                if (value[i] < 0x20 || value[i] >= 0x7F)
                    return false;
            return true;
        }

        public string GetPrintableValue(ChipDataElement obj)
        {
            if (obj == null)
                return null;
            try
            {
                // Any exception from the formatter is swallowed and the raw fallback below is
                // used.
                if (_formatter != null)
                    return _formatter.GetStringValue(obj);
            }
            catch { }
            byte[] value = obj.Value;
            var sb = new StringBuilder();
            sb.Append('{');
            // Bytes 41 42 print as "{AB}"; bytes 01 FF print as "{0x01ff}".
            if (LooksLikeText(value))
                sb.Append(Encoding.ASCII.GetString(value, 0, value.Length));
            else
            {
                sb.EnsureCapacity(4 + value.Length * 2);
                sb.Append("0x");
                for (int i = 0; i < value.Length; i++)
                    sb.Append(value[i].ToString("x2"));
            }
            sb.Append('}');
            return sb.ToString();
        }

        public ChipTagInfo(int tagId, string tagName, IChipDataElementFormatter formatter)
        {
            _tagId = tagId;
            // _tagId is assigned first because TagIdString reads it for the default name.
            _tagName = tagName ?? this.TagIdString;
            _formatter = formatter;
        }

        public decimal GetBcdValue(ChipDataElement obj, decimal prescalar)
        {
            decimal value = GetBcdValue(obj);
            // Decimal division, so a prescalar of 0 throws DivideByZeroException.
            return value / prescalar;
        }

        public decimal GetBcdValue(ChipDataElement obj, int exponent)
        {
            // Exponent 2 turns a BCD value of 12345 into 123.45.
            return GetBcdValue(obj, PowersOf10.Get(exponent));
        }

        public int GetBcdValue(ChipDataElement obj)
        {
            var value = obj.Value;
            int x = 0;
            // Leading zero bytes add nothing, so they are skipped; an empty or all-zero value
            // returns 0.
            while (x < value.Length && value[x] == 0)
            {
                x++;
            }
            if (x >= value.Length)
                return 0;
            int acc = 0;
            for (; x < value.Length; x++)
            {
                byte v = value[x];
                // Each byte adds its high nibble and then its low nibble as decimal digits: 12 34
                // becomes 1234.
                acc *= 10;
                acc += (v >> 4) & 15;
                acc *= 10;
                acc += v & 15;
            }
            return acc;
        }

        public int GetBinValue(ChipDataElement obj)
        {
            var value = obj.Value;
            int x = 0;
            while (x < value.Length && value[x] == 0)
            {
                x++;
            }
            if (x >= value.Length)
                return 0;
            int acc = 0;
            for (; x < value.Length; x++)
            {
                byte v = value[x];
                // Big-endian accumulation: 01 2C becomes 300.
                acc <<= 8;
                acc |= v;
            }
            return acc;
        }

        public decimal GetBinValue(ChipDataElement obj, int exponent)
        {
            decimal const1 = GetBinValue(obj);
            return const1 / PowersOf10.Get(exponent);
        }

        public int GetNumericValue(ChipDataElement obj)
        {
            // Only Bcd and Binary decode; any other class, including Unknown when there is no
            // formatter, throws NotSupportedException.
            switch (FormatClass)
            {
                case ChipDataElementFormatClass.Bcd:
                    return GetBcdValue(obj);
                case ChipDataElementFormatClass.Binary:
                    return GetBinValue(obj);
                default:
                    throw new NotSupportedException(string.Format("No integer conversion defined for tag {0} with format class {1}",
                        FormatTagId(obj.TagId), FormatClass));
            }
        }

        public decimal GetNumericValue(ChipDataElement obj, int exponent)
        {
            decimal value;
            switch (FormatClass)
            {
                case ChipDataElementFormatClass.Bcd:
                    value = GetBcdValue(obj);
                    break;
                case ChipDataElementFormatClass.Binary:
                    value = GetBinValue(obj);
                    break;
                default:
                    throw new NotSupportedException(string.Format("No integer conversion defined for tag {0} with format class {1}",
                        FormatTagId(obj.TagId), FormatClass));
            }
            // The same scaling as GetBinValue(obj, exponent): 12345 with exponent 3 gives 12.345.
            return value / PowersOf10.Get(exponent);
        }
    }
}
