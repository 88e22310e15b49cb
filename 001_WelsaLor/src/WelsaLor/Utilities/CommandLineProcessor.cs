using System;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// One switch the program accepts: "-shortName" or "--longName" (a "/" prefix also works).
    /// </summary>
    public class CommandArg
    {
        public string shortName;
        public string longName;
        public ArgType type;
        public object defValue;
    }

    /// <summary>
    /// Reads the switches given on the command line. An Onoff switch reads true when given and
    /// its default (false when none) otherwise; words that are no switch are left for others.
    /// </summary>
    public class CommandLineProcessor
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public CommandLineProcessor(string[] args, CommandArg[] cargs)
        {
            foreach (CommandArg ca in cargs)
                values[ca.longName] = ca.defValue ?? (ca.type == ArgType.Onoff ? (object)false : null);
            foreach (string arg in args)
            {
                string name = arg.TrimStart('-', '/');
                foreach (CommandArg ca in cargs)
                    if (arg != name && (name == ca.shortName || name == ca.longName))
                        values[ca.longName] = true;
            }
        }

        public object this[string longName]
        {
            get { return values[longName]; }
        }

        /// <summary>
        /// Which one of the given Onoff switches is set: its index, -1 when none is, -2 when more than one is.
        /// </summary>
        public int GetMode(params string[] longNames)
        {
            int mode = -1;
            for (int i = 0; i < longNames.Length; i++)
                if ((bool)this[longNames[i]])
                    mode = mode == -1 ? i : -2;
            return mode;
        }
    }
}
