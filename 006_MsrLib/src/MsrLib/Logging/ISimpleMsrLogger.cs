using System.Runtime.Remoting.Messaging;

namespace MsrLib.Logging {
    /// <summary>
    /// OneWay remoting calls return without waiting, so the caller never sees an exception the
    /// logger throws.
    /// </summary>
    public interface ISimpleMsrLogger {
        /// <summary>
        /// Logs a message at a particular log level
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="message"></param>
        [OneWay]
        void LogMessage(MsrLogLevel logLevel, string message);
    }

    public interface ISimpleMsrLogger2 {

        [OneWay]
        void LogMessage(MsrLogMessage message);

        [OneWay]
        void LogMessage(MsrLogMessage[] messages);
     }
}
