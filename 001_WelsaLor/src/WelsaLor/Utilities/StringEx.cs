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
            _s = s;
        }

        /// <summary>
        /// The last length characters, padded on the left to length, e.g. "12" with (4, '0') gives "0012".
        /// </summary>
        public string ClipString(int length, char pad)
        {
            string s = _s ?? "";
            return (s.Length > length ? s.Substring(s.Length - length) : s).PadLeft(length, pad);
        }

        /// <summary>
        /// true/false, Y/N, yes/no or 1/0 in any case; the default for anything else.
        /// </summary>
        public static bool ToBool(string s, bool defaultValue)
        {
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "TRUE": case "Y": case "YES": case "1":
                    return true;
                case "FALSE": case "N": case "NO": case "0":
                    return false;
                default:
                    return defaultValue;
            }
        }

        public static bool IsAlpha(char c)
        {
            return char.IsLetter(c);
        }

        public static bool IsDigit(char c)
        {
            return char.IsDigit(c);
        }

        public static bool AnyNullOrEmpty(params string[] values)
        {
            foreach (string value in values)
                if (string.IsNullOrEmpty(value))
                    return true;
            return false;
        }

        /// <summary>
        /// The text between the first start marker and the end marker after it, markers included
        /// when asked; null when either is missing.
        /// </summary>
        public static string SubstringBetween(string s, string start, string end, bool includeMarkers)
        {
            int from = s.IndexOf(start);
            int to = from < 0 ? -1 : s.IndexOf(end, from + start.Length);
            if (to < 0)
                return null;
            return includeMarkers ? s.Substring(from, to + end.Length - from) : s.Substring(from + start.Length, to - from - start.Length);
        }

        /// <summary>
        /// The text after the first c; the whole text when there is no c.
        /// </summary>
        public static string SubstringFrom(string s, char c)
        {
            return s.Substring(s.IndexOf(c) + 1);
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
