/*
 * Loads a tab-separated table from a configured path, keeps the PrintErrorCode column of each row
 * as a list of codes, and answers whether a given code is in that list. GetPrintErrorCodes reads
 * the path from configuration and calls LoadFromFile. LoadFromFile keeps the first successful
 * result in a static field shared by all callers. A failed load logs the error and returns an
 * empty set without storing it, so the next call reads the file again.
 */
using System.Collections.Generic;
using System.Linq;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace WelsaLor.GivexUtil
{
    class GivexErrorCodeManager
    {
        private const string CONFIG_GivexFile = "GivExFile";
        private const string DEFAULT_GivexFile = @"C:\ProgramData\PellaRen\Freeway Commerce Connect\Givex.DAT";

        private static GivexErrorCodes LoadFromFile(IMsrLogger _logger, string fileName)
        {
            try
            {
                // Once a load has succeeded, the stored set is returned and the file name passed
                // in is ignored.
                if(loadedCodes != null)
                {
                    return loadedCodes;
                }
                _logger.LogMessage(MsrLogLevel.Info, "Loading Givex file " + fileName);
                var tdata = CsvReader.ReadFile(fileName, '\t');
                List<string> codes = new List<string>();
                foreach (System.Data.DataRow row in tdata.Rows)
                {
                    string errorCode = row?["PrintErrorCode"].ToString();
                    if(errorCode != null)
                    {
                        codes.Add(errorCode);  
                    }
                }
                loadedCodes = new GivexErrorCodes(codes);
                return loadedCodes;
            }
            catch (System.Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Failed to load Givex.dat" + ex.Message);
                return new GivexErrorCodes(new List<string>());
            }
        }

        private static GivexErrorCodes loadedCodes = null;

        public static GivexErrorCodes GetPrintErrorCodes(IMsrLogger logger)
        {
                // The setting is read on every call, but only the first successful load uses its
                // value.
                var fileName = ConfigurationManagerEx.GetStringSetting(CONFIG_GivexFile, DEFAULT_GivexFile);
                return LoadFromFile(logger, fileName);
        }
    }

    class GivexErrorCodes
    {
        private readonly IReadOnlyList<string> errorCodesToPrint;

        public GivexErrorCodes(IEnumerable<string> errorCodes)
        {
            errorCodesToPrint = new System.Collections.ObjectModel.ReadOnlyCollection<string>(errorCodes.ToList());
        }

        /// <summary>
        /// Matching uses exact, case-sensitive string equality; with an empty set every code gives
        /// false.
        /// </summary>
        public bool ShouldPrint(string givexerrorcode)
        {
            return errorCodesToPrint.Contains(givexerrorcode);
        }
    }
}
