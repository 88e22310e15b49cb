/*
 * Wraps another logger so every message from one lane starts with "[Lane N] ", e.g. lane 3 gives
 * "[Lane 3] ", while level filtering stays with the inner logger.
 */
using MsrLib.Logging;

namespace WelsaLor.Logging
{
    public class LanePrefixLogger : IMsrLogger
    {
        private readonly IMsrLogger _inner;
        private readonly string _logPrefix;

        public LanePrefixLogger(int laneId, IMsrLogger inner)
        {
            this._logPrefix = $"[Lane {laneId}] ";
            this._inner = inner;
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            // The prefix is joined to the format string itself, so args still fill the same
            // placeholders.
            this._inner.LogMessage(level, this._logPrefix + format, args);
        }

        public void LogMessage(MsrLogLevel level, string message)
        {
            this._inner.LogMessage(level, this._logPrefix + message);
        }

        public bool WillLog(MsrLogLevel level)
        {
            return this._inner.WillLog(level);
        }
    }
}
