using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace MiscUtil
{
   /// <summary>
   /// Splits one command line into words at white space; double quotes keep a word together.
   /// A word "--name=value" is an option, "--name" an option with an empty value; every other
   /// word is an argument, in order.
   /// </summary>
   public class CommandLineParser
   {
      private readonly List<string> _arguments = new List<string>();
      private readonly NameValueCollection _options = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

      public string[] Arguments
      {
         get { return _arguments.ToArray(); }
      }

      /// <summary>
      /// An option's value by name (any case), null when it is not given.
      /// </summary>
      public NameValueCollection Options
      {
         get { return _options; }
      }

      /// <summary>
      /// Given bare, or as 1 or true.
      /// </summary>
      public bool IsOptionTrue(string name)
      {
         string value = _options[name];
         return value == "" || value == "1" || StringComparer.OrdinalIgnoreCase.Equals(value, "true");
      }

      public static CommandLineParser Parse(string line)
      {
         var clp = new CommandLineParser();
         var word = new StringBuilder();
         bool inWord = false, quoted = false;
         foreach (char c in line + " ")
         {
            if (!quoted && char.IsWhiteSpace(c))
            {
               if (inWord)
                  clp.Add(word.ToString());
               word.Length = 0;
               inWord = false;
               continue;
            }
            if (c == '"')
               quoted = !quoted;
            else
               word.Append(c);
            inWord = true;
         }
         return clp;
      }

      private void Add(string word)
      {
         if (!word.StartsWith("--") || word.Length == 2)
         {
            _arguments.Add(word);
            return;
         }
         int eq = word.IndexOf('=');
         if (eq < 0)
            _options[word.Substring(2)] = "";
         else
            _options[word.Substring(2, eq - 2)] = word.Substring(eq + 1);
      }
   }
}
