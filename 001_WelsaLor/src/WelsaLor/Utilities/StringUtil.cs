using System;
using System.Linq;
using System.Text;

namespace WelsaLor.Utilities
{
    public static class StringUtil
    {
        /// <summary>
        /// These arrays are already in ascending order (space, digits, uppercase, lowercase), so
        /// they meet FilterString's sorted-whitelist rule.
        /// </summary>
        private static readonly char[] NumericChars = "0123456789".ToCharArray();
        private static readonly char[] NumericSpcChars = " 0123456789".ToCharArray();
        private static readonly char[] AlnumChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray();
        private static readonly char[] AlnumSpcChars = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray();

        /// <summary>
        /// Filters a string against a sorted whitelist
        /// </summary>
        /// <param name="s">string to filter - if null or empty then no filtering is performed</param>
        /// <param name="whitelist">a sorted whitelist of characters that can be in the string</param>
        /// <returns></returns>
        public static string FilterString(string s, char[] whitelist)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (whitelist == null)
                throw new ArgumentNullException("whitelist");
            if (whitelist.Length == 0)
                throw new ArgumentException("whitelist is empty", "whitelist");

            // quick scan to see if anything needs filtering
            int i = 0;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                int pos = Array.BinarySearch(whitelist, c);
                if (pos < 0)
                    break;
            }
            // Nothing was rejected, so the same instance is returned without copying.
            if (i >= s.Length)
                return s;

            // ok start building string
            StringBuilder sb = new StringBuilder(s, 0, i, s.Length);
            // Skips the first rejected character; the builder already holds the accepted prefix.
            // Example with digits: "12-3a4" keeps "12", then appends "3" and "4", giving "1234".
            i++;
            while (i < s.Length)
            {
                for (; i < s.Length; i++)
                {
                    char c = s[i];
                    int pos = Array.BinarySearch(whitelist, c);
                    if (pos >= 0)
                        break;
                }
                if (i >= s.Length)
                    break;
                
                int idx = i;
                i++;
                for (; i < s.Length; i++)
                {
                    char c = s[i];
                    int pos = Array.BinarySearch(whitelist, c);
                    if (pos < 0)
                        break;
                }
                // Copies the accepted run, then skips the rejected character that ended it.
                sb.Append(s, idx, i - idx);
                i++;
            }
            return sb.ToString();
        }

        public static string UC(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.ToUpperInvariant();
        }

        public static char Num2Digit(int x)
        {
            // No range check: 0..9 give '0'..'9', while 10 gives ':'.
            return (char)((int)'0' + x);
        }

        /// <summary>
        /// Keeps the leftmost characters and pads on the right: ("ab", 4, '0') gives "ab00", and
        /// ("abcdef", 4) gives "abcd". Empty input gives all padding; a negative length throws.
        /// </summary>
        public static string PadExact(string s, int exactLength, char padChar)
        {
            if (s == null) return s;
            if (s.Length == 0) return new string(padChar, exactLength);
            if (s.Length == exactLength) return s;
            if (s.Length > exactLength) return s.Substring(0, exactLength);
            StringBuilder sb = new StringBuilder(exactLength);
            sb.Append(s);
            sb.Append(padChar, exactLength - s.Length);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the rightmost characters and pads on the left: ("ab", 4, '0') gives "00ab", and
        /// ("abcdef", 4) gives "cdef".
        /// </summary>
        public static string PadExactRight(string s, int exactLength, char padChar)
        {
            if (s == null) return s;
            if (s.Length == 0) return new string(padChar, exactLength);
            if (s.Length == exactLength) return s;
            if (s.Length > exactLength) return s.Substring(s.Length - exactLength,exactLength);
            StringBuilder sb = new StringBuilder(exactLength);
            sb.Append(padChar, exactLength - s.Length);
            sb.Append(s);
            return sb.ToString();
        }

        public static string LimitString(string s, int startIndex, int maxlength)
        {
            if (s == null) return s;
            // A start at or past the end gives an empty string rather than an exception.
            // ("abcdef", 2, 3) gives "cde".
            if (startIndex >= s.Length) return string.Empty;
            return LimitString(s.Substring(startIndex), maxlength);
        }

        public static string LimitString(string s, int maxlength)
        {
            if (s == null) return s;
            if (s.Length <= maxlength) return s;
            return s.Substring(0, maxlength);
        }

        /// <summary>
        /// Take the Right part of a string at most maxlength - trimming from the beginning
        /// </summary>
        /// <param name="s">string to process (may be null)</param>
        /// <param name="maxlength">maximum length of result string</param>
        /// <returns>Returns portion of string - may be null for null input</returns>
        public static string LimitStringRight(string s, int maxlength)
        {
            if (s == null) return s;
            if (s.Length <= maxlength) return s;
            // ("abcdef", 2) gives "ef".
            return s.Substring(s.Length - maxlength);
        }

        /// <summary>
        /// Coalesces( returns first non-empty string) a list of strings
        /// </summary>
        /// <param name="s1">string</param>
        /// <param name="s2">string</param>
        /// <returns>Returns first non-empty string in arg order or null if neither is nonempty</returns>
        public static string Coalesce(string s1, string s2)
        {
            if (!string.IsNullOrEmpty(s1)) return s1;
            // s2 is returned as given, so an empty s2 comes back empty rather than null.
            return s2;
        }

        /// <summary>
        /// Coalesces( returns first non-empty string) a list of strings
        /// </summary>
        /// <param name="s1">string</param>
        /// <param name="s2">string</param>
        /// <param name="s3">string</param>
        /// <returns>Returns first non-empty string in arg order or null if neither is nonempty</returns>
        public static string Coalesce(string s1, string s2, string s3)
        {
            if (!string.IsNullOrEmpty(s1)) return s1;
            if (!string.IsNullOrEmpty(s2)) return s2;
            if (!string.IsNullOrEmpty(s3)) return s3;
            return null;
        }

        /// <summary>
        /// Coalesces( returns first non-empty string) a list of strings
        /// </summary>
        /// <param name="s1">string</param>
        /// <param name="s2">string</param>
        /// <param name="s3">string</param>
        /// <param name="s4">string</param>
        /// <returns>Returns first non-empty string in arg order or null if neither is non-empty</returns>
        public static string Coalesce(string s1, string s2, string s3, string s4)
        {
            if (!string.IsNullOrEmpty(s1)) return s1;
            if (!string.IsNullOrEmpty(s2)) return s2;
            if (!string.IsNullOrEmpty(s3)) return s3;
            if (!string.IsNullOrEmpty(s4)) return s4;
            return null;
        }

        /// <summary>
        /// Coalesces( returns first non-empty string) a list of strings
        /// </summary>
        /// <param name="s">Array of zero or more strings</param>
        /// <returns>Returns first non-empty string or null</returns>
        public static string Coalesce(params string[] s)
        {
            // A null array throws NullReferenceException here.
            for (int i = 0; i < s.Length; i++)
            {
                string r = s[i];
                if (!string.IsNullOrEmpty(r)) return r;
            }
            return null;
        }
    }
}
