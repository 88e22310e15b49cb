/*
 * Hosts the service. The constructor reads settings, sets log thresholds, creates the dispatcher
 * and PAL manager, configures and initializes MsrLibKernel, processes the lane configuration,
 * optionally starts an HTTP listener and opens front-end connections. InitializeLane runs once per
 * configured lane: it registers a network or Bluetooth device enumerator and may add a per-lane
 * FigaroConnectionHelper. In single-lane mode, one default connection is added afterward.
 * MsrLibKernel calls back into LaneFactory and MsrLibKernel_LaneCreated, and into GetLaneForDevice
 * in multi-lane mode. Stop shuts down the HTTP server, then MsrLibKernel, then the loggers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Atlas.Http;
using MsrLib;
using MsrLib.Bluetooth;
using MsrLib.Logging;
using WelsaLor.Logging;
using WelsaLor.SynolixPal;
using WelsaLor.Util;
using System.Xml.Serialization;

namespace WelsaLor
{
    public class SynolixDaemon
    {
        private const int DefaultPort = 9082;

        WelsaLor.SynolixPal.SynolixPalManager _palManager;

        WelsaLorLogger _mainLogger;
        /// <summary>
        /// Main and lane thresholds default to the logLevel setting, while the mirror threshold
        /// defaults to Debug on its own.
        /// </summary>
        MsrLogLevel _mainLogLevel;
        MsrLogLevel _laneLogLevel;
        MsrLogLevel _mirrorLogLevel;

        HttpServer _httpServer;
        SynolixWebServer _webServer;

        bool usingIPDevices = false;
        bool usingBluetoothDevices = false;

        SynolixDispatcher dispatcher;

        /// <summary>
        /// Holds one helper per front-end connection; SetupFigaroConnection appends to it and
        /// nothing in this class removes entries.
        /// </summary>
        private readonly List<FigaroConnectionHelper> _figaroConnections
            = new List<FigaroConnectionHelper>();

        ConfigHelper _cfg;

        /// <summary>
        /// Adapts the configuration collection to IConfigProvider; both a null collection and a
        /// missing key yield null.
        /// </summary>
        class NameValueCollectionProvider : IConfigProvider
        {
            private readonly NameValueCollection nvc;
            public NameValueCollectionProvider(NameValueCollection nvc
                )
            {
                this.nvc = nvc;
            }

            public object GetSetting(string s)
            {
                if (nvc == null)
                    return null;
                return nvc[s];
            }
        }

        /// <summary>
        /// The workstation id comes from the workstationID setting, or the machine name if that is
        /// empty. With legacyMultilane, the lane is folded into the id and dropped, so id W with
        /// lane 3 becomes W-3 and lane 0 becomes W-0, with no laneId entry. Otherwise lane 3 adds
        /// laneId "3", while lane 0 or no lane adds nothing.
        /// </summary>
        void SetupFigaroConnection(ConfigHelper cfg, int? laneId = null)
        {
            string wid = cfg.GetStringSetting("workstationID");
            if (string.IsNullOrEmpty(wid))
            {
                wid = Environment.MachineName;
            }

            if (laneId.HasValue && cfg.GetBoolSetting("legacyMultilane", false))
            {
                wid = wid + "-" + laneId.Value;
                laneId = null;
            }

            var map = new Dictionary<string, string>
                          {
                              { "workstationId", wid },
                          };
            // The invariant culture with the "0" format yields plain digits whatever the machine's
            // locale.
            if (laneId.HasValue && laneId.Value > 0)
                map["laneId"] = laneId.Value.ToString("0", CultureInfo.InvariantCulture);

            FigaroConnectionHelper figaroConnection
                = new FigaroConnectionHelper(cfg, _mainLogger, dispatcher, map);
            _figaroConnections.Add(figaroConnection);
        }

        /// <summary>
        /// Parses LaneConfig.xml and returns a LaneConfigMap object corresponding to its contents.
        /// </summary>
        private LaneConfigMap LoadLaneConfigMap(bool warnIfNotFound)
        {
            // The file must sit in the application base directory. A missing file returns null and
            // logs a warning only when warnIfNotFound is set; any read or parse error is rethrown
            // wrapped with the file path.
            var xmlfile = System.IO.Path.Combine
                (AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");
            if (!File.Exists(xmlfile))
            {
                if (warnIfNotFound)
                    _mainLogger.LogMessage(MsrLogLevel.Warning, "Cannot find {0}", xmlfile);
                return null;
            }

            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(LaneConfigMap));
                // The share flags let other processes read, delete or rename the file while it is
                // open here.
                using (var sr = new FileStream
                    (xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    var o = deserializer.Deserialize(sr);
                    return (LaneConfigMap)o;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to read {0}", xmlfile), ex);
            }
        }

        private bool SetupBluetoothDevice(LaneConfig dev)
        {
            // The enumerator falls back to the type "rba" when the lane names none; registration
            // uses the lane's id, and the method returns true.
            var btDevEnum = new BluetoothSppDeviceEnumerator(dev.MacAddress, dev.DeviceType ?? "rba");
            _mainLogger.LogMessage(MsrLogLevel.Info, "Enabling bluetooth device {0} (type='{1}')",
                dev.MacAddress, dev.DeviceType);
            MsrLibKernel.RegisterMsrDeviceEnumerator(btDevEnum, dev.LaneId);
            return true;
        }

        private bool SetupNetworkDevice(LaneConfig dev)
        {
            // Parse throws on a malformed address, and the exception propagates out of
            // InitializeLane.
            var ip = IPAddress.Parse(dev.IPAddress);
            // Pinging is on when either the pingNetworkDevices setting or the lane configuration's
            // flag is set. A failed ping returns false, and InitializeLane then skips the whole
            // lane, including its front-end connection.
            if (_cfg.GetBoolSetting("pingNetworkDevices", false) || _lcm.PingNetworkDevices)
            {
                var pingres = LaneConfigManager.PingDevice(ip);
                _mainLogger.LogMessage(MsrLogLevel.Debug, "Pinged {0} (for lane {1}), result = {2}",
                    ip, dev.LaneId, pingres);
                if (pingres != IPStatus.Success)
                    return false;
            }

            var netDevEnum = new NetworkDeviceEnumerator(dev.IPAddress, dev.Port, dev.DeviceType);
            _mainLogger.LogMessage(MsrLogLevel.Info, "Enabling network device IP {0} on port {1} (type='{2}')",
                dev.IPAddress, dev.Port, dev.DeviceType);
            MsrLibKernel.RegisterMsrDeviceEnumerator(netDevEnum, dev.LaneId);
            return true;
        }

        private LaneConfigManager _lcm;
        bool _multiLane;

        static IPAddress GetListenAddress(string setting)
        {
            // An empty or missing setting means listening on all interfaces; any other text must
            // parse as an address, or Parse throws.
            if (string.IsNullOrEmpty(setting))
                return IPAddress.Any;
            return IPAddress.Parse(setting);
        }

        #region ===== Constructors & Destructors =====

        public SynolixDaemon(WelsaLorLogger mainLogger, NameValueCollection config)
        {
            _mainLogger = mainLogger;

            var cfp = new NameValueCollectionProvider(config);
            var cfg = new ConfigHelper(cfp);
            _cfg = cfg;

            // logLevel (default Debug) seeds both mainLogLevel and laneLogLevel, so logLevel=Info
            // with no mainLogLevel gives a main threshold of Info.
            MsrLogLevel mainLevel = cfg.GetEnumSetting<MsrLogLevel>("logLevel", MsrLogLevel.Debug);
            _mainLogLevel = cfg.GetEnumSetting<MsrLogLevel>("mainLogLevel", mainLevel);
            _laneLogLevel = cfg.GetEnumSetting<MsrLogLevel>("laneLogLevel", mainLevel);
            _mirrorLogLevel = cfg.GetEnumSetting<MsrLogLevel>("mirrorLogLevel", MsrLogLevel.Debug);

            // listenPort defaults to 0, which leaves the HTTP server off.
            int httpPort = cfg.GetIntSetting("listenPort", 0);
            IPAddress httpListenAddr = cfg.GetTypedSetting("listenAddress", GetListenAddress, IPAddress.Any);

            _mainLogger.LogThreshold = _mainLogLevel;
            WelsaLorLogger.MirrorThreshold = _mirrorLogLevel;

            dispatcher = new SynolixDispatcher(cfg);

            _mainLogger.LogMessage(MsrLogLevel.Info, "Initializing PAL");
            _palManager = new SynolixPal.SynolixPalManager(cfg);
            if (_palManager.Initialize(_mainLogger))
                _mainLogger.LogMessage(MsrLogLevel.Info, "PAL initialized.");
            else
                _mainLogger.LogMessage(MsrLogLevel.Info, "Could not initialize PAL");

            _mainLogger.LogMessage(MsrLogLevel.Info, "FCCDaemon: Initializing FreewayMsrLib v{0}",
                typeof(MsrLibKernel).Assembly.GetName().Version);

            // Initialize FreewayMsrLib
            MsrLibKernel.Logger = _mainLogger;
            // These hooks are set before MsrLibKernel.Initialize, so they are in place for any
            // lane it creates.
            MsrLibKernel.LaneFactory = new MsrDeviceLaneFactory(LaneFactory);
            MsrLibKernel.LaneCreated += this.MsrLibKernel_LaneCreated;

            // _multiLane has to be set before ProcessLaneConfig, because InitializeLane reads it.
            bool multiLane = _multiLane = cfg.GetBoolSetting("multiLaneMode", false);
            if (multiLane)
            {
                MsrLibKernel.LaneSelectionCallback = GetLaneForDevice;
                mainLogger.LogMessage(MsrLogLevel.Info, "Multi-lane mode using LaneConfig.xml");
            }
            else
            {
                mainLogger.LogMessage(MsrLogLevel.Debug,
                    "Single-lane mode (first connected device will be used on lane 0)");
            }

            MsrLibKernel.LocalStorageService = new SynolixLocalStorageService();
            MsrLibKernel.Initialize();

            // _lcm is assigned before ProcessLaneConfig runs, because SetupNetworkDevice reads
            // _lcm.PingNetworkDevices during that call.
            _lcm = new LaneConfigManager(cfg, mainLogger);
            _lcm.ProcessLaneConfig(multiLane, InitializeLane);

            // Start web server if configured
            if (httpPort > 0)
            {
                _httpServer = new HttpServer(httpListenAddr, httpPort);
                _webServer = new SynolixWebServer(dispatcher, _mainLogger);
                _httpServer.Request += _webServer.HandleHttpRequest;
                _httpServer.Start();
                _mainLogger.LogMessage(MsrLogLevel.Info,
                    "Listening for direct-to-POI commands on {0}",
                    _httpServer.LocalEndpoint);
            }

            // Start up Figaro connection(s)
            if (!multiLane)
            {
                _mainLogger.LogMessage(MsrLogLevel.Info, "Setting up default connection to front-end service");
                // Passing no lane id makes the default connection's map hold only workstationId.
                SetupFigaroConnection(_cfg);
            }
            // Else connections are set up in the InitializeLane call above
        }

        // Called for each configured lane as the lane configuration is processed.
        void InitializeLane(LaneConfig lane)
        {
            // Lanes of type none, or of an unknown type, register no enumerator but still reach
            // the connection step below.
            switch (lane.EnumeratorType)
            {
                case LaneEnumeratorType.tcp:
                    if (!SetupNetworkDevice(lane))
                        return;
                    break;
                case LaneEnumeratorType.bt:
                    if (!SetupBluetoothDevice(lane))
                        return;
                    break;
                case LaneEnumeratorType.none:
                    break;
                default:
                    _mainLogger.LogMessage(MsrLogLevel.Notice, 
                        "Warning: unknown enumerator type '{0}' found for lane {1}",
                        lane.EnumeratorType, lane.LaneId);
                    break;
            }

            // Negative lane ids never get a front-end connection. In single-lane mode, lane 0 gets
            // none here either, because the constructor adds the default connection afterward.
            if (lane.LaneId >= 0)
            {
                if (_multiLane || lane.LaneId > 0)
                {
                    SetupFigaroConnection(_cfg, lane.LaneId);
                }
            }

        }

        private void MsrLibKernel_LaneCreated(object sender, EventArgs e)
        {
            // sender must be an MsrDeviceLane or the cast throws; every created lane is opened
            // immediately.
            MsrDeviceLane lane = (MsrDeviceLane)sender;
            
            _mainLogger.LogMessage(MsrLogLevel.Debug, "Lane {0} created.", lane.LaneId);
            lane.SetLaneOpen(true);
        }

        public static class SynolixLaneCollection
        {
            /// <summary>
            /// A process-wide static list fed by LaneFactory; getLanes returns the list itself
            /// rather than a copy, so callers see later additions.
            /// </summary>
            private static List<SynolixLane> lanes = new List<SynolixLane>();

            public static void addLane(SynolixLane l)
            {
                lanes.Add(l);
            }

            public static List<SynolixLane> getLanes()
            {
                return lanes;
            }
        }

        /// <summary>
        /// Every lane created is also recorded in SynolixLaneCollection.
        /// </summary>
        private MsrDeviceLane LaneFactory(MsrDeviceLaneCreateParams cp)
        {
            // Every lane is built as a SynolixLane, which UnknownDeviceManager relies on when it
            // casts the result of GetLane.
            SynolixLane l = new SynolixLane(cp);

            SynolixLaneCollection.addLane(l);
            
            return l;
        }

        private int GetLaneForDevice(LaneSelectionData lsd)
        {
            // Properties must be a NameValueCollection or the cast throws. A terminal.lane value
            // takes precedence, and int.Parse throws on non-numeric text.
            var laneValue = ((NameValueCollection)lsd.Properties)["terminal.lane"];
            if (laneValue != null)
                return int.Parse(laneValue);

            var devid = new MsrDeviceIdentity(lsd.Properties);

            LaneConfig lane2 = LaneConfigMap.GetLaneConfig(devid.SerialNumber);
            // A device not in the lane configuration is given a placeholder lane from
            // UnknownDeviceManager rather than being dropped.
            if (lane2 == null)
            {
                _mainLogger.LogMessage(MsrLogLevel.Error, "Ignoring device: [{0} {1}] {2}",
                    devid.MfgName, devid.ProductName, devid.SerialNumber);
                return UnknownDeviceManager.GetLane(devid);
            }
            else
            {
                _mainLogger.LogMessage(MsrLogLevel.Debug, "Device [{0} {1}] {2} is mapped to lane {3}",
                    devid.MfgName, devid.ProductName, devid.SerialNumber, lane2.LaneId);
                return lane2.LaneId;
            }
        }

        #endregion

        public void Start()
        {
            // Do nothing any more - the web server should be out of this entirely               
        }

        public void Stop()
        {
            // Stop the web server:
            if (_httpServer != null)    
                _httpServer.Stop();     

            _mainLogger.LogMessage(MsrLogLevel.Debug, "Shutting down MsrLib...");
            MsrLibKernel.Uninitialize();

            _mainLogger.LogMessage(MsrLogLevel.Debug, "Stopping loggers...");
            WelsaLorLogger.ShutdownLoggers();
        }
    }
}
