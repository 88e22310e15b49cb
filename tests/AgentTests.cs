using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.SynolixConn;
using WelsaLor.Util;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class AgentTests
    {
        class NoHandler : IHttpRequestHandler
        {
            public void RequestStarting(HttpRequestContext ctx) { }
            public object Post(HttpRequestContext ctx, object request) { return null; }
            public void RequestEnding(HttpRequestContext ctx) { }
        }

        // Runs the agent as FCCClient does, against the server's clientPort as FigaroService runs
        // it: the daemon attaches the stand-in terminal on lane 1 of LaneConfig.xml, connects to
        // the server as WS1 and serves direct POI commands on the HTTP port it is handed.
        static void RunAgent(Action<SynolixConnection, int, RbaTerminal.Terminal> job, RbaTerminal.Terminal fpeTerminal = null)
        {
            var terminal = StartTerminalOnLane1(fpeTerminal);
            Logger logger = new Logger(null, false, "default", "");
            var manager = new SynolixConnectionManager(0, logger);
            int port = ListenerTests.FreePort(), httpPort = ListenerTests.FreePort();
            var service = new TcpListenerService
            {
                logger = logger, ListenAddress = IPAddress.Loopback, port = port, entryTitle = "ClientConnection",
                RequestHandler = new NoHandler(), protocol = Protocol.SynolixConn
            };
            service.Start(manager);
            SynolixDaemon daemon = null;
            try
            {
                daemon = new SynolixDaemon(new WelsaLorLogger("main", MsrLogLevel.Information, true), new NameValueCollection
                {
                    { "serverAddress", "127.0.0.1" }, { "serverPort", port.ToString() }, { "workstationID", "WS1" },
                    { "multiLaneMode", "true" }, { "listenAddress", "127.0.0.1" }, { "listenPort", httpPort.ToString() },
                });
                SynolixConnection conn = null;
                for (int i = 0; i < 300 && (conn == null || MsrLibKernel.GetLane(1, false)?.Device == null); i++, Thread.Sleep(100))
                    conn = manager.GetConnection("WS1", 1);
                Assert.NotNull(conn);
                job(conn, httpPort, terminal);
            }
            finally
            {
                if (daemon != null)
                    daemon.Stop();
                else
                    MsrLibKernel.Uninitialize();
                File.Delete(LaneConfig);
                service.Close();
                terminal.Stop();
            }
        }

        static readonly string LaneConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");

        // The stand-in P2PE terminal (or the FPE one given), started, on lane 1 of LaneConfig.xml.
        static RbaTerminal.Terminal StartTerminalOnLane1(RbaTerminal.Terminal fpeTerminal = null)
        {
            var terminal = fpeTerminal ?? new RbaTerminal.Terminal(0, "4111111111111111") { P2pe = true };
            terminal.Start();
            File.WriteAllText(LaneConfig, "<laneConfigMap><lanes><lane id=\"1\" type=\"tcp\" ipAddress=\"127.0.0.1\" port=\""
                + terminal.Port + "\" deviceType=\"" + (fpeTerminal == null ? "rba" : "fpe") + "\" /></lanes></laneConfigMap>");
            return terminal;
        }

        static RbaTerminal.Terminal domainTerminal;
        static SynolixDaemon domainAgent;

        // The agent as FCCClient runs it, connected to the service's clientPort, in this domain (its
        // statics apart, as in a process of its own) until StopAgentInThisDomain.
        static void StartAgentInThisDomain()
        {
            domainTerminal = StartTerminalOnLane1();
            domainAgent = new SynolixDaemon(new WelsaLorLogger("main", MsrLogLevel.Information, true), new NameValueCollection
            {
                { "serverAddress", "127.0.0.1" }, { "serverPort", System.Configuration.ConfigurationManager.AppSettings["clientPort"] },
                { "workstationID", "WS1" }, { "multiLaneMode", "true" },
            });
            SpinWait.SpinUntil(() => MsrLibKernel.GetLane(1, false)?.Device != null, 30000);
        }

        static void StopAgentInThisDomain()
        {
            domainAgent.Stop();
            File.Delete(LaneConfig);
            domainTerminal.Stop();
        }

        // Lane sales sent to the service's xmlPort are authorized in the agent's process; a Refund
        // and a Void naming them, run by the service, reach the gateway stand-in from another
        // process and find them.
        [Fact]
        public void ServiceFollowUpsFindTheAgentsLaneSales()
        {
            AppDomain agent = AppDomain.CreateDomain("agent", null, AppDomain.CurrentDomain.SetupInformation);
            ServiceTests.WithService(() =>
            {
                agent.DoCallBack(StartAgentInThisDomain);
                try
                {
                    SpinWait.SpinUntil(() => OperaServiceLibrary.RequestProcessor.connMgr.GetConnection("WS1", 1) != null, 30000);
                    foreach (string followUp in new[] { "Refund", "Void" })
                    {
                        string sale = ServiceTests.Post(LaneRequest("<RequestType>Sale</RequestType><ChargeAmount>10.00</ChargeAmount>"));
                        Assert.Contains("<Decision>A</Decision>", sale);
                        string id = System.Text.RegularExpressions.Regex.Match(sale, "<RequestId>(\\w+)<").Groups[1].Value;
                        Assert.Contains("<Decision>A</Decision>", ServiceTests.Post(LaneRequest("<RequestType>" + followUp + "</RequestType><RequestId>" + id + "</RequestId>")));
                    }
                }
                finally
                {
                    agent.DoCallBack(StopAgentInThisDomain);
                    AppDomain.Unload(agent);
                }
            });
        }

        static string LaneRequest(string fields)
        {
            return "<POSRequest>" + fields + "<StoreId>S1</StoreId><TerminalId>T1</TerminalId><ClientEnvironment>POS</ClientEnvironment>" +
                "<MerchantReferenceCode>MRC1</MerchantReferenceCode><InvoiceNumber>1001</InvoiceNumber><WorkstationId>WS1</WorkstationId><laneId>1</laneId></POSRequest>";
        }

        static TransactionResponse LaneSale(SynolixConnection conn, decimal amount)
        {
            return conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
            {
                LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionAmount = amount,
                TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode
            }, 30);
        }

        // The gateway's reply without its codes, or with nothing in it at all.
        class BareReplyProcessor : FreewayAuthorizeProcessor, IAuthorizeProcessor
        {
            readonly bool _empty;
            public BareReplyProcessor(bool empty) : base(new ConfigHelper(new NameValueCollectionConfigProvider(new NameValueCollection())), NullMsrLogger.NullLogger) { _empty = empty; }
            FigaroAuthorizeResponseData IAuthorizeProcessor.AuthorizePayment(TransactionRequest treq, PaymentStateData psd, MsrOperationEventArgs e)
            {
                var r = _empty ? new FigaroAuthorizeResponseData { HostResponseData = new HostResponseData() } : AuthorizePayment(treq, psd, e);
                r.HostErrorCode = r.HostResponseData.ReasonCode = r.HostResponseData.ProcessorResponseCode = null;
                return r;
            }
        }

        // A sale the server sends over the agent connection runs on the lane (card read,
        // authorization at the gateway stand-in) and comes back approved with the masked card
        // number; a declined amount ends declined and a stand-alone refund is approved; a token
        // request on the P2PE terminal gets the card's token from CardStor. A void with no approved
        // sale before it on the lane is refused.
        [Fact]
        public void LaneSaleThroughTheAgentConnection()
        {
            RunAgent((conn, httpPort, terminal) =>
            {
                Assert.Equal("R", conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionType = TransactionType.Void
                }, 30).Decision);

                TransactionResponse sale = LaneSale(conn, 10.00m);
                Assert.Equal("A", sale.Decision);
                Assert.Equal("411111XXXXXX1111", sale.MaskedCardNumber);
                Assert.False(string.IsNullOrEmpty(sale.ApprovalCode));

                Assert.Equal("R", LaneSale(conn, 10.13m).Decision);

                TransactionResponse refund = conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionAmount = 5.00m,
                    TransactionType = TransactionType.Return, TransactionMode = TransactionMode.Refund
                }, 30);
                Assert.Equal("A", refund.Decision);

                TransactionResponse token = conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", CreateTokenOnly = true, TokenType = "7"
                }, 30);
                Assert.Equal("411111XXXXXX1111", token.MaskedCardNumber);
                Assert.EndsWith("1111", token.Token);

                // A host reply without a reason code, approved or with no decision at all, is
                // answered all the same.
                var lane = (SynolixLane)MsrLibKernel.GetLane(1, false);
                Func<TransactionRequest> sale12 = () => new TransactionRequest { LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionAmount = 12.00m, TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode };
                TransactionResponse bare = lane.RunTransaction(sale12(), new BareReplyProcessor(false));
                Assert.Equal("A", bare.Decision);
                Assert.True(bare.authAndCaptureOnly);
                Assert.Equal("DECLINED", lane.RunTransaction(sale12(), new BareReplyProcessor(true)).Message);
            });
        }

        // A DCC offer on a lane whose reader reports no type waits for the client UI's answer; a
        // payment aborted meanwhile (here the server's link drops) ends without an authorization.
        [Fact]
        public void LaneDccOfferEndsWithItsAbortedPayment()
        {
            string bins = System.Configuration.ConfigurationManager.AppSettings["binRangeFile"];
            Directory.CreateDirectory(Path.GetDirectoryName(bins));
            File.WriteAllText(bins, "HEADER\n411111\nFOOTER\n");
            RunAgent((conn, httpPort, terminal) =>
            {
                var reader = new IdTechTests.SecureMag();
                MsrLibKernel.RegisterMsrDeviceEnumerator(new IdTechTests.OneDeviceEnumerator(new EnumeratedHidDevice(reader)), 5);
                Assert.True(SpinWait.SpinUntil(() => MsrLibKernel.GetLane(5, false)?.Device != null, 10000));
                var link = new CancellationTokenSource();
                var req = new TransactionRequest
                {
                    LaneId = 5, StoreId = "S1", TerminalId = "T1", TransactionAmount = 10.00m, UseDcc = true,
                    TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode, CancellationToken = link.Token
                };
                var sale = System.Threading.Tasks.Task.Run(() => ((SynolixLane)MsrLibKernel.GetLane(5, false)).RunTransaction(req,
                    new FreewayAuthorizeProcessor(new ConfigHelper(new NameValueCollectionConfigProvider(new NameValueCollection())), NullMsrLogger.NullLogger)));
                // swiped until the payment has begun and takes the swipe for its offer
                Assert.True(SpinWait.SpinUntil(() => { reader.Swipe(IdTechTests.Report(0x87)); return SpinWait.SpinUntil(() => req.ForeignAmt != null, 500); }, 10000));
                Thread.Sleep(2000); // the offer waits a second, then the UI's answer
                link.Cancel();
                Assert.True(sale.Wait(10000));
                Assert.Null(sale.Result.ApprovalCode);
            });
            File.Delete(bins);
        }

        // A token of type 100 on an FPE lane: the FPE driver posts its card read with no result,
        // and the read still gets the tokenizer's token. The read asked for while the idle screen
        // of the attach comes up waits for it (its idle would end the read).
        [Fact]
        public void FpeLaneTokenOfType100()
        {
            RunAgent((conn, httpPort, terminal) =>
            {
                TransactionResponse token = conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", CreateTokenOnly = true, TokenType = "100"
                }, 30);
                Assert.Equal("A", token.Decision);
                Assert.False(string.IsNullOrEmpty(token.Token));
            }, new RbaTerminal.FpeTerminal(0, "4111111111111111") { IdleFormTime = 500 });
        }

        // On an FPE lane a sale sent at once after a declined one, as the decline's end form goes
        // idle, is approved (that idle ends the decline, not the sale), and the signature asked for
        // next is the sale's (3028).
        [Fact]
        public void FpeLaneSaleAtOnceAfterADecline()
        {
            RunAgent((conn, httpPort, terminal) =>
            {
                Assert.Equal("R", LaneSale(conn, 10.13m).Decision);
                Assert.Equal("A", LaneSale(conn, 11.00m).Decision);
                Assert.Equal("3028", conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest { LaneId = 1, GetSignature = true }, 30).ErrorCode);
            }, new RbaTerminal.FpeTerminal(0, "4111111111111111") { MessageTime = 5 });
        }

        static HttpStatusCode Post(string url, string body, out string reply)
        {
            var client = new WebClient();
            client.Headers["Content-Type"] = "application/xml";
            try
            {
                reply = client.UploadString(url, body);
                return HttpStatusCode.OK;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                reply = null;
                return ((HttpWebResponse)ex.Response).StatusCode;
            }
        }

        // A direct POI command POSTed to /poi/<verb> gets the lane device's answer in XML; an
        // unknown verb and a body that does not decode get HTTP errors.
        [Fact]
        public void DirectPoiCommandOverHttp()
        {
            RunAgent((conn, httpPort, terminal) =>
            {
                string url = "http://127.0.0.1:" + httpPort + "/poi/", reply;
                Assert.Equal(HttpStatusCode.OK, Post(url + "devInfo", "<devInfoRequest><laneId>1</laneId></devInfoRequest>", out reply));
                Assert.Contains("<devInfoResponse", reply);
                Assert.Contains("<value>rba</value>", reply);
                Assert.Equal(HttpStatusCode.NotFound, Post(url + "reboot", "<x/>", out reply));
                Assert.Equal(HttpStatusCode.BadRequest, Post(url + "devInfo", "<devInfoRequest><laneId>", out reply));
            });
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        class UiCallbacks : ISynolixCallBacks
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<DeviceState> States = new System.Collections.Concurrent.ConcurrentQueue<DeviceState>();
            public void UpdateDeviceState(DeviceState state) { States.Enqueue(state); }
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Logs = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public void WriteLogEntry(WelsaLor.LogLevel level, string log) { Logs.Enqueue(log); }
            public void UpdateSignature(object blob) { }
            public string[] Dcc;
            public void DisplayDCC(string[] whatever) { Dcc = whatever; }
            public readonly System.Collections.Concurrent.ConcurrentQueue<int> Written = new System.Collections.Concurrent.ConcurrentQueue<int>();
            public void DisplayFileWriteProgress(int total, int written) { Written.Enqueue(total - written); }
        }

        // The agent's WCF service as SynolixUI reaches it, with the UI's callbacks.
        static void UseAgentService(UiCallbacks ui, Action<ISynolixAgent> job)
        {
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            var host = new SynolixAgentServiceManager(new WelsaLorLogger("wcf", MsrLogLevel.Information, false),
                new ConfigHelper(new NameValueCollectionConfigProvider(settings)));
            host.Open();
            var factory = new DuplexChannelFactory<ISynolixAgent>(new InstanceContext(ui), new NetTcpBinding("SynolixAgentBinding"),
                new EndpointAddress(settings["serviceBaseAddress"] + "SynolixAgent"));
            ISynolixAgent agent = factory.CreateChannel();
            try
            {
                agent.InitiateConnection(true);
                job(agent);
            }
            finally
            {
                ((ICommunicationObject)agent).Abort();
                factory.Abort();
                host.Close();
            }
        }

        // As SynolixUI uses it: over the NetTcp duplex channel the UI leaves its callback with
        // InitiateConnection; a test token then comes back from the gateway stand-in's CardStor
        // while the agent tells the UI's callback the reader's state and its log entries.
        [Fact]
        public void AgentServiceAnswersTheUiAndCallsItBack()
        {
            var ui = new UiCallbacks();
            UseAgentService(ui, agent =>
            {
                string token = agent.GetTestTokenFromSynolix();
                Assert.False(string.IsNullOrEmpty(token));
                Assert.NotEqual("ERROR", token);
                // the callbacks are one-way: the last may come after the call returns
                SpinWait.SpinUntil(() => System.Linq.Enumerable.Contains(ui.States, DeviceState.Closed), 5000);
                Assert.Contains(DeviceState.Closed, ui.States);
                Assert.Contains("UI connected", ui.Logs);
            });
        }

        // A DCC inquiry the server sends for a card it holds shows the offer with its two currency
        // buttons on the UI and waits for the choice, which goes back to the server.
        [Fact]
        public void DccOfferTakesTheUiChoice()
        {
            var ui = new UiCallbacks();
            RunAgent((conn, httpPort, terminal) => UseAgentService(ui, agent =>
            {
                SpinWait.SpinUntil(() => System.Linq.Enumerable.Contains(ui.Logs, "UI connected"), 5000);
                var inquiry = System.Threading.Tasks.Task.Run(() => conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionAmount = 10.00m, DCCInquiryOnly = true,
                    UseDcc = true, MaskedCardNumber = "411111XXXXXX1111"
                }, 30));
                SpinWait.SpinUntil(() => ui.Dcc != null, 10000);
                Assert.Equal(new[] { "USD", "EUR" }, System.Linq.Enumerable.Skip(ui.Dcc, 4));
                Assert.False(inquiry.IsCompleted);
                agent.UseDCC(true);
                Assert.True(inquiry.Result.DccElected);
                Assert.Equal("9.00", inquiry.Result.ForeignAmount);
                // The server gives up on an offer nobody answers and drops the link; the inquiry
                // then ends and tells the UI there is no offer.
                Assert.ThrowsAny<Exception>(() => conn.SubmitTransactionRequest(new LogEntry("Test"), new TransactionRequest
                {
                    LaneId = 1, StoreId = "S1", TerminalId = "T1", TransactionAmount = 10.00m, DCCInquiryOnly = true,
                    UseDcc = true, MaskedCardNumber = "411111XXXXXX1111"
                }, 3));
                Assert.True(SpinWait.SpinUntil(() => System.Linq.Enumerable.Contains(ui.States, DeviceState.NoDCC), 5000));
            }));
        }

        // Write Device as SynolixUI presses it: each lane writes the files of the FileWrite.xml in
        // remoteUpdateFiles that its device lacks, with the progress sent to the UI; a file the
        // device holds with the same size and CRC is not written again.
        [Fact]
        public void WriteDeviceWritesTheManifestFilesToTheLane()
        {
            string remote = System.Configuration.ConfigurationManager.AppSettings["remoteUpdateFiles"];
            Directory.CreateDirectory(remote);
            File.WriteAllText(Path.Combine(remote, "FileWrite.xml"), "<FileWrite><File deviceName=\"rba-SIM100\" maxVersion=\"FFFF\" fileName=\"HELLO.TXT\" /></FileWrite>");
            File.WriteAllText(Path.Combine(remote, "HELLO.TXT"), "Hello");
            var ui = new UiCallbacks();
            // The lanes of earlier agents in this process stay subscribed to the static write event.
            typeof(SynolixLane).GetField("ForceRbaWrite", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            try
            {
                RunAgent((conn, httpPort, terminal) => UseAgentService(ui, agent =>
                {
                    agent.ForceRBAFileWrite();
                    for (int i = 0; i < 100 && !terminal.Files.ContainsKey("HELLO.TXT"); i++)
                        Thread.Sleep(100);
                    Assert.Equal("Hello", System.Text.Encoding.ASCII.GetString(terminal.Files["HELLO.TXT"]));

                    byte[] held = terminal.Files["HELLO.TXT"];
                    SynolixLane.TriggerRbaWrite(null);
                    Assert.Same(held, terminal.Files["HELLO.TXT"]);
                    SpinWait.SpinUntil(() => System.Linq.Enumerable.Contains(ui.Written, 0), 5000);
                    Assert.Contains(0, ui.Written);
                }));
            }
            finally
            {
                Directory.Delete(remote, true);
            }
        }
    }
}
