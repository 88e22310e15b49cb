/*
 * Masks the middle of a string with asterisks, keeping the first `first` and the last `last`
 * characters.
 */
namespace WelsaLor.Logging
{
    using System.Linq;
    using System.Text;

    public static class Scrubber
    {
        public static string Scrub(string maskMe, int first, int last)
        {
            string maskStr = "*********************************************************************************";
            StringBuilder sb = new StringBuilder();
            int length = maskMe.Length;
            // Returns "ERROR" when nothing would be masked; "1234567890" with 2 and 2 gives
            // "12******90".
            if (((first + last) >= length))
            {
                return "ERROR";
            }

            sb.Clear();
            sb.Append(maskMe.Substring(0, first));
            sb.Append(maskStr.Substring(0, maskMe.Length - (first + last)));
            sb.Append(maskMe.Substring(maskMe.Length - last, last));

            return sb.ToString();
        }
    }
}
