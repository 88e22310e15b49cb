using System;
using System.Globalization;
using System.Reflection;

namespace WelsaLor.Utilities
{
  public static class ParseUtil
  {
    /// <summary>
    /// A time of day from "14:30", "14:30:00", "2:30 PM" or "2 AM".
    /// </summary>
    public static bool TrySmartParseTime(string s, out TimeSpan time)
    {
      DateTime dt;
      if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out time) && time < TimeSpan.FromDays(1))
        return true;
      if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dt))
      {
        time = dt.TimeOfDay;
        return true;
      }
      time = TimeSpan.Zero;
      return false;
    }

    /// <summary>
    /// As TrySmartParseTime; a string that is no time of day throws a FormatException.
    /// </summary>
    public static TimeSpan SmartParseTime(string s)
    {
      TimeSpan time;
      if (!TrySmartParseTime(s, out time))
        throw new FormatException("Not a time of day: " + s);
      return time;
    }
  }

  public static class AssemblyInfo
  {
    /// <summary>
    /// The version of the program that runs (of this library when there is none).
    /// </summary>
    public static Version Version
    {
      get { return (Assembly.GetEntryAssembly() ?? typeof(AssemblyInfo).Assembly).GetName().Version; }
    }
  }
}
