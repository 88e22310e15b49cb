/*
 * A single service instance receives every incoming message and routes it by context title to a
 * message class. The constructor sets the log threshold, logs the configuration with its
 * connectionStrings section removed, prepares LogSinks and creates the OfflineDaemon. It also
 * registers itself in RequestProcessor so replays can be requested through ISafControl. Start
 * builds six TCP listeners that share one address, header dictionary and connection manager, and
 * optionally starts an SSL server. Post runs each message under the stop lock, and Stop closes the
 * listeners and the server.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Net;
using WelsaLor;
using Atlas.Http;
using WelsaLor.Utilities;
using Atlas.Utilities;

namespace OperaServiceLibrary
{
    /// <summary>
    /// InstanceContextMode.Single makes one object serve all calls, so fields such as headerFields
    /// are shared across concurrent requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OperaService : IHttpRequestHandler, ISafControl
    {
        private readonly ServiceStopLock _stopLock;
        private FCCSslServer server;
        private OfflineDaemon _offlineDaemon;
        public OfflineDaemon OfflineDaemon
        {
            get { return _offlineDaemon; }
        }
        private List<TcpListenerService> services;

        internal Logger logger { get; set; }

        /// <summary>
        /// A single dictionary instance is handed to every listener created in Start.
        /// </summary>
        Dictionary<string,string>  headerFields = new Dictionary<string, string>()
                {
                    {"Server", "Pellaren-Figaro/1.0"},
                    {"Content-Type", "text/html;charset=UTF-8"},
                    {"Content-Length", ""},
                    {"Date", ""},
                    {"Connection", "close" },
                };

        public OperaService(Logger logger, ServiceStopLock stopLock, string[] args)
        {
            _stopLock = stopLock;
            this.logger = logger;
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string docConfig = XmlDocumentEx.FileToString(configFile);
            // connectionStrings is stripped from the copy that gets logged, so that section is not
            // written to the log.
            docConfig = XmlDocumentEx.RemoveNode(docConfig, "/configuration/connectionStrings");

            string logLevel = ConfigurationManagerEx.GetStringSetting("MainLogLevel", MsrLib.Logging.MsrLogLevel.Info.ToString());

            try
            {
                // The level name is matched case-insensitively. An unknown name or an out-of-range
                // number falls back to Info and logs the parse error.
                logger.LogThreshold = (MsrLib.Logging.MsrLogLevel)Enum.Parse(typeof(MsrLib.Logging.MsrLogLevel), logLevel, true);
            }
            catch (ArgumentException ae)
            {
                logger.LogThreshold = MsrLib.Logging.MsrLogLevel.Info;
                logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, ae.Message);
            }
            catch (OverflowException oe)
            {
                logger.LogThreshold = MsrLib.Logging.MsrLogLevel.Info;
                logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, oe.Message);
            }

            logger.LogMessage("Info", new string[]{"config", configFile}, docConfig);
            // This must precede AddSink and LogSinks.Start, because the sinks and the range
            // manager use this logger.
            LogSinks.Logger = logger;
            // The database sink is added only when logToDatabase is true, and it is off by
            // default.
            if (ConfigurationManagerEx.GetBooleanSetting("logToDatabase", false)) logger.AddSink(LogSinkType.Database, null);

            LogSinks.Start();
            string version = AssemblyInfo.Version.ToString();
            logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, "FCC Server Service v{0} starting.  Arguments: \"{1}\"", version, String.Join(" ", args));


            _offlineDaemon = new OfflineDaemon(logger, stopLock);
            // Replace the loop back reference
            RequestProcessor._safControl = this;
        }


        private IPAddress GetListenAddress()
        {
            // An empty or missing setting listens on all IPv4 interfaces. Text that is not an IP
            // address makes IPAddress.Parse throw, and the exception leaves Start.
            string listenAddressStr = ConfigurationManagerEx.GetStringSetting("listenAddress", "");
            IPAddress listenAddress;
            if (string.IsNullOrEmpty(listenAddressStr))
                listenAddress = IPAddress.Any;
            else
                listenAddress = IPAddress.Parse(listenAddressStr);
            return listenAddress;
        }

        public void Start()
        {
            RequestProcessor.logger = logger;
            var listenAddress = GetListenAddress();
            // Each listener differs only in port, protocol and entryTitle, and its entryTitle is
            // one of the titles ProcessMessage switches on. Every port defaults to 0 when its
            // setting is missing.
            services = new List<TcpListenerService>()
            {
                new TcpListenerService()
                {
                    logger = logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("xmlPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "XmlTransaction",
                    protocol = Protocol.Http
                },
                new TcpListenerService()
                {
                    logger=logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("sslXmlPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "SslXmlTransaction",
                    sslCertificateThumbprint = ConfigurationManagerEx.GetStringSetting("sslCertificateThumbprint", ""),
                    protocol = Protocol.SslHttp
                },
                new TcpListenerService()
                {
                    logger=logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("nvpPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "NvpTransaction",
                    protocol = Protocol.NvPairs
                },
                new TcpListenerService()
                {
                    logger = logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("islPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "IslTransaction",
                    protocol = Protocol.Simphony
                },
                new TcpListenerService()
                {
                    logger = logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("clientPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "ClientConnection",
                    protocol = Protocol.SynolixConn
                },
                new PosiTouch.TCPPositouchListener()
                {
                    logger = logger, ListenAddress = listenAddress,
                    port = ConfigurationManagerEx.GetIntSetting("positouchPort", 0),
                    Post = new HttpPost(Post), RequestHandler = this, headerFields = headerFields, entryTitle = "PosiTouch",
                    protocol = Protocol.PosiTouch
                },
            };

            // The connection manager is created before the loop because every listener's Start
            // receives it. RequestProcessor.logger is set first for the same reason.
            RequestProcessor.connMgr = new WelsaLor.SynolixConn.SynolixConnectionManager(0, logger);
            foreach (var service in services)
                service.Start(RequestProcessor.connMgr);

            var context = new HttpRequestContext("FCCServer", "FCCServer");
            context.Logger = logger;
            // The SSL server starts only when SSLPort is set to a nonzero value.
            if (ConfigurationManagerEx.GetIntSetting("SSLPort", 0) != 0)

            {
              
                try
                {
                    // This sets the protocol for the whole process, so every outgoing
                    // ServicePointManager connection is limited to TLS 1.2 from here on.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    server = new FCCSslServer(ConfigUtilities.GetConfigurationFromAppConfig(), logger, context);
                    server.Start();
                }
                catch (Exception ex)
                {
                    context.entry = new LogEntry("Failure", "LogEntry");
                    context.entry.LogMessageAndEmit(logger, ex);
                }
            }
        }

        /// <summary>
        /// Stop needs a prior Start, because services is dereferenced before it is cleared to null.
        /// </summary>
        public void Stop()
        {
            // close all listener services
            foreach (var service in services)
                service.Close();
            services = null;

            if (server != null)
            {
                server.Stop();
            }
        }

        public string Get(string message)
        {
            return (string)Post(null, message);
        }
        public string Post(string message)
        {
            return (string)Post(new HttpRequestContext(), message);
        }

        /// <summary>
        /// The stop lock handle is disposed whether ProcessMessage returns or throws.
        /// </summary>
        public object Post(HttpRequestContext context, object message)
        {
            using (var lockHandle = _stopLock.Lock())
            {
                // do nothing if the service is trying to stop
                // this won't actually cancel connections that already snuck into processing
                // but it will mean that shutting down the service isn't blocked from new incoming requests
                if (lockHandle.IsShutdown)
                    return null;

                return ProcessMessage(context, message);
            }
        }

        /// <summary>
        /// Titles that match no case, including "SynolixConnection", throw ArgumentException to the
        /// caller.
        /// </summary>
        private object ProcessMessage(HttpRequestContext context, object message)
        {
            switch (context.Title)
            {
                case "XmlTransaction":
                case "SslXmlTransaction":
                    return new XmlMessage(context).DoIt(message);

                case "NvpTransaction":
                    return new NvpMessage(context).DoIt(message);

                case "IslTransaction":
                    return new SimphonyMessage(context).DoIt(message);

                case "PosiTouch":
                    return new PosiTouch.PosiTouchFCCMessage(context).DoIt(message);

                case "OPITransaction":
                    return new OpiAdapter.OpiMessage(context).DoIt(message);

                case "SynolixConnection":
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// The perf counter helper is kept in ContextData so RequestEnding can recover the same
        /// object.
        /// </summary>
        public void RequestStarting(HttpRequestContext ctx)
        {
            var el = new FigaroRequestPerfCounterHelper();
            ctx.ContextData = el;
            el.RequestStarted();
        }

        /// <summary>
        /// Requires RequestStarting to have run on this context. Otherwise the cast or the call
        /// fails.
        /// </summary>
        public void RequestEnding(HttpRequestContext ctx)
        {
            var el = (FigaroRequestPerfCounterHelper)ctx.ContextData;
            el.RequestFinished();
        }

        /// <summary>
        /// Blocks until any running replay releases the lock and a full offline replay has
        /// finished.
        /// </summary>
        public void ReplayNow()
        {
            this.OfflineDaemon.ForceReplayOfflines();
        }
    }
}
