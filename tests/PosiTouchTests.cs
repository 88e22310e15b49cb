using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OperaServiceLibrary.PosiTouch;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    public class PosiTouchTests
    {
        class Handler : IHttpRequestHandler
        {
            public void RequestStarting(HttpRequestContext ctx) { }
            public object Post(HttpRequestContext ctx, object request) { return new PosiTouchFCCMessage(ctx).DoIt(request); }
            public void RequestEnding(HttpRequestContext ctx) { }
        }

        // PCC lines on one connection, as OperaService joins the listener and the message: a
        // swiped authorization goes to the gateway and comes back approved; a command the service
        // does not handle gets the not-supported reply.
        [Fact]
        public void AuthorizationIsApprovedAndOtherCommandsAreNotSupported()
        {
            int port = ListenerTests.FreePort();
            var handler = new Handler();
            var service = new TCPPositouchListener
            {
                logger = new Logger(null, false, "default", ""), ListenAddress = IPAddress.Loopback, port = port,
                Post = handler.Post, RequestHandler = handler, entryTitle = "PosiTouch", protocol = Protocol.PosiTouch
            };
            service.Start(null);
            try
            {
                using (TcpClient client = Connect(port))
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    string line = "AT &UM4 3 1 * 1 ;4111111111111111=29121010000? * 15.00 * 1234 * 00010005 010524 1015 1 * 555 0\r";
                    client.GetStream().Write(Encoding.ASCII.GetBytes(line), 0, line.Length);
                    string[] reply = reader.ReadLine().Split(' ');
                    Assert.Equal("250", reply[0]);
                    Assert.Equal("A", reply[2]);
                    Assert.Equal("15.00", reply[9]);
                    Assert.Equal("3", reply[15]);

                    line = "AT &UM50 3 1 * 1 * * 5.00 * 1235 * 00010005 010524 1016 1 * 556 0\r";
                    client.GetStream().Write(Encoding.ASCII.GetBytes(line), 0, line.Length);
                    Assert.Equal("206 NOT_SUPPORTED", reader.ReadLine());

                    // two lines in one read are both answered, in order
                    line = "AT &UM4 3 1 * 1 ;4111111111111111=29121010000? * 15.00 * 2234 * 00010005 010524 1015 1 * 655 0\r"
                        + "AT &UM50 3 1 * 1 * * 5.00 * 2235 * 00010005 010524 1016 1 * 656 0\r";
                    client.GetStream().Write(Encoding.ASCII.GetBytes(line), 0, line.Length);
                    Assert.Equal("250", reader.ReadLine().Split(' ')[0]);
                    Assert.Equal("206 NOT_SUPPORTED", reader.ReadLine());
                }
            }
            finally { service.Close(); }
        }

        static TcpClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 }; }
                catch (SocketException) when (i < 50) { System.Threading.Thread.Sleep(100); }
            }
        }
    }
}
