using System;
using System.Net;
using WelsaLor.Utilities;

namespace MsrLib.Infrastructure
{
    /// <summary>
    /// The host a request is served for; FCCServer serves one, so it has nothing to hold.
    /// </summary>
    struct HostInstance
    {
    }
}

namespace Atlas.Http
{
    /// <summary>
    /// Where the JSON server listens and what it allows.
    /// </summary>
    class HostConfig
    {
        public IPAddress JsonListenAddress { get; set; }
        public int FCCListenPort { get; set; }
        public string[] AllowedOrigins { get; set; }
        public bool LogAllRequests { get; set; }
        public int FCCSslPort { get; set; }
        public string FCCSslCertificate { get; set; }
    }

    static class ConfigUtilities
    {
        /// <summary>
        /// The HTTPS server's settings: it listens on SSLPort at listenAddress (any when empty) with
        /// the certificate of sslCertificateThumbprint; allowedOrigins is a comma-separated list.
        /// </summary>
        internal static HostConfig GetConfigurationFromAppConfig()
        {
            string address = ConfigurationManagerEx.GetStringSetting("listenAddress", "");
            return new HostConfig
            {
                JsonListenAddress = address == "" ? IPAddress.Any : IPAddress.Parse(address),
                FCCSslPort = ConfigurationManagerEx.GetIntSetting("SSLPort", 0),
                FCCSslCertificate = ConfigurationManagerEx.GetStringSetting("sslCertificateThumbprint", ""),
                AllowedOrigins = ConfigurationManagerEx.GetStringSetting("allowedOrigins", "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                LogAllRequests = ConfigurationManagerEx.GetBooleanSetting("logAllRequests", false)
            };
        }
    }
}
