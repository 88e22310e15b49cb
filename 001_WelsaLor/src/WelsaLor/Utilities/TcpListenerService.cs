/*
 * Runs one TCP listening socket on a background thread and hands each accepted connection to a
 * thread-pool task that speaks one of several wire protocols. Start either loads an SSL
 * certificate from the local machine store or stores the connection manager, then launches
 * Listener, which binds, listens and loops on Accept. RequestHandler.RequestStarting runs before a
 * connection's task is queued, and RequestEnding runs when ProcessWorkItem finishes or when
 * queuing fails. ProcessWorkItem builds the context's LogEntry and stream, then dispatches by
 * protocol; the handlers pass requests to Post and, when a step fails, may post a void request
 * built from the reply and request. Close sets isClose and disposes the socket, so the blocked
 * Accept fails and Listener exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using WelsaLor.SynolixConn;

namespace WelsaLor.Utilities
{
    public class TcpListenerService
    {
        /// <summary>
        /// Computed once per instance and written as the Host header value in responses.
        /// </summary>
        private readonly string hostIpAddress = UtilityFuncs.GetHostIpAddress();
        /// <summary>
        /// IPv4 stream socket shared by Listener and Close; Close disposes it to stop accepting.
        /// </summary>
        private readonly Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

        public Logger logger { get; set; }
        public IPAddress ListenAddress { get; set; }
        public int port { get; set; }
        public HttpPost Post { get; set; }
        /// <summary>
        /// Header names that MakePostHeader writes, in the dictionary's order. Only Connection,
        /// Server, Content-Type, Content-Length, Date and Host are accepted; any other key makes
        /// building a reply throw.
        /// </summary>
        public Dictionary<string, string> headerFields { get; set; }
        public string entryTitle { get; set; }
        public string sslCertificateThumbprint { get; set; }
        public Protocol protocol { get; set; }
        private X509Certificate2 cert { get; set; }
        public IHttpRequestHandler RequestHandler { get; set; }
        Thread listenerThread;
        SynolixConnectionManager synolixConn;

        public void Start(SynolixConnectionManager synolixConn)
        {
            // A port of zero or less leaves the service off, and no thread is started.
            if (port <= 0) return;
            if (protocol == Protocol.SslHttp)
            {
                X509Store my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                my.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so certificates that fail validation still match the
                // thumbprint.
                X509Certificate2Collection col = my.Certificates.Find(X509FindType.FindByThumbprint, sslCertificateThumbprint, false);
                if (col.Count == 0)
                {
                    logger.LogMessage(null, "Info", "Failed to find SSL certificate; not starting SSL services");
                    return;
                }
                // The first matching certificate is used.
                cert = col[0];
            }
            else if(protocol == Protocol.SynolixConn)
            {
                // Stored only for SynolixConn; DoSynolix passes sockets to it.
                this.synolixConn = synolixConn;
            }
            listenerThread = new Thread(new ParameterizedThreadStart(Listener));
            // A background thread does not keep the process alive on its own.
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        protected virtual void ProcessWorkItem(HttpRequestContext context)
        {
            try
            {
                try
                {
                    Thread.CurrentThread.Name = context.socket.Handle.ToString();
                }
                catch (InvalidOperationException)
                {
                    // A name is set once; a pool thread that runs a second request keeps the name it has.
                }
                context.Title = entryTitle;
                context.Logger = logger;
                context.entry = new LogEntry(entryTitle, "LogEntry");
                // Throwing here sends control to the catch below, which logs the failure and
                // closes the raw socket.
                if (protocol == Protocol.SslHttp && cert == null) throw new Exception("No SSL Certificate available");
                context.Stream = new NetworkStreamEx(context.socket, cert);
                switch (protocol)
                {
                    case Protocol.Http:
                    case Protocol.SslHttp:
                        DoHttp(context);
                        break;
                    case Protocol.NvPairs:
                        DoNvPairs(context);
                        break;
                    case Protocol.Simphony:
                        DoSimphony(context);
                        break;
                    case Protocol.SynolixConn:
                        DoSynolix(context);
                        break;
                }
            }
            catch (Exception ex)
            {
                context.entry.LogMessage(ex);
                context.Emit(false);
                // If the failure happened before the stream was built, the raw socket is closed
                // here.
                if (context.Stream == null) context.socket.Close();
            }
            // SynolixConn sockets were passed to ProcessNewConnection, so they are left open here.
            if (protocol != Protocol.SynolixConn) context.Close();
            // This balances the RequestStarting call Listener made before queuing this work item.
            RequestHandler.RequestEnding(context);
        }

        private void DoSynolix(HttpRequestContext context)
        {
            synolixConn.ProcessNewConnection(context.socket);
        }

        private void DoNvPairs(HttpRequestContext context)
        {
            // Handles one request per connection, unlike DoSimphony.
            CodexHelper helper = new CodexHelper(context.socket, logger, null);
            object request = null, reply = null;
            try
            {
                request = helper.Receive(true);
                // A null request returns before Emit, so nothing is emitted for that connection.
                if (request == null) return;
                reply = Post.Invoke(context, request);
                helper.Send((MessageBase)reply, "POS_RSP");
            }
            catch (Exception ex)
            {
                context.entry.LogMessage(ex);
                context.OnWriteError(request, reply);
                // A void is posted only when the converter returns a request.
                VoidTransactionFromReplyAndRequest(context, reply, request);
            }
            
            context.Emit(false);
        }

        private void DoHttp(HttpRequestContext context)
        {
            Dictionary<string, string> headerDict;
            object request = null;
            object reply = null;
            try
            {
                request = ReadMessage(context.Stream, out headerDict);
                reply = Post.Invoke(context, request);
                // Post must return a string for HTTP. An empty string is treated as an unparseable
                // request and answered with a 400 that has no body.
                string replyMessage = (string)reply;
                // A reply "abc" with Content-Length configured gets the header "Content-Length: 3"
                // ahead of the body.
                if (replyMessage != "")
                    reply = MakePostHeader(replyMessage) + reply;
                else
                    reply = MakeErrorHeader((string)request, "400 Bad Request");
                context.Stream.Write((string)reply);
            }
            catch (Exception ex)
            {
                context.entry.LogMessage(ex);
                context.OnWriteError(request, reply);
                VoidTransactionFromHttpReplyAndRequest(context, reply, request);
            }
            context.Emit(false);
        }

        private void DoSimphony(HttpRequestContext context)
        {
            SimphonyHelper helper = new SimphonyHelper(context.socket, context.entry);
            object request = null, reply = null;
            try
            {
                // The connection stays open across requests until Receive returns null, and each
                // reply is emitted as its own log with Emit(true).
                while (true)
                {
                    // These are reset on every pass, so a failure in Receive cannot void the
                    // previous transaction.
                    request = null; reply = null;
                    request = helper.Receive();
                    if (request == null) return;
                    reply = (string)Post.Invoke(context, request);
                    helper.Send((string)reply);
                    context.Emit(true);
                }
            }
            catch (Exception ex)
            {
                // A void is attempted only when both exist, that is, when the failure came after
                // Post produced a reply.
                if (reply != null && request != null)
                {
                    string voidReq = ConvertEx.ConvertMicrosMessageToVoid(reply, request);
                    if (voidReq != null) Post.Invoke(context, voidReq);
                }
                context.entry.LogMessage(ex);
                context.Emit(true);
            }
        }

        internal void Listener(object data)
        {
            while (true)
            {
                try
                {
                    IPEndPoint localEndPoint = new IPEndPoint(ListenAddress, port);
                    listener.Bind(localEndPoint);
                    // Up to 5 pending connections can wait in the queue.
                    listener.Listen(5);
                    logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, this.entryTitle + " service listening on " + listener.LocalEndPoint.ToString());
                }
                catch (Exception ex)
                {
                    // If another process holds the port, its name is logged and the thread ends
                    // for good. Other bind errors fall through to the accept loop.
                    if ((ex as SocketException)?.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        NetstatPorts netstat = new NetstatPorts();
                        NetstatPort np = netstat.FindPort(port);
                        logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warn, "Port {0} is already in use by {1}; cannot start service", (object)port, (object)np.ProcessName);
                        return;
                    }
                }

                try
                {
                    while (true)
                    {
                        Socket remote = listener.Accept();
                        HttpRequestContext ctx = new HttpRequestContext() { socket = remote };

                        // This flag ensures RequestEnding is called only for requests whose
                        // RequestStarting succeeded.
                        bool requestStarted = false;
                        try
                        {
                            this.RequestHandler.RequestStarting(ctx);
                            requestStarted = true;
                            // The task is not awaited; ProcessWorkItem calls RequestEnding itself.
                            Task.Factory.StartNew(() => this.ProcessWorkItem(ctx));
                        }
                        catch (Exception ex)
                        {
                            logger.LogMessage(null, ex);
                            remote.Dispose();
                            if (requestStarted)
                                RequestHandler.RequestEnding(ctx);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After Close, the failing Accept ends the thread; otherwise the error is
                    // logged and the outer loop tries to bind again.
                    if (isClose)
                    {
                        break;
                    }
                    logger.LogMessage(null, ex);
                }
            }
        }

        private string ReadMessage(NetworkStreamEx ns, out Dictionary<string, string> headerDict)
        {
            // Reads until the blank line after the headers, then parses every header line after
            // the request line into lowercased, trimmed names and values. It strips the headers
            // and keeps reading until the body reaches Content-Length characters. For example,
            // "POST / HTTP/1.1\r\nContent-Length: 5\r\n\r\nhel" followed by "lo" returns "hello".
            // Without a content-length header, the dictionary lookup throws KeyNotFoundException.
            string msg = "";
            bool sawContentLen = false;
            int msgLen = 0;
            headerDict = new Dictionary<string, string>();
            string stagingHeaders = "";
            while (true)
            {
                string s = ns.Read();
                // An empty read means the remote end closed the connection. The error includes the
                // partial contents, with the headers restored if they were already split off.
                if (s == "")
                {
                    if (sawContentLen)
                        msg = stagingHeaders + "\r\n\r\n" + msg;
                    string err = string.Format("3200 Socket closed at remote end {0} before message received; partial contents: '{1}'", ns.RemoteEndPoint.ToString(), msg);
                    throw new Exception(err);
                }

                msg += s;
                if (!sawContentLen)
                {
                    int i = msg.IndexOf("\r\n\r\n");
                    if (i >= 0)
                    {
                        sawContentLen = true;
                        stagingHeaders = msg.Substring(0, i);
                        string[] headerFields = StringEx.Split(stagingHeaders, "\r\n");
                        // k starts at 1 to skip the request line.
                        for (int k = 1; k < headerFields.Length; k++)
                        {
                            string[] headerKv = StringEx.Split(headerFields[k], ":", 1);
                            headerDict[headerKv[0].ToLower().Trim()] = headerKv[1].ToLower().Trim();
                        }
                        msg = msg.Substring(i + 4);
                        msgLen = Convert.ToInt32(headerDict["content-length"]);
                    }
                }
                // Any characters beyond Content-Length stay in the returned message.
                if (sawContentLen && msg.Length >= msgLen) break;
            }
            return msg;
        }

        protected void VoidTransactionFromReplyAndRequest(HttpRequestContext context, object reply, object request)
        {
            object voidReq = ConvertEx.ConvertPosResponceToVoidPostRequest(reply, request);
            object postResponse = null;
            if (voidReq != null)
            {
                postResponse = Post.Invoke(context,voidReq);
                // The void request and its response are also passed to OnWriteError.
                context.OnWriteError(voidReq,postResponse);
            }
        }

        private void VoidTransactionFromHttpReplyAndRequest(HttpRequestContext context, object reply, object request)
        {
            object voidReq = ConvertEx.ConvertHttpPosResponceToVoidPostRequest(reply, request);
            object postResponse = null;
            if (voidReq != null)
            {
                postResponse = Post.Invoke(context, voidReq);
                context.OnWriteError(voidReq, postResponse);
            }
        }

        private string MakeErrorHeader(string request, string error)
        {
            // Card numbers in the request are masked before it is logged.
            logger.LogMessage(null, "Error", "Unable to parse request:'" + StringEx.MaskCardNumbers(request) + "'");
            // Error responses have an empty body, so a configured Content-Length header becomes 0.
            return MakePostHeader(error, "");

        }

        private string MakePostHeader(string message)
        {
            return MakePostHeader("200 OK", message);
        }


        private string MakePostHeader(string responseCode, string message)
        {
            string postResponse = "HTTP/1.1 " + responseCode + "\r\n";
            foreach (KeyValuePair<string, string> pair in headerFields)
            {
                postResponse += pair.Key + ": ";
                switch (pair.Key)
                {
                    case "Connection":
                    case "Server":
                    case "Content-Type":
                        postResponse += pair.Value + "\r\n";
                        break;
                    case "Content-Length":
                        postResponse += message.Length.ToString() + "\r\n";
                        break;
                    case "Date":
                        // The date is formatted from UTC, with the literal " GMT" appended.
                        postResponse += DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss") + " GMT\r\n";
                        break;
                    case "Host":
                        postResponse += hostIpAddress + "\r\n";
                        break;
                    default:
                        // In DoHttp this exception lands in the catch block, which logs it and
                        // tries a void.
                        throw new Exception("unknown key type " + pair.Key + " supplied to HttpService");
                }
            }
            return postResponse + "\r\n";
        }

        bool isClose = false;
        public void Close()
        {
            // Acts only when a port is configured.
            if (this.listener != null && port != 0)
            {
                lock (listener)
                {
                    // The flag is set before Dispose, so when Accept fails in Listener, Listener
                    // sees isClose and exits instead of rebinding.
                    this.isClose = true;
                    this.listener.Dispose();
                }
            }
        }

    }
}
