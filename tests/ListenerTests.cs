using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WelsaLor;
using WelsaLor.SynolixConn;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    public class ListenerTests
    {
        // The handler as 002 OperaService is one: Post answers, Starting/Ending bracket each request.
        class Handler : IHttpRequestHandler
        {
            public object Request;
            public Func<object, object> Answer;
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
            public void RequestStarting(HttpRequestContext ctx) { }
            public object Post(HttpRequestContext ctx, object request) { Request = request; return Answer(request); }
            public void RequestEnding(HttpRequestContext ctx) { Ended.Set(); }
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs each request as a pool thread that ran one before does: on a thread that already has a name.
        class NamedThreadListener : TcpListenerService
        {
            protected override void ProcessWorkItem(HttpRequestContext context)
            {
                var worker = new Thread(() => base.ProcessWorkItem(context)) { Name = "earlier request" };
                worker.Start();
                worker.Join();
            }
        }

        static TcpListenerService Start(Protocol protocol, Handler handler, out int port)
        {
            port = FreePort();
            var service = new NamedThreadListener
            {
                logger = new Logger(null, false, "default", ""), ListenAddress = IPAddress.Loopback, port = port,
                Post = handler.Post, RequestHandler = handler, entryTitle = "Test", protocol = protocol,
                headerFields = new System.Collections.Generic.Dictionary<string, string> { { "Content-Type", "text/xml" }, { "Content-Length", "" } }
            };
            service.Start(null);
            return service;
        }

        internal static TcpClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 }; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        [Fact]
        public void NameValueRequestReachesHandlerAndResponseComesBack()
        {
            var handler = new Handler { Answer = r => new POSResponse { Decision = "A", ApprovalCode = "654321", CodecCookie = ((POSRequest)r).CodecCookie } };
            int port;
            TcpListenerService service = Start(Protocol.NvPairs, handler, out port);
            try
            {
                using (TcpClient client = Connect(port))
                {
                    var pos = new CodexHelper(client.GetStream(), "server", null, null);
                    pos.Send(new POSRequest { RequestType = POSRequestType.Sale, ChargeAmount = 9.99m }, "POS_REQ");
                    var rsp = Assert.IsType<POSResponse>(pos.Receive(false));
                    Assert.Equal("A", rsp.Decision);
                    Assert.Equal("654321", rsp.ApprovalCode);
                }
                var req = Assert.IsType<POSRequest>(handler.Request);
                Assert.Equal(POSRequestType.Sale, req.RequestType);
                Assert.Equal(9.99m, req.ChargeAmount);
            }
            finally { service.Close(); }
        }

        // An XML POST: the body by Content-Length, the reply with the configured headers; the
        // handler hears the request end (002's perf counters count requests in flight by it).
        [Fact]
        public void HttpPostIsAnsweredAndRequestEnds()
        {
            var handler = new Handler { Answer = r => "<POSResponse/>" };
            int port;
            TcpListenerService service = Start(Protocol.Http, handler, out port);
            try
            {
                using (TcpClient client = Connect(port))
                {
                    string body = "<POSRequest/>";
                    byte[] req = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                    client.GetStream().Write(req, 0, req.Length);
                    byte[] buf = new byte[4096];
                    string reply = "";
                    int n;
                    while ((n = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                        reply += Encoding.ASCII.GetString(buf, 0, n);
                    Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: 14\r\n\r\n<POSResponse/>", reply);
                }
                Assert.Equal("<POSRequest/>", handler.Request);
                Assert.True(handler.Ended.Wait(5000));
            }
            finally { service.Close(); }
        }
    }
}
