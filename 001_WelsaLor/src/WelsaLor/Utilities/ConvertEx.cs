using System;
using System.Globalization;
using System.Xml;

namespace WelsaLor.Utilities
{
    public static class ConvertEx
    {
        /// <summary>
        /// The number held by an attribute or element; 0 when the node is absent.
        /// </summary>
        public static long XmlNodeToInt64(XmlNode node)
        {
            return node == null ? 0 : Convert.ToInt64(node.InnerText, CultureInfo.InvariantCulture);
        }

        public static double XmlNodeToDouble64(XmlNode node)
        {
            return node == null ? 0 : Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
        }
    }
}
