using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using MsrLib.Logging;

namespace WelsaLor.Util
{
    /// <summary>
    /// A FigaroService server the agent connects to.
    /// </summary>
    public class FigaroServers
    {
        [XmlAttribute]
        public string ServerAddress { get; set; }

        [XmlAttribute]
        public string ServerPort { get; set; }
    }

    /// <summary>
    /// The store and terminal the agent's card tokens are made for.
    /// </summary>
    public class Credentials
    {
        [XmlAttribute]
        public string StoreID { get; set; }

        [XmlAttribute]
        public string TerminalID { get; set; }
    }

    /// <summary>
    /// The remote configuration the configURI setting points at (a file or http URI), e.g.
    /// &lt;SynolixClientConfig&gt;&lt;FigaroServers ServerAddress="127.0.0.1" ServerPort="18083"/&gt;
    /// &lt;Credentials StoreID="S1" TerminalID="T1"/&gt;&lt;/SynolixClientConfig&gt;.
    /// </summary>
    public class SynolixClientConfig
    {
        [XmlElement("FigaroServers")]
        public FigaroServers[] Servers { get; set; }

        [XmlElement("Credentials")]
        public Credentials[] Credentials { get; set; }
    }

    /// <summary>
    /// Where the agent connects and which credentials it uses: from the app config
    /// (serverAddress, a comma-separated host list, and serverPort) or, when uriBasedConfig is
    /// set, from the document at configURI.
    /// </summary>
    public class SynolixClientConfigHelper
    {
        private readonly ConfigHelper _cfg;
        private readonly IMsrLogger _logger;

        public SynolixClientConfigHelper(ConfigHelper cfg, IMsrLogger logger)
        {
            _cfg = cfg;
            _logger = logger;
        }

        public Dictionary<string, string> getLocalSettings()
        {
            var servers = new Dictionary<string, string>();
            string port = _cfg.GetStringSetting("serverPort");
            foreach (string host in _cfg.GetMultiStringSetting("serverAddress", ',') ?? new string[0])
            {
                if (host.Trim().Length > 0)
                    servers[host.Trim()] = port;
            }
            return servers;
        }

        private SynolixClientConfig ReadRemoteConfig()
        {
            using (XmlReader reader = XmlReader.Create(_cfg.GetStringSetting("configURI")))
                return (SynolixClientConfig)new XmlSerializer(typeof(SynolixClientConfig)).Deserialize(reader);
        }

        public FigaroServers[] getRemoteSettings()
        {
            return ReadRemoteConfig().Servers ?? new FigaroServers[0];
        }

        /// <summary>
        /// Null when the configuration is local or cannot be read.
        /// </summary>
        public Credentials[] getRemoteCreds()
        {
            if (_cfg.GetBoolSetting("uriBasedConfig", false) == false)
                return null;
            try
            {
                return ReadRemoteConfig().Credentials;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogMessage(MsrLogLevel.Warning, "Unable to read the credentials of {0}: {1}", _cfg.GetStringSetting("configURI"), ex.Message);
                return null;
            }
        }
    }
}
