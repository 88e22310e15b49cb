/*
 * Masks card data in text before it is logged or shown. Scrub rewrites the first card field, and
 * optionally a CVV field, in XML-like text. MaskTrack2 zeros track-2 characters in place.
 * MaskGivexNumber replaces the leading characters and the final one of a gift card number with
 * 'X'.
 */
using System;
using System.Linq;
using System.Text;

namespace WelsaLor.Utilities
{
  public class Scrubber
  {
    /// <summary>
    // Scrub a logging string so that it only shows the
    // first 6 and last 4 digits of the credit card number,
    // replacing the middle with 'X' to look something
    // like this: 541234XXXXXX1234
    /// </summary>
    /// <param name="input">The string to be scrubbed</param>
    /// <param name="cardField">the search string to enter hide mode</param>
    /// <returns>The scrubbed string</returns>
    public static string Scrub(string input, string cardField)
    {
      return Scrub(input, cardField, null);
    }

    public static string Scrub(string message, string cardField, string cvvField)
    {
      int ix = message.IndexOf(cardField);
      if (ix >= 0)
      {
        ix += cardField.Length;
        int iy = message.IndexOf("</", ix);
        // The card text runs from the end of cardField to the next "</" and must hold at least 10
        // characters. The middle is always exactly six X's: 5412345678901234 becomes
        // 541234XXXXXX1234.
        if ((iy - ix) >= 10)
        {
          string cardText = message.Substring(ix, iy - ix);
          message =
            message.Substring(0, ix) +
            cardText.Substring(0, 6) +
            "XXXXXX" +
            cardText.Substring(cardText.Length - 4) +
            message.Substring(iy);
        }
      }
      if (!string.IsNullOrEmpty(cvvField))
      {
        // Unlike the card field, this match keeps cvvField itself and replaces all text up to the
        // next "</" with XXX.
        ix = message.IndexOf(cvvField);
        if (ix >= 0)
        {
          int iy = message.IndexOf("</", ix);
          if (iy > 0)
            message =
              message.Substring(0, ix) +
              cvvField +
              "XXX" +
              message.Substring(iy);
        }
      }
      return message;
    }

    public static string MaskTrack2(string s)
    {
      if (string.IsNullOrEmpty(s))
        return s;

      int index = s.IndexOf('=');
      if (index < 0)
        index = s.Length;

      char[] chars = s.ToCharArray();
      // Keeps the first character and the four characters before '=' (or before the end). For
      // 4111111111111111=2512101 this gives 4000000000001111; the separator and the next four
      // characters then stay, and the rest are zeroed, giving =2512000.
      for (int i = 1; i < index - 4; i++)
      {
        chars[i] = '0';
      }

      index += 5;
      while (index < chars.Length)
      {
        chars[index++] = '0';
      }
      return new string(chars);
    }

    public static string MaskGivexNumber(string unmasked)
    {
      int index = unmasked.IndexOf('=');
      if (index >= 0)
      {
        unmasked = unmasked.Substring(0, index);
      }

      // Length is kept. Without an IIN prefix, the first five characters and the last become 'X',
      // so the input needs at least 6 characters. With a prefix from GivexIsoIin, characters 7 to
      // 11 and the last become 'X', so at least 12 are needed, or Append throws.
      if (UtilityFuncs.GivexIsoIin.Any(x => unmasked.StartsWith(x)))
      {
        return IinPrefixedGivexNumber(unmasked, 'X');
      }
      return NonIinGivexNumber(unmasked, 'X');
    }

    private static string IinPrefixedGivexNumber(string accountNumber, char mask)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(accountNumber, 0, 6);
      sb.Append(mask, 5);
      sb.Append(accountNumber, 11, accountNumber.Length - (11 + 1));
      sb.Append(mask, 1);
      return sb.ToString();
    }

    private static string NonIinGivexNumber(string accountNumber, char mask)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(mask, 5);
      sb.Append(accountNumber, 5, accountNumber.Length - (5 + 1));
      sb.Append(mask, 1);
      return sb.ToString();
    }

  }
}
