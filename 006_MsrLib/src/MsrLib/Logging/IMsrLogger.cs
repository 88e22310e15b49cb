namespace MsrLib.Logging
{
    /// <summary>
    /// Callers can test WillLog first so they don't build a formatted message that will be dropped.
    /// </summary>
    public interface IMsrLogger
    {
        /// <summary>
        /// Indicates whether the logger will log messages at a given level
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        bool WillLog(MsrLogLevel level);

        /// <summary>
        /// Logs a message at a particular log level
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        void LogMessage(MsrLogLevel level, string message);

        /// <summary>
        /// Logs a formatted message at a particular log level
        /// </summary>
        /// <param name="level"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        void LogMessage(MsrLogLevel level, string format, params object[] args);
    }
}
