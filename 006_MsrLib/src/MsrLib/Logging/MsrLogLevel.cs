using System;

namespace MsrLib.Logging
{
    // MSR-specific logging levels

    [Serializable]
	public enum MsrLogLevel
	{
		Critical = 1,

        Error = 2,

        Warning = 3,

        Information = 4,

        /// <summary>
        /// Verbose or tracing messages
        /// </summary>
        Verbose = 5,
        /// <summary>
        /// Debug1 to Debug4 are finer than Verbose; a higher number means more detail.
        /// </summary>
        Debug1 = 6,

        Debug2 = 7,

        Debug3 = 8,

        Debug4 = 9,

        // Other names callers use for the same levels.
        Fault = Critical,
        Warn = Warning,
        Important = Warning,
        Info = Information,
        INFO = Information,
        Notice = Information,
        High = Information,
        Normal = Information,
        Low = Verbose,
        Trace = Verbose,
        LOG_VERBOSE = Verbose,
        Debug = Debug1,
        DebugProtocol = Debug4
	}
}
