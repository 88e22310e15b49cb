using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Control characters written as their names: "[GS]" or "&lt;GS&gt;" in text, the character on the wire.
    /// </summary>
    public static class Ascii
    {
        /// <summary>
        /// Each "[NAME]" or "&lt;NAME&gt;" of an AsciiChar becomes that control character.
        /// </summary>
        public static string ToBinary(string s)
        {
            if (s == null)
                return null;
            return Regex.Replace(s, @"[\[<]([A-Z][A-Z0-9]{1,2})[\]>]", m =>
            {
                AsciiChar c;
                return Enum.TryParse(m.Groups[1].Value, out c) && c != AsciiChar.Length ? ((char)c).ToString() : m.Value;
            });
        }

        /// <summary>
        /// Each control character becomes "[NAME]"; the rest stays as it is.
        /// </summary>
        public static string FromBinary(string s, EncodeMode mode)
        {
            if (s == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                sb.Append(c < (char)AsciiChar.Length ? "[" + (AsciiChar)c + "]" : c.ToString());
            return sb.ToString();
        }
    }
}
