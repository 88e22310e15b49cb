using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WelsaLor.Utilities
{
    public class StringEx
    {
        private readonly string _s;

        public StringEx(string s)
        {
            _s = s ?? "";
        }

        /// <summary>
        /// The last length characters, padded on the left with pad to that length.
        /// </summary>
        public string ClipString(int length, char pad)
        {
            return (_s.Length > length ? _s.Substring(_s.Length - length) : _s).PadLeft(length, pad);
        }

        /// <summary>
        /// The text after the first c; the whole text when there is no c.
        /// </summary>
        public static string SubstringFrom(string s, char c)
        {
            return s.Substring(s.IndexOf(c) + 1);
        }

        /// <summary>
        /// The text between the first start and the following end, with them when inclusive; null
        /// when either is missing.
        /// </summary>
        public static string SubstringBetween(string s, string start, string end, bool inclusive)
        {
            int from = s.IndexOf(start);
            int to = from < 0 ? -1 : s.IndexOf(end, from + start.Length);
            if (to < 0)
                return null;
            return inclusive ? s.Substring(from, to + end.Length - from) : s.Substring(from + start.Length, to - from - start.Length);
        }

        public static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        public static bool IsAlpha(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        public static bool AnyNullOrEmpty(params string[] values)
        {
            return Array.Exists(values, string.IsNullOrEmpty);
        }

        /// <summary>
        /// "true"/"false" in any case, "Y"/"N" or "1"/"0"; anything else gives the default.
        /// </summary>
        public static bool ToBool(string s, bool defaultValue)
        {
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "TRUE": case "Y": case "1": return true;
                case "FALSE": case "N": case "0": return false;
                default: return defaultValue;
            }
        }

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
