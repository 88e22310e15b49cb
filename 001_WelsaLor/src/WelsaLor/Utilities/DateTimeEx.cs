using System;
using System.Globalization;
using System.Xml;

namespace WelsaLor.Utilities
{
    public static class DateTimeEx
    {
        private static readonly string[] formats = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        /// <summary>
        /// Reads a date as the logs write it: yyyy-MM-dd, optionally followed by HH:mm:ss[.fff].
        /// </summary>
        public static DateTime StringToDate(string s)
        {
            return DateTime.ParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>
        /// The date held by an attribute or element; DateTime.MaxValue when the node is absent.
        /// </summary>
        public static DateTime XmlNodeToDate(XmlNode node)
        {
            return node == null ? DateTime.MaxValue : StringToDate(node.InnerText);
        }

        /// <summary>
        /// A date in any form DateTime understands; DateTime.MaxValue when it cannot be read.
        /// </summary>
        public static DateTime ParseAnyDate(string s)
        {
            DateTime date;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MaxValue;
        }
    }
}
