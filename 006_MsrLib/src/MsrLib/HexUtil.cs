/*
 * Converts between bytes and hexadecimal text. FromHexDigit turns one character into a nibble, and
 * both HexToBytes overloads use it to pair characters into bytes. Output goes through two
 * StringBuilder writers: one plain, and one that adds a separator after every N bytes. The
 * string-returning HexFromBytes overloads return null for a null array and an empty string for
 * zero length, and fall back to the plain writer when no separator applies. Output is always
 * lowercase; the upper map is reached only through ToHexDigitUpper.
 */
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using MsrLib.Logging;
using System.Xml.Serialization;

namespace MsrLib
{
   static class HexUtil
   {
      #region array hex map
      /// <summary>
      /// Indexed by nibble value 0 to 15; every HexFromBytes writer reads only this lowercase map.
      /// </summary>
      private static readonly string HexMap = "0123456789abcdef";
      #endregion array hex map

      #region array upper hex map
      private static readonly string HexMapUpper = "0123456789ABCDEF";
      #endregion array upper hex map

      #region function ToHexDigit
      /// <summary>
      /// x must be 0 to 15; any other value makes the string indexer throw
      /// IndexOutOfRangeException.
      /// </summary>
      public static char ToHexDigit(int x)
      {
         return HexMap[x];
      }
      #endregion function ToHexDigit


      #region function ToHexDigitUpper
      public static char ToHexDigitUpper(int x)
      {
         return HexMapUpper[x];
      }
      #endregion function ToHexDigitUpper


      #region function FromHexDigit
      /// <summary>
      /// Digits map to 0 to 9 and letters are case-folded, so '7' gives 7 and both 'B' and 'b' give
      /// 11, while characters at or above '~' give 0xff. Other characters are not rejected, so 'g'
      /// yields 16.
      /// </summary>
      public static byte FromHexDigit(char c)
      {
         if (c >= '~')
            return 0xff;
         else if (c >= '0' && c <= '9')
            return (byte)(c - '0');
         else
         {
            // Make it lower case
            c = (char)(c | 0x20);

            if (c >= 'a')
               return (byte)((c - 'a') + 10);
         }
         // Reached by characters that are neither digits nor at or above 'a' after folding; their
         // low seven bits are returned.
         return (byte)(c & 0x7f);
      }
      #endregion function FromHexDigit


      #region function HexToBytes
      /// <summary>
      /// Each output byte consumes two characters, so an odd trailing character is dropped: the
      /// characters a, 1, f give the single byte 0xa1. A null array gives null.
      /// </summary>
      public static byte[] HexToBytes(char[] s)
      {
         if (s == null)
            return null;
         byte[] arr = new byte[s.Length / 2];

         int i = 0;
         int j = 0;
         while (i < arr.Length)
         {
            // The first character is the high nibble: 'a' then '1' gives (10 << 4) | 1 = 0xa1.
            int val = (FromHexDigit(s[j]) << 4) | (FromHexDigit(s[j + 1]));
            arr[i] = (byte)val;
            i++;
            j += 2;
         }
         return arr;
      }
      #endregion function HexToBytes

      #region function HexToBytes
      /// <summary>
      /// Same pairing as the char[] overload, over the characters of a string.
      /// </summary>
      public static byte[] HexToBytes(string s)
      {
         if (s == null)
            return null;
         byte[] arr = new byte[s.Length / 2];

         int i = 0;
         int j = 0;
         while (i < arr.Length)
         {
            int val = (FromHexDigit(s[j]) << 4) | (FromHexDigit(s[j + 1]));
            arr[i] = (byte)val;
            i++;
            j += 2;
         }
         return arr;
      }
      #endregion function HexToBytes

      #region function HexFromBytes
      public static string HexFromBytes(byte[] b)
      {
         if (b == null)
            return null;
         return HexFromBytes(b, 0, b.Length);
      }
      #endregion function HexFromBytes

      #region function HexFromBytes
      /// <summary>
      /// sep_every counts bytes, not characters, between separators.
      /// </summary>
      public static string HexFromBytes(byte[] b, int sep_every, string separator)
      {
         if (b == null)
            return null;
         return HexFromBytes(b, 0, b.Length, sep_every, separator);
      }
      #endregion function HexFromBytes

      #region function HexFromBytes
      /// <summary>
      /// No null or range checks: start + length must lie within ba or the array indexer throws.
      /// Capacity for two characters per byte is reserved before appending.
      /// </summary>
      public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length)
      {
         sb.EnsureCapacity(sb.Length + (length * 2));
         int end = start + length;
         int j = start;
         int i = 0;
         while (j < end)
         {
            byte b = ba[j];
            // High nibble first, so 0x3c appends '3' then 'c'.
            sb.Append(HexMap[b >> 4]);
            sb.Append(HexMap[b & 0xf]);
            j++;
            i += 2;
         }
      }
      #endregion function HexFromBytes

      #region function HexFromBytes
      /// <summary>
      /// The separator also follows the last byte when length is a multiple of sep_every: bytes 01
      /// 02 03 04 with sep_every 2 and ":" give "0102:0304:".
      /// </summary>
      public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length, int sep_every, string separator)
      {
         // A non-positive count or a null or empty separator means plain output.
         if (sep_every <= 0 || string.IsNullOrEmpty(separator))
         {
            HexFromBytes(sb, ba, start, length);
            return;
         }
         sb.EnsureCapacity(sb.Length + (length * 2));
         int end = start + length;
         int i = sep_every;
         int j = start;
         int k = 0;
         while (j < end)
         {
            byte b = ba[j];
            sb.Append(HexMap[b >> 4]);
            sb.Append(HexMap[b & 0xf]);
            // i counts down from sep_every, hits zero after every sep_every bytes, then resets.
            if ((--i) == 0)
            {
               sb.Append(separator);
               i = sep_every;
            }
            j++;
            k += 2;
         }
      }
      #endregion function HexFromBytes

      #region function HexFromBytes
      /// <summary>
      /// Zero length returns the empty string before any builder is made; otherwise the builder
      /// starts with room for 2 * length characters.
      /// </summary>
      public static string HexFromBytes(byte[] b, int start, int length)
      {
         if (b == null)
            return null;
         if (length == 0)
            return string.Empty;
         StringBuilder sb =
             new StringBuilder(length * 2);
         HexFromBytes(sb, b, start, length);
         return sb.ToString();
      }
      #endregion function HexFromBytes

      #region function HexFromBytes
      public static string HexFromBytes(byte[] b, int start, int length, int sep_every, string separator)
      {
         if (b == null)
            return null;
         if (length == 0)
            return string.Empty;
         if (sep_every <= 0 || string.IsNullOrEmpty(separator))
         {
            return HexFromBytes(b, start, length);
         }
         StringBuilder sb =
            new StringBuilder(length * 2);
         HexFromBytes(sb, b, start, length, sep_every, separator);
         return sb.ToString();
      }
      #endregion function HexFromBytes
   }
}
