using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// What a card number prefix (BIN) tells: the card type and the issuer's name.
    /// </summary>
    public class BinMapEntry
    {
        public string Prefix { get; set; }
        public string CardType { get; set; }
        public string IssuerName { get; set; }
    }

    public class BinMap
    {
        private readonly List<BinMapEntry> _entries;

        public BinMap(IEnumerable<BinMapEntry> entries)
        {
            _entries = entries.ToList();
        }

        /// <summary>
        /// The entry with the longest prefix the card number starts with; an empty entry when none
        /// matches.
        /// </summary>
        public BinMapEntry LookupPrefix(string pan)
        {
            return _entries.Where(e => pan != null && pan.StartsWith(e.Prefix))
                .OrderByDescending(e => e.Prefix.Length).FirstOrDefault() ?? new BinMapEntry();
        }
    }

    /// <summary>
    /// Reads binmap.txt beside the program: one "prefix,cardType,issuerName" line per BIN range.
    /// </summary>
    public static class BinMapManager
    {
        private static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "binmap.txt");

        private static List<BinMapEntry> ReadEntries()
        {
            if (!File.Exists(FileName))
                return new List<BinMapEntry>();
            return File.ReadAllLines(FileName).Select(l => l.Split(','))
                .Where(f => f.Length == 3 && f[0].Trim() != "")
                .Select(f => new BinMapEntry { Prefix = f[0].Trim(), CardType = f[1].Trim(), IssuerName = f[2].Trim() }).ToList();
        }

        /// <summary>
        /// The ranges of one card type.
        /// </summary>
        public static BinMap GetBinMap(string cardType)
        {
            return new BinMap(ReadEntries().Where(e => string.Equals(e.CardType, cardType, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// All ranges; null (logged) when the file cannot be read.
        /// </summary>
        public static BinMap GetBinMap(MsrLib.Logging.IMsrLogger logger)
        {
            try
            {
                return new BinMap(ReadEntries());
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Cannot read {0}: {1}", FileName, ex.Message);
                return null;
            }
        }
    }
}
