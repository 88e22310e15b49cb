using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WelsaLor.Utilities
{
    public static class StringEx
    {
        // One byte per character both ways, so a string's length is its length on the wire.
        private static readonly Encoding wireEncoding = Encoding.GetEncoding("iso-8859-1");

        public static byte[] GetBytes(string s)
        {
            return wireEncoding.GetBytes(s);
        }

        public static string GetString(byte[] buf, int len)
        {
            return wireEncoding.GetString(buf, 0, len);
        }

        public static string[] Split(string s, string separator)
        {
            return s.Split(new string[] { separator }, StringSplitOptions.None);
        }

        /// <summary>
        /// Splits at most maxSplits times, so ("a:b:c", ":", 1) gives "a" and "b:c".
        /// </summary>
        public static string[] Split(string s, string separator, int maxSplits)
        {
            return s.Split(new string[] { separator }, maxSplits + 1, StringSplitOptions.None);
        }

        /// <summary>
        /// Masks every run of 13 to 19 digits like a card number: first six and last four kept, six X's between.
        /// </summary>
        public static string MaskCardNumbers(string s)
        {
            if (s == null)
                return null;
            return Regex.Replace(s, @"(?<!\d)\d{13,19}(?!\d)", m => m.Value.Substring(0, 6) + "XXXXXX" + m.Value.Substring(m.Value.Length - 4));
        }
    }
}
