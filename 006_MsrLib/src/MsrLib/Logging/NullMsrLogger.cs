/*
 * Logger that discards everything: WillLog answers false for every level, and NullLogger exposes
 * one shared instance.
 */
namespace MsrLib.Logging {
	internal class NullMsrLogger : IMsrLogger {
		public static readonly IMsrLogger NullLogger = new NullMsrLogger();

		public bool WillLog(MsrLogLevel level) {
			return false;
		}

		public void LogMessage(MsrLogLevel level, string message) {
		}

		public void LogMessage(MsrLogLevel level, string format, params object[] args) {
		}
	}
}
