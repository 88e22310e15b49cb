/*
 * Names the terminal variable ids, config parameter pairs, separator characters and lookup tables
 * used when building and parsing terminal messages. Call sites use these names instead of raw id
 * strings, and IoctlPrintMessage, HandleFakeTransBinCheck and GetSigCapEventData read some of
 * them. Everything here is static and read-only apart from the one constant, so it is shared by
 * all device instances.
 */
using MsrLib;
using MsrLib.Rba;

namespace ObviRia
{
    partial class RbaMsrDevice
    {
        /// <summary>
        /// Variable ids are six-digit strings passed to GetVariable; for example,
        /// RbaVar_23xCardNumber and RbaVar_23xServiceCode feed the BIN check.
        /// </summary>
        private static readonly string RbaVar_UserVariable25 = "000025";
        private static readonly string RbaVar_ScrollingLine = "000104";
        private static readonly string RbaVar_DisplayLine1 = "000111";
        private static readonly string RbaVar_DisplayLine2 = "000112";
        private static readonly string RbaVar_DisplayLine3 = "000113";
        private static readonly string RbaVar_DisplayLine4 = "000114";
        private static readonly string RbaVar_DisplayLine5 = "000115";
        private static readonly string RbaVar_DisplayLine6 = "000116";
        private static readonly string RbaVar_DisplayLine7 = "000117";
        private static readonly string RbaVar_DisplayLine8 = "000118";
        private static readonly string RbaVar_DisplayLine9 = "000119";
        private static readonly string RbaVar_LocalTime = "000201";
        private static readonly string RbaVar_LocalDate = "000202";
        /// <summary>
        /// Maps a zero-based line index to its display variable, so index 0 gives 000111 and index
        /// 8 gives 000119; reordering the array changes which line is written.
        /// </summary>
        private static readonly string[] RbaVar_DisplayLineMap = { RbaVar_DisplayLine1, RbaVar_DisplayLine2, RbaVar_DisplayLine3, RbaVar_DisplayLine4, RbaVar_DisplayLine5, RbaVar_DisplayLine6, RbaVar_DisplayLine7, RbaVar_DisplayLine8, RbaVar_DisplayLine9 };
        private static readonly string RbaVar_OriginalVersionNumber = "000254";
        private static readonly string RbaVar_PaymentType = "000404";
        public static readonly string RbaVar_Track1 = "000406";
        public static readonly string RbaVar_Track2 = "000407";
        private static readonly string RbaVar_Track3 = "000411";
        private static readonly string RbaVar_EncryptionStatus = "000414";
        private static readonly string RbaVar_23xEncryptionStatus = "000395";
        private static readonly string RbaVar_23xCardNumber = "000398";
        private static readonly string RbaVar_23xServiceCode = "000394";
        /// <summary>
        /// Read first on a successful signature to learn how many blocks RbaVar_SigBlock(i) must
        /// fetch.
        /// </summary>
        private static readonly string RbaVar_SigBlockCount = "000712";
        private static readonly string RbaVar_SimdStatus = "000810";
        private static readonly string RbaVar_ContactlessMode = "000412";
        private static readonly string RbaVar_ServiceCode = "000413";

        /// <summary>
        /// Each parameter pairs two four-digit fields through RbaConfigParam, the same constructor
        /// IoctlReadConfig fills from its first two arguments.
        /// </summary>
        private static readonly RbaConfigParam RbaConfig_EnableKludges = new RbaConfigParam("0014", "0003");
        private static readonly RbaConfigParam RbaConfig_CardTypeMap = new RbaConfigParam("0014", "0004");
        private static readonly RbaConfigParam RbaConfig_EmvOnlinePinAsDebit = new RbaConfigParam("0014", "0005");
        private static readonly RbaConfigParam RbaConfig_EmvDebitAidList = new RbaConfigParam("0014", "0006");
        private static readonly RbaConfigParam RbaConfig_EmvQuickChipAidList = new RbaConfigParam("0014", "0007");
        private static readonly RbaConfigParam RbaConfig_InteracEnabled = new RbaConfigParam("0019", "0007");
        private static readonly RbaConfigParam RbaConfig_HostSupportClass = new RbaConfigParam("0014", "0008");
        private static readonly RbaConfigParam RbaConfig_MacKeyIndex = new RbaConfigParam("0016", "0001");
        private static readonly RbaConfigParam RbaConfig_Version23xReply = new RbaConfigParam("0013", "0014");
        private static readonly RbaConfigParam RbaConfig_EncryptionMode = new RbaConfigParam("0091", "0001");
        private static readonly RbaConfigParam RbaConfig_TransArmorKeyId = new RbaConfigParam("0091", "0015");
        private static readonly RbaConfigParam RbaConfig_ProcessingForm = new RbaConfigParam("0030", "0025");
        private static readonly RbaConfigParam RbaConfig_AuthCompleteForm = new RbaConfigParam("0030", "0024");
        private static readonly RbaConfigParam RbaConfig_AuthCompleteFormTimer = new RbaConfigParam("0007", "0022");
        private static readonly RbaConfigParam RbaConfig_AlternateOnDemandMode = new RbaConfigParam("0007", "0015");
        private static readonly RbaConfigParam RbaConfig_SaveStateOn20x = new RbaConfigParam("0009", "0006");
        private static readonly RbaConfigParam RbaConfig_ResetResponse = new RbaConfigParam("0007", "0009");
        private static readonly RbaConfigParam RbaConfig_SpinTheBin = new RbaConfigParam("0005", "0002");
        private static readonly RbaConfigParam RbaConfig_EmvEnabled = new RbaConfigParam("0019", "0001");
        private static readonly RbaConfigParam RbaConfig_TerminalCountry = new RbaConfigParam("0007", "0044");
        private static readonly RbaConfigParam RbaConfig_ContactlessMode = new RbaConfigParam("0008", "0001");
        private static readonly RbaConfigParam RbaConfig_PostTransactionBehavior = new RbaConfigParam("0007", "0023");
        // Though I'm sure there are config options for these
        internal static readonly char[] FS_array = new char[] { '\x1c' };
        internal static readonly char[] GS_array = new char[] { '\x1d' };
        /// <summary>
        /// Twenty spaces.
        /// </summary>
        private static readonly string blank_line = new string(' ', 20);
        private static readonly string HealthStatus_PenStatus_Unsupported = "UNSUPPORTED_DEVICE";
        /// <summary>
        /// Position is the lookup key: index 0 is debit and index 4 is gc, so reordering the
        /// entries changes the mapping.
        /// </summary>
        private static readonly string[] paymentTypeMap = new string[] {
            "debit",
            "credit",
            "ebtcash",
            "ebtfood",
            "gc"
        };

        /// <summary>
        /// Prompt texts put over the terminal's own prompts at a step of the transaction.
        /// </summary>
        static class PromptTiming
        {
            // Shown at the insert prompt (311) once chip has failed and the card must be swiped.
            public const string EmvInsert = "Please swipe card";
        }
    }
}
