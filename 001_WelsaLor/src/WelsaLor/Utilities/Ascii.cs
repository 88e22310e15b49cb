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
    private static readonly string[] Names = {
      "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
      "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US" };

    public static string ToBinary(string text)
    {
      if (text == null)
        return null;
      StringBuilder sb = new StringBuilder(text);
      for (int c = 0; c < Names.Length; c++)
      {
        sb.Replace("[" + Names[c] + "]", ((char)c).ToString());
        sb.Replace("<" + Names[c] + ">", ((char)c).ToString());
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
        if (c < Names.Length)
          sb.Append('[').Append(Names[c]).Append(']');
        else
          sb.Append(c);
      }
      return mode == EncodeMode.HtmlEncode ? WebUtility.HtmlEncode(sb.ToString()) : sb.ToString();
    }
  }
}
