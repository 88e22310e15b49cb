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
    }
}
