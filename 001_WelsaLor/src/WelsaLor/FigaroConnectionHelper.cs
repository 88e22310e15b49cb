/*
 * Gathers server host/port pairs from configuration and starts one SynolixDataChannel for each
 * pair, all inside the constructor. When uriBasedConfig is true the pairs come from
 * getRemoteSettings. Otherwise they come from getLocalSettings. Every channel receives the same
 * config, logger, dispatcher and workstation info, and the started channels are kept in sdList.
 */
using System;
using System.IO;
using System.Collections.Generic;
using WelsaLor.Util;
using WelsaLor.Logging;

namespace WelsaLor
{
    internal class FigaroConnectionHelper
    {
        private ConfigHelper _cfg;
        private WelsaLorLogger _logger;
        private SynolixDispatcher _dispatcher;
        /// <summary>
        /// Maps server address to port, so each address can appear only once.
        /// </summary>
        private Dictionary<string, string> serverDict;
        private FigaroServers[] servers;
        private List<SynolixDataChannel> sdList = new List<SynolixDataChannel>();
        private IEnumerable<KeyValuePair<string, string>> _workstationInfo;

        public FigaroConnectionHelper(ConfigHelper cfg, WelsaLorLogger logger, SynolixDispatcher dispatcher, IEnumerable<KeyValuePair<string, string>> workstationInfo)
        {
            _cfg = cfg;
            _logger = logger;
            _dispatcher = dispatcher;
            serverDict = new Dictionary<string, string>();
            _workstationInfo = workstationInfo;
            // GetBoolSetting returns a nullable bool, so a missing setting counts as false and
            // takes the local-settings branch.
            if (cfg.GetBoolSetting("uriBasedConfig") == true)
            {
                string fileName = cfg.GetStringSetting("configURI");
                if (fileName == null)
                {
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Unable to find configURI setting in the config file");
                    // Returning here leaves serverDict empty, so no channels are started.
                    return;
                }

                string filePath;
                Uri configUri;
                // An absolute URI, such as a file URI, is turned into its local path; any other
                // string is used as a path directly.
                if (Uri.TryCreate(fileName, UriKind.Absolute, out configUri))
                    filePath = configUri.LocalPath;
                else
                    filePath = fileName;

                FileInfo fi = new FileInfo(filePath);
                // A missing file is only logged, and the remote fetch below runs either way.
                if (!fi.Exists)
                {
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Unable to find " + fi.FullName);
                }
                try
                {
                    SynolixClientConfigHelper scch = new SynolixClientConfigHelper(cfg, null);
                    servers = scch.getRemoteSettings();
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Unable to fetch remote settings: " + ex.ToString());
                    // Any failure in the fetch becomes an empty server list, so construction still
                    // finishes, just with no channels.
                    servers = new FigaroServers[0];
                }
                for (int serverIndex = 0; serverIndex < servers.Length; serverIndex++)
                {
                    // Dictionary.Add throws on a repeated address, so a duplicate address in the
                    // remote settings ends the constructor with an exception.
                    serverDict.Add(servers[serverIndex].ServerAddress, servers[serverIndex].ServerPort);
                }
            }
            else
                serverDict = new SynolixClientConfigHelper(cfg, null).getLocalSettings();
            foreach (KeyValuePair<string, string> kvp in serverDict)
            {
                // Each channel is started right away and held in sdList; nothing in this class
                // stops them.
                SynolixDataChannel sd = new SynolixDataChannel(cfg, logger, dispatcher, _workstationInfo);
                sd.Host = kvp.Key;
                sd.Port = kvp.Value;
                sd.Start();
                sdList.Add(sd);
            }
        }
    }
}
