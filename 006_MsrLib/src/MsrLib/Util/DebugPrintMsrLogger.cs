using System.Diagnostics;
using MsrLib.Logging;

namespace MsrLib.Util
{
    internal sealed class DebugPrintMsrLogger : IMsrLogger
    {
        private MsrLogLevel _logLevel;

        /// <summary>
        /// Construct with verbose output.
        /// </summary>
        public DebugPrintMsrLogger()
            : this(MsrLogLevel.Verbose)
        {
        }

        /// <summary>
        /// Construct with the specified output.
        /// </summary>
        /// <param name="logLevel">The initial logging level.</param>
        public DebugPrintMsrLogger(MsrLogLevel logLevel)
        {
            _logLevel = logLevel;
        }

        #region IMsrLogger members

        /// <summary>
        /// Logging level determines which messages will actually be printed.
        /// </summary>
        public MsrLogLevel LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        public bool WillLog(MsrLogLevel level)
        {
            return level <= LogLevel;
        }

        /// <summary>
        /// INTERNAL USE ONLY.
        /// </summary>
        public void LogMessage(MsrLogLevel level, string message)
        {
            if (WillLog(level)) {
#if MSRDEBUG
                Debug.WriteLine(message);
#endif
            }
        }

        /// <summary>
        /// INTERNAL USE ONLY.
        /// </summary>
        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            if (WillLog(level))
            {
#if MSRDEBUG
                Debug.WriteLine(string.Format(format, args));
#endif
            }
        }

        #endregion

    }
}
