using System.Net;
using System.Text;

namespace WelsaLor.Utilities
{
  /// <summary>
  /// ISL messages carry control characters (STX, FS, GS, RS, ETX, EOT...); the code writes them by
  /// name as "[FS]" or "&lt;FS&gt;". ToBinary turns the names into the characters, FromBinary the
  /// characters into "[NAME]".
  /// </summary>
  public static class Ascii
  {

    public static string ToBinary(string text)
    {
      if (text == null)
        return null;
      StringBuilder sb = new StringBuilder(text);
      for (AsciiChar c = AsciiChar.NUL; c < AsciiChar.Length; c++)
      {
        sb.Replace("[" + c + "]", ((char)c).ToString());
        sb.Replace("<" + c + ">", ((char)c).ToString());
      }
      return sb.ToString();
    }

    /// <summary>
    /// None gives the text as it is; the other modes name the control characters in square
    /// brackets, and HtmlEncode then HTML-encodes the result.
    /// </summary>
    public static string FromBinary(string binary, EncodeMode mode)
    {
      if (binary == null || mode == EncodeMode.None)
        return binary;
      StringBuilder sb = new StringBuilder();
      foreach (char c in binary)
      {
        if (c < (char)AsciiChar.Length)
          sb.Append('[').Append((AsciiChar)c).Append(']');
        else
          sb.Append(c);
      }
      return mode == EncodeMode.HtmlEncode ? WebUtility.HtmlEncode(sb.ToString()) : sb.ToString();
    }
  }
}
