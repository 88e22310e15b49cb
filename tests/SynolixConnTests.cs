using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelsaLor;
using WelsaLor.SynolixConn;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    public class SynolixConnTests
    {
        // The agent's link to the server as PoiProxyClientFactory writes to it.
        class StreamChannel : IDataChannel
        {
            readonly Stream s;
            public StreamChannel(Stream s) { this.s = s; }
            public void Close() { s.Close(); }
            public bool IsClosed { get { return false; } }
            public event ConnectionClosedCallback Closed { add { } remove { } }
            public void Write(byte[] buffer, int offset, int count) { s.Write(buffer, offset, count); }
            public void WriteEof() { }
            public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) { return s.BeginRead(buffer, offset, count, callback, state); }
            public int EndRead(IAsyncResult asyncResult) { return s.EndRead(asyncResult); }
            public void Dispose() { s.Dispose(); }
        }

        class NoHandler : IHttpRequestHandler
        {
            public void RequestStarting(HttpRequestContext ctx) { }
            public object Post(HttpRequestContext ctx, object request) { return null; }
            public void RequestEnding(HttpRequestContext ctx) { }
        }

        // As 002 OperaService runs it: the clientPort listener hands agent connections to the
        // manager; RequestProcessor then finds the workstation's lane and sends it a transaction.
        // The workstation id is longer than 127 bytes, so its length takes two VLI bytes.
        // A peer that closes while a packet's body is read ends the connection for its owner.
        [Fact]
        public void PeerClosingInsideAPacketLosesTheConnection()
        {
            var ch = new CodexHelper(new MemoryStream(new byte[] { 0, 0, 0, 100, 1, 2, 3 }), "peer", null, null);
            int lost = 0;
            ch.ConnectionLost += c => lost++;
            ch.Receive(false);
            Assert.Equal(1, lost);
        }

        [Fact]
        public void AgentConnectionIsRegisteredAndGetsTransaction()
        {
            Logger logger = new Logger(null, false, "default", "");
            var manager = new SynolixConnectionManager(0, logger);
            int port = ListenerTests.FreePort();
            var service = new TcpListenerService
            {
                logger = logger, ListenAddress = IPAddress.Loopback, port = port, entryTitle = "ClientConnection",
                RequestHandler = new NoHandler(), protocol = Protocol.SynolixConn
            };
            service.Start(manager);
            try
            {
                TcpClient agent = null;
                for (int i = 0; agent == null; i++)
                {
                    try { agent = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 }; }
                    catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                }
                using (agent)
                {
                    new PoiProxyClientFactory(new DataChannelContext(), new StreamChannel(agent.GetStream()), new[] {
                        new KeyValuePair<string, string>("workstationId", "WS-" + new string('7', 150)),
                        new KeyValuePair<string, string>("laneId", "2") }).SendPoiProxyInit();

                    SynolixConnection conn = null;
                    for (int i = 0; i < 100 && conn == null; i++, Thread.Sleep(50))
                        conn = manager.GetConnection(null, 2);
                    Assert.NotNull(conn);

                    Task<TransactionResponse> sent = Task.Run(() => conn.SubmitTransactionRequest(new LogEntry("Test"),
                        new TransactionRequest { StoreId = "S1", TransactionAmount = 12.34m, TransactionType = TransactionType.Purchase }, 10));

                    var pad = new CodexHelper(agent.GetStream(), "server", null, null);
                    var treq = Assert.IsType<TransactionRequest>(pad.Receive(false));
                    Assert.Equal(12.34m, treq.TransactionAmount);
                    pad.Send(new TransactionResponse { Decision = "A", ApprovalCode = "111222", CodecCookie = treq.CodecCookie }, "POITRANS_RSP");

                    Assert.True(sent.Wait(10000));
                    Assert.Equal("A", sent.Result.Decision);
                    Assert.Equal("111222", sent.Result.ApprovalCode);
                    Assert.True(sent.Result.IsFromSynolix);
                }
            }
            finally { service.Close(); }
        }

        class Approve : IRequestDispatcher
        {
            public MessageBase Dispatch(RequestBase request) { return new TransactionResponse { Decision = "A" }; }
        }

        // The agent logs a request from the server with its card number and card code masked.
        [Fact]
        public void RequestIsLoggedWithTheCardDataMasked()
        {
            string name = Guid.NewGuid().ToString("N");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var server = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                var log = new WelsaLor.Logging.WelsaLorLogger(name, MsrLib.Logging.MsrLogLevel.Information, false);
                new ClientConnection(listener.AcceptSocket(), log, new Approve()).StartReadingNextMessage();
                var pad = new CodexHelper(server.GetStream(), "agent", null, null);
                pad.Send(new TransactionRequest { LaneId = 1, TransactionAmount = 5m, TransactionType = TransactionType.Purchase,
                    CardNumber = "4111111111111111", CvNumber = "123" }, "POITRANS_REQ");
                Assert.IsType<TransactionResponse>(pad.Receive(false));
                log.Dispose();
            }
            listener.Stop();
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "FCC-" + name + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("cardNumber=MaskedForSecurity[x1C]cvNumber=MaskedForSecurity", text);
            Assert.DoesNotContain("4111111111111111", text);
        }

        // A channel whose opened handler throws is disposed and reported failed, so the agent
        // connects again instead of waiting for an event that never comes.
        [Fact]
        public void OpenedHandlerThatThrowsIsReportedAsFailure()
        {
            var factory = new PoiProxyClientFactory(new DataChannelContext(), new StreamChannel(new MemoryStream()), new KeyValuePair<string, string>[0]);
            bool failed = false;
            factory.DataChannelOpened += c => { throw new InvalidOperationException(); };
            factory.DataChannelFailed += (s, e) => failed = true;
            factory.SendPoiProxyInit();
            Assert.True(failed);
        }
    }
}
