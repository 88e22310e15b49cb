namespace MsrLib
{
    using System;
    using System.IO;

    /// <summary>
    /// One event of the parse. "[Class:Name]" gives SectionClass "Class" and SectionName "Name";
    /// "[Name]" gives an empty SectionClass. "key=value" lines give Key and Value; a line without a
    /// key (a script line, a quoted string) has a null Key and the whole line as Value.
    /// </summary>
    internal sealed class IniFileEntry
    {
        public IniEntryType EntryType;
        public string SectionClass = "";
        public string SectionName = "";
        public string Key;
        public string Value;
        public int LineNumber;
    }

    /// <summary>
    /// Reads an INI file and calls back for each section start, entry and section end, then once
    /// with FileEnd. Blank lines and lines starting with ';' or '#' are skipped.
    /// </summary>
    internal static class IniFileParser
    {
        // A '"' or ',' before the first '=' means the '=' is part of a value, not a key separator.
        private static readonly char[] KeyStoppers = { '"', ',' };

        public static void Parse(TextReader reader, IniFileParserCallback callback)
        {
            string sectionClass = null;
            string sectionName = null;
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                line = line.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    if (sectionName != null)
                        callback(Create(IniEntryType.SectionEnd, sectionClass, sectionName, lineNumber));
                    string header = line.Substring(1, line.Length - 2).Trim();
                    int colon = header.IndexOf(':');
                    sectionClass = colon < 0 ? "" : header.Substring(0, colon).Trim();
                    sectionName = colon < 0 ? header : header.Substring(colon + 1).Trim();
                    callback(Create(IniEntryType.SectionStart, sectionClass, sectionName, lineNumber));
                    continue;
                }

                IniFileEntry entry = Create(IniEntryType.Entry, sectionClass, sectionName, lineNumber);
                int eq = line.IndexOf('=');
                if (eq > 0 && line.IndexOfAny(KeyStoppers, 0, eq) < 0)
                {
                    entry.Key = line.Substring(0, eq).Trim();
                    entry.Value = line.Substring(eq + 1).Trim();
                }
                else
                {
                    entry.Value = line;
                }
                callback(entry);
            }
            if (sectionName != null)
                callback(Create(IniEntryType.SectionEnd, sectionClass, sectionName, lineNumber));
            callback(Create(IniEntryType.FileEnd, sectionClass, sectionName, lineNumber));
        }

        private static IniFileEntry Create(IniEntryType type, string sectionClass, string sectionName, int lineNumber)
        {
            IniFileEntry entry = new IniFileEntry();
            entry.EntryType = type;
            entry.SectionClass = sectionClass ?? "";
            entry.SectionName = sectionName ?? "";
            entry.LineNumber = lineNumber;
            return entry;
        }
    }
}
