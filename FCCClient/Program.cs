using System.Configuration;
using Mono.Unix;
using Mono.Unix.Native;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace FCCClient
{
    /// <summary>
    /// The PIN-pad agent: the daemon (lanes from LaneConfig.xml, the connections to FigaroService)
    /// and the WCF host SynolixUI talks to, until Ctrl+C or SIGTERM.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var logger = new WelsaLorLogger("main", MsrLogLevel.Information, true);
            var daemon = new SynolixDaemon(logger, ConfigurationManager.AppSettings);
            var host = new SynolixAgentServiceManager(logger, new ConfigHelper(new NameValueCollectionConfigProvider(ConfigurationManager.AppSettings)));
            host.Open();
            logger.LogMessage(MsrLogLevel.Info, "Agent service listening at {0}", host.Host.BaseAddresses[0]);

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            logger.LogMessage(MsrLogLevel.Info, "Stopping");
            host.Close();
            daemon.Stop();
        }
    }
}
