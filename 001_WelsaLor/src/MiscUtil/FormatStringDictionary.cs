using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace MiscUtil
{
   /// <summary>
   /// Fills "{name}" tokens of a string from a dictionary (its own comparer decides on case);
   /// a token whose name is not in it stays as written.
   /// </summary>
   public static class FormatStringDictionary
   {
      public static string Format(string format, IDictionary values)
      {
         return Regex.Replace(format, @"\{([^{}]*)\}",
            m => values.Contains(m.Groups[1].Value) ? Convert.ToString(values[m.Groups[1].Value]) : m.Value);
      }
   }
}
