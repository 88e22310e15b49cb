using System;

namespace MsrLib.InternalUtil {
    /// <summary>
    /// Stands in for an exception among log arguments; the report (type, message, stack trace and
    /// inner exceptions) is built only when the logger formats the message.
    /// </summary>
    internal sealed class ExceptionFormatter {
        private readonly Exception _ex;

        public ExceptionFormatter(Exception ex) {
            _ex = ex;
        }

        public override string ToString() {
            return GetExceptionReport(_ex);
        }

        public static string GetExceptionReport(Exception ex) {
            return ex == null ? "(null)" : ex.ToString();
        }
    }
}
