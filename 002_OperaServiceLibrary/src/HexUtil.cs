/*
 * Converts between hex text and bytes using a lowercase digit table. Parsing reads two characters
 * per byte and lowercases letters first, so "4F" and "4f" both give 0x4F; output is always
 * lowercase. The string-returning overloads check for null and zero length, then delegate to the
 * StringBuilder overloads. Those do the digit work and can insert a separator after every few
 * bytes.
 */
using System;
using System.Text;

namespace OperaServiceLibrary
{
    public static class HexUtil
    {
        private static readonly string HexMap = "0123456789abcdef";

        public static char HexFromDigit(int x)
        {
            return HexMap[x];
        }

        public static byte HexToDigit(char c)
        {
            // Convert any uppercase letters to lower case.
            c = (char)(c | 0x20);
            // OR-ing 0x20 turns 'F' into 'f' (15) and leaves digits unchanged; a character not in
            // the table gives IndexOf -1, which casts to 255.
            return (byte)HexMap.IndexOf(c);
        }

        public static byte[] HexToBytes(char[] s)
        {
            if (null == s)
                return null;

            // Odd-length input drops the last character: "abc" yields the single byte 0xab.
            byte[] b = new byte[s.Length / 2];
            for (int ib = 0, is1 = 0; ib < b.Length; ib++, is1 += 2)
            {
                // High nibble first: "4F" gives (4 << 4) | 15 = 0x4F.
                int x = (HexToDigit(s[is1]) << 4) | HexToDigit(s[is1 + 1]);
                b[ib] = (byte)x;
            }
            return b;
        }

        // original String version.
        public static byte[] HexToBytes(string s)
        {
            if (null == s)
                return null;

            byte[] b = new byte[s.Length / 2];
            for (int ib = 0, is1 = 0; ib < b.Length; ib++, is1 += 2)
            {
                int x = (HexToDigit(s[is1]) << 4) | HexToDigit(s[is1 + 1]);
                b[ib] = (byte)x;
            }
            return b;
        }

        public static string HexFromBytes(byte[] b)
        {
            if (null == b)
                return null;

            return HexFromBytes(b, 0, b.Length);
        }

        public static string HexFromBytes(byte[] b, int sep_every, string separator)
        {
            if (null == b)
                return null;

            return HexFromBytes(b, 0, b.Length, sep_every, separator);
        }

        public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length)
        {
            sb.EnsureCapacity(sb.Length + (length * 2));

            for (int i = start + length, ib = start, is1 = 0; ib < i; ib++, is1 += 2)
            {
                byte o = ba[ib];
                // The high nibble is written first, so 0xA7 appends 'a' then '7'.
                sb.Append(HexMap[o >> 4]);
                sb.Append(HexMap[o & 15]);
            }
        }

        public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length, int sep_every, string separator)
        {
            if (sep_every <= 0 || String.IsNullOrEmpty(separator))
            {
                HexFromBytes(sb, ba, start, length);
                return;
            }
            int required = (sb.Length) + (length * 2) + (separator.Length * (length / sep_every)); // capacity = current_length + ((size_of_byte_array * 2) + (separator_length * (size_of_byte_array / how_often_need_seperator)))
            sb.EnsureCapacity(sb.Length + (length * 2)); ;

            int ae = start + length;
            int every = sep_every;
            for (int i = start, is1 = 0; i < ae; i++, is1 += 2)
            {
                byte o = ba[i];
                sb.Append(HexMap[o >> 4]);
                sb.Append(HexMap[o & 15]);

                // The separator follows every full group, including the last one: four bytes with
                // sep_every 2 and ":" give "0102:0304:".
                if (--every == 0)
                {
                    sb.Append(separator);
                    every = sep_every;
                }
            }
        }
        public static string HexFromBytes(byte[] b, int start, int length)
        {
            if (null == b)
                return null;

            // Zero length returns an empty string before any builder is allocated.
            if (length == 0) return String.Empty;

            StringBuilder sb = new StringBuilder(length * 2);
            HexFromBytes(sb, b, start, length);
            return sb.ToString();
        }

        public static string HexFromBytes(byte[] b, int start, int length, int sep_every, string separator)
        {
            if (null == b)
                return null;

            if (length == 0)
                return String.Empty;

            // A nonpositive interval or an empty separator falls back to plain hex.
            if (sep_every <= 0 || String.IsNullOrEmpty(separator))
                return HexFromBytes(b, start, length);

            StringBuilder sb = new StringBuilder(length * 2);
            HexFromBytes(sb, b, start, length, sep_every, separator);
            return sb.ToString();
        }
    }
}
