using Atlas.PalEngine;
using MsrLib.Logging;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// Writes the PAL engine's messages to an MsrLib logger at Information level, each headed by
    /// its component.
    /// </summary>
    internal class MsrLibPalLogger : IPalLogger
    {
        private readonly IMsrLogger _logger;

        public MsrLibPalLogger(IMsrLogger logger)
        {
            _logger = logger;
        }

        public void LogMessage(string component, string message)
        {
            if (_logger != null)
                _logger.LogMessage(MsrLogLevel.Information, component + ": " + message);
        }

        public void LogMessage(string component, string format, params object[] args)
        {
            LogMessage(component, string.Format(format, args));
        }
    }
}
