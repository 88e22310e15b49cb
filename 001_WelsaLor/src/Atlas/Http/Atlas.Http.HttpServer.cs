/*
 * Serves HTTP over TCP. HttpServer accepts each client on a listener and hands it to an
 * HttpConnectionHandler on the thread pool. The handler feeds received bytes to an HttpMachine
 * parser, whose callbacks build a SimpleHttpRequest. Each finished request is posted through
 * HttpPipelineHelper, which calls back into HttpServer.OnRequest. OnRequest raises the Request
 * event with a context whose response writes to the connection's stream, and answers 404 when no
 * subscriber responds. HttpRequestLogger formats a request and response pair for protocol debug
 * logs.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Authentication.ExtendedProtection;
using System.Text;
using System.Threading;
using Atlas.Utilities;
using MsrLib.Logging;

using HttpMachine;
using System.Net.NetworkInformation;

namespace Atlas.Http
{
   /// <summary>
   /// Logs one context's request and response at most once each; the request line is formatted once
   /// and reused for the response entry.
   /// </summary>
   public class HttpRequestLogger
   {
      readonly IMsrLogger _logger;
      readonly SimpleHttpContext _ctx;
      public bool IsRequestLogged;
      public bool IsResponseLogged;
      string _requestLogLine;

      public HttpRequestLogger(IMsrLogger logger, SimpleHttpContext ctx)
      {
         this._logger = logger;
         this._ctx = ctx;
      }

      /// <summary>
      /// Produces "Q: METHOD URL name="value" ... body". The body is decoded with the Content-Type
      /// charset, or UTF-8 when none is given; an unknown charset yields a null encoding, and then
      /// the body is written as base64. Requires Headers and Body to be set.
      /// </summary>
      private string GetRequestLogLine()
      {
         // if constructing the request log line is expensive, modify this method.
         if (this._requestLogLine != null)
            return this._requestLogLine;

         SimpleHttpRequest r = this._ctx.Request;
         StringBuilder sb = new StringBuilder("Q: ");
         sb.Append(r.HttpMethod).Append(' ').Append(r.RawUrl).Append(' ');
         foreach (string h in r.Headers)
         {
            sb.Append(h).Append("=\"").Append(r.Headers[h]).Append("\" ");
         }

         Encoding bodyEncoding = r.GetEncodingForRequestBody();
         if (bodyEncoding == null)
         {
            sb.Append("base64:").Append(Convert.ToBase64String(r.Body));
         }
         else
         {
            sb.Append(bodyEncoding.GetString(r.Body));
         }

         return this._requestLogLine = sb.ToString();
      }

      public void LogRequest()
      {
         if (this.IsRequestLogged)
            return;

         // if writing this out is expensive, modify this method.
         this._logger.LogMessage(MsrLogLevel.DebugProtocol, this.GetRequestLogLine());

         this.IsRequestLogged = true;
      }

      public void LogResponse()
      {
         if (this.IsResponseLogged)
            return;

         // if constructing the response log line is expensive, modify this method.
         SimpleHttpResponse r = this._ctx.Response;
         // Copies the request line and overwrites its leading 'Q' with 'A', so the answer entry
         // repeats the request and then adds status and body; the response body is decoded as
         // UTF-8 whatever its type.
         StringBuilder sb = new StringBuilder(this.GetRequestLogLine());
         sb[0] = 'A';
         sb.Append(' ').Append(r.StatusCode).Append(' ').Append(Encoding.UTF8.GetString(r.ResponseBody));
         this._logger.LogMessage(MsrLogLevel.DebugProtocol, sb.ToString());

         this.IsResponseLogged = true;
      }
   }

   /// <summary>
   /// Class for managing an HTTP server.
   /// </summary>
   public class HttpServer
   {
      readonly IPAddress _listenAddress;
      TcpListener _listener;
      readonly int _port;
      bool _stopped;

      /// <summary>
      /// Event for HTTP requests.
      /// </summary>
      public event HttpRequestCallback Request;

      /// <summary>
      /// Called once per queued request. The response writes to the handler's stream, which for
      /// HTTPS is the TLS stream. Subscribers run first; if none has sent headers, the 404 fallback
      /// answers. An exception from either disposes the whole connection instead of propagating.
      /// </summary>
      private void OnRequest(HttpConnectionHandler handler, SimpleHttpRequest req)
      {
         try
         {
            SimpleHttpResponse resp = new SimpleHttpResponse(req, handler.GetStream());
            SimpleHttpContext ctx = new SimpleHttpContext(req, resp);
            ctx.ConnectionClosed = handler.ConnectionCloseToken;

            // Copied to a local so the null check and the call use the same delegate even if a
            // subscriber detaches in between.
            HttpRequestCallback conn = this.Request;
            if (null != conn)
               conn(ctx);

            if (!resp.HeadersSent)
            {
               this.DefaultHttpHandler(ctx);
            }
         }
         catch
         {
            handler.Dispose();
         }
      }

      private void DefaultHttpHandler(SimpleHttpContext ctx)
      {
         SimpleHttpResponse resp = ctx.Response;
         resp.ContentLength = 0;
         resp.WriteHeaders("404", "Not found", null);
         resp.End();
      }

      /// <summary>
      /// Port must be in 0..65535; a null address becomes IPAddress.Any. With port 0 the system
      /// chooses a free port, which LocalPort reports after Start.
      /// </summary>
      public HttpServer(IPAddress listenAddress, int listenPort)
      {
         if (listenPort < 0 || listenPort > 65535)
            throw new ArgumentOutOfRangeException("listenPort");

         this._port = listenPort;
         this._listenAddress = listenAddress ?? IPAddress.Any;
      }

      /// <summary>
      /// Start the HTTP server.
      /// </summary>
      public void Start()
      {
         // Does nothing while already running; after Stop a new listener is created, so the server
         // can be restarted. Up to 10 pending connections are queued.
         if (this._listener == null)
         {
            this._stopped = false;
            this._listener = new TcpListener(this._listenAddress, this._port);
            this._listener.Start(10);
            this._listener.BeginAcceptTcpClient(ProcessConnection, null);
         }
      }

      /// <summary>
      /// Stop the HTTP server.
      /// </summary>
      public void Stop()
      {
         if (this._listener != null)
         {
            // Set before the listener stops so the pending accept callback returns instead of
            // arming another accept.
            this._stopped = true;
            this._listener.Stop();
         }

         this._listener = null;
      }

      /// <summary>
      /// Arms the next accept before completing this one, so another client can be accepted while
      /// this one is handed to the thread pool. Exceptions from the accept are swallowed.
      /// </summary>
      private void ProcessConnection(IAsyncResult result)
      {
         TcpClient newClient = null;

         if (this._listener != null)
         {
            try
            {
               if (this._stopped)
                  return;
               this._listener.BeginAcceptTcpClient(ProcessConnection, null);
               newClient = this._listener.EndAcceptTcpClient(result);
               ThreadPool.QueueUserWorkItem(HandleClient, newClient);
            }
            catch (Exception)
            {
               newClient = null;
            }
         }
      }

      protected virtual HttpConnectionHandler CreateConnectionHandler(TcpClient tcpClient)
      {
         return new HttpConnectionHandler(this, tcpClient);
      }

      /// <summary>
      /// Runs on the thread pool; a failure while creating or starting the handler is dropped,
      /// leaving that client unserved.
      /// </summary>
      private void HandleClient(object _client)
      {
         TcpClient client = (TcpClient)_client;
         try
         {
            HttpConnectionHandler c = this.CreateConnectionHandler(client);
            c.Start();
            return;
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Free resources the HTTP server has or is using, and shut it down if it's running.
      /// </summary>
      public virtual void Dispose()
      {
         this.Stop();
      }

      public EndPoint LocalEndpoint
      {
         get
         {
            if (this._listener != null)
               return this._listener.LocalEndpoint;
            return null;
         }
      }

      public IPAddress LocalAddress
      {
         get
         {
            if (this._listener != null)
               return ((IPEndPoint)this._listener.LocalEndpoint).Address;
            return null;
         }
      }

      /// <summary>
      /// -1 when not running; otherwise the bound port, which matters when port 0 was requested.
      /// </summary>
      public int LocalPort
      {
         get
         {
            if (this._listener != null)
               return ((IPEndPoint)this._listener.LocalEndpoint).Port;
            return -1;
         }
      }

      /// <summary>
      /// Holds per-connection dispatch and lifetime. The EventQueue calls DispatchRequest for each
      /// posted request, and a dispatch failure disposes the connection. The cancellation source is
      /// reference-counted so a handler still running can read its token after the connection
      /// closes.
      /// </summary>
      private class HttpPipelineHelper : IDisposable
      {
         readonly HttpConnectionHandler _handler;
         readonly CancellationTokenSource _connectionClosed;
         readonly EventQueue<SimpleHttpRequest> _requestQueue;
         bool _disposed;

         public CancellationTokenSource ConnectionClosed
         {
            get { return this._connectionClosed; }
         }

         /// <summary>
         /// The connection's own reference, dropped by Dispose; each in-flight dispatch adds one
         /// more.
         /// </summary>
         int _disposeLock = 1;

         public HttpPipelineHelper(HttpConnectionHandler handler)
         {
            this._handler = handler;
            this._connectionClosed = new CancellationTokenSource();
            this._requestQueue = new EventQueue<SimpleHttpRequest>(this.DispatchRequest, this.DispatchFailed);
         }

         private void DispatchRequest(SimpleHttpRequest req)
         {
            // Requests dispatched after Dispose are dropped without reaching OnRequest.
            if (!this.AddRef())
               return;

            try
            {
               this._handler.Owner.OnRequest(this._handler, req);
            }
            finally
            {
               this.Release();
            }
         }

         private void DispatchFailed(SimpleHttpRequest req, Exception ex, EventQueue<SimpleHttpRequest> queue)
         {
            this._handler.Dispose();
         }

         private bool AddRef()
         {
            lock (this)
            {
               if (this._disposed)
                  return false;
               ++this._disposeLock;
               return true;
            }
         }

         /// <summary>
         /// Disposes the source when the count hits 0. Example: one request in flight gives 2;
         /// Dispose cancels and drops it to 1; that dispatch's Release reaches 0 and disposes.
         /// </summary>
         private void Release()
         {
            if (0 == Interlocked.Decrement(ref this._disposeLock))
               this._connectionClosed.Dispose();
         }

         public void QueueRequest(SimpleHttpRequest req)
         {
            this._requestQueue.PostEvent(req);
         }

         /// <summary>
         /// Later calls do nothing. Cancels before releasing, so handlers still running see the
         /// close.
         /// </summary>
         public void Dispose()
         {
            if (this._disposed)
               return;

            this._disposed = true;
            this._connectionClosed.Cancel();
            this.Release();
         }
      }

      /// <summary>
      /// Class for managing an HTTP connection.
      /// </summary>
      /// <remarks>
      /// This is a virtual class to enable new capabilities by subclassing, for example,
      /// for adding SSL support, or replacing default blocking I/O with async.
      /// </remarks>
      protected class HttpConnectionHandler : IDisposable, IHttpRequestParserDelegate
      {
         public readonly HttpServer Owner;
         public readonly TcpClient Client;
         readonly HttpPipelineHelper _pipeline;

         // incoming HTTP request processing
         HttpParser _parser;
         /// <summary>
         /// 1500-byte receive buffer reused for every read; Dispose sets it to null, and
         /// DataReceived then stops the loop.
         /// </summary>
         byte[] Buffer;
         /// <summary>
         /// Bytes received since the last completed message; DataReceived limits it to 10000.
         /// </summary>
         int _currentMessageLength;

         // HTTP request information
         SimpleHttpRequest _request; // http request object being parsed
         string _uri_fragment; // fragment (#section-x)
         string _uri_path; // path (relative to host), prior to URL decoding
         string _uri_full; // raw URL
         string _uri_query; // query string, prior to URL decoding

         MemoryStream _body;
         NameValueCollection _headers;
         string _headerName;
         /// <summary>
         /// Host header value, or "unspecified"; becomes the host part of Url.
         /// </summary>
         string _host;

         public CancellationToken ConnectionCloseToken
         {
            get { return this._pipeline.ConnectionClosed.Token; }
         }

         /// <summary>
         /// Client may be null when a subclass does its own I/O; HttpsConnectionHandler passes
         /// null.
         /// </summary>
         public HttpConnectionHandler(HttpServer owner, TcpClient client)
         {
            this.Owner = owner;
            this.Client = client;
            this._pipeline = new HttpPipelineHelper(this);

            this.Buffer = new byte[1500];

            this._parser = new HttpParser(this);
         }

         // for extensibility
         public virtual Stream GetStream()
         {
            return this.Client.GetStream();
         }

         /// <summary>
         /// Disposes the pipeline first so handlers still running see the close token cancelled.
         /// Then clears Buffer to stop the receive loop, then closes the socket.
         /// </summary>
         public virtual void Dispose()
         {
            this._pipeline.Dispose();
            this.Buffer = null;
            if (this.Client != null)
               this.Client.Close();
         }

         public virtual void Start()
         {
            this.DoBeginReceive();
         }

         /// <summary>
         /// Closes the socket without disposing the pipeline, so the close token is not cancelled
         /// here.
         /// </summary>
         public virtual void Stop()
         {
            if (this.Client != null)
            {
               this.Client.Close();
            }
         }

         /// <summary>
         /// Any failure to start a read disposes the connection.
         /// </summary>
         protected void DoBeginReceive()
         {
            try
            {
               this.BeginReceive(this.Buffer, 0, this.Buffer.Length, this.DataReceived, null);
            }
            catch
            {
               this.Dispose();
            }
         }

         public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback cb, object state)
         {
            return this.Client.Client.BeginReceive(buffer, offset, count, SocketFlags.None, cb, state);
         }

         /// <summary>
         /// Returns -1 on a socket error so DataReceived treats errors like an orderly close (0
         /// bytes).
         /// </summary>
         protected virtual int EndReceive(IAsyncResult iar)
         {
            SocketError socketError;
            int dataInBuffer = this.Client.Client.EndReceive(iar, out socketError);

            if (socketError != SocketError.Success)
               return -1;
            return dataInBuffer;
         }

         /// <summary>
         /// One step of the receive loop. A count of 0 or less closes the connection. The
         /// per-message total is capped: with full 1500-byte reads, the seventh brings it to 10500
         /// and the connection is dropped. The parser must consume every byte; any shortfall closes
         /// the connection. If something disposed the handler meanwhile, Buffer is null and no
         /// further read is armed.
         /// </summary>
         private void DataReceived(IAsyncResult iar)
         {
            try
            {
               int dataInBuffer = this.EndReceive(iar);
               if (dataInBuffer <= 0)
               {
                  this.Dispose();
                  return;
               }

               this._currentMessageLength += dataInBuffer;
               if (this._currentMessageLength > 10000)
               {
                  this.Dispose();
                  return;
               }

               byte[] localBuffer = this.Buffer;
               int start = 0;

               int readCount = _parser.Execute(new ArraySegment<byte>(localBuffer, start, dataInBuffer));
               if (readCount != dataInBuffer)
               {
                  this.Dispose();
                  return;
               }

               if (this.Buffer == null)
                  return;

               this.DoBeginReceive();
            }
            catch
            {
               this.Dispose();
            }
         }

         /// <summary>
         /// Drops the handler's references to the finished message; OnMessageBegin allocates fresh
         /// objects for the next one.
         /// </summary>
         private void ClearStateVariables()
         {
            this._request = null;
            this._uri_fragment = null;
            this._uri_path = null;
            this._uri_query = null;
            this._uri_full = null;
            this._body = null;
            this._headers = null;
            this._headerName = null;
            this._host = null;
         }

         /// <summary>
         /// URI parts are kept in fields until OnMessageEnd builds Url and QueryString; only the
         /// method and raw URL go straight onto the request.
         /// </summary>
         public void OnFragment(HttpParser parser, string fragment)
         {
            this._uri_fragment = fragment;
         }

         public void OnMethod(HttpParser parser, string method)
         {
            this._request.HttpMethod = method;
         }

         public void OnPath(HttpParser parser, string path)
         {
            this._uri_path = path;
         }

         public void OnQueryString(HttpParser parser, string queryString)
         {
            this._uri_query = queryString;
         }

         public void OnRequestUri(HttpParser parser, string requestUri)
         {
            this._request.RawUrl = requestUri;
            this._uri_full = requestUri;
         }

         /// <summary>
         /// Body chunks build up here until OnMessageEnd copies them out.
         /// </summary>
         public void OnBody(HttpParser parser, ArraySegment<byte> data)
         {
            this._body.Write(data.Array, data.Offset, data.Count);
         }

         public void OnHeaderName(HttpParser parser, string name)
         {
            this._headerName = name;
         }

         /// <summary>
         /// Indexer assignment replaces an earlier value, so a repeated header keeps only its last
         /// value; Host is matched case-insensitively.
         /// </summary>
         public void OnHeaderValue(HttpMachine.HttpParser parser, string value)
         {
            this._headers[this._headerName] = value;

            if ("host".Equals(this._headerName, StringComparison.OrdinalIgnoreCase))
               this._host = value;
         }

         public void OnHeadersEnd(HttpMachine.HttpParser parser)
         {
            this._request.Headers = this._headers;
         }

         public void OnMessageBegin(HttpMachine.HttpParser parser)
         {
            this._request = new SimpleHttpRequest();
            this._body = new MemoryStream();
            this._headers = new NameValueCollection();
            this._host = "unspecified";
         }

         /// <summary>
         /// The request is queued before ClearStateVariables drops the handler's references to it,
         /// and the length counter resets only once the message is complete.
         /// </summary>
         public void OnMessageEnd(HttpMachine.HttpParser parser)
         {
            this._request.Body = this._body.ToArray();
            this._request.HttpVersionMajor = parser.MajorVersion;
            this._request.HttpVersionMinor = parser.MinorVersion;

            string url = "http://" + this._host + this._uri_full;
            if (String.IsNullOrEmpty(this._uri_query))
            {
               this._request.QueryString = new NameValueCollection();
            }
            else
            {
               // Parsed here: System.Web's parser swaps Mono's configuration system for the web one.
               this._request.QueryString = new NameValueCollection();
               // Keys are the text before the first '='; '+' becomes a space before
               // percent-decoding; a pair without '=' gets a null value. "a=1&b+c=x%20y&flag"
               // gives a="1", "b c"="x y", flag=null.
               foreach (string pair in this._uri_query.Split('&'))
               {
                  int eq = pair.IndexOf('=');
                  this._request.QueryString.Add(Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' ')),
                     eq < 0 ? null : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')));
               }
            }

            // A Host value that does not form a valid URI makes this throw, and the request is not
            // queued.
            this._request.Url = new Uri(url);

            this._pipeline.QueueRequest(this._request);
            ClearStateVariables();
            _currentMessageLength = 0;
         }
      }
   }
}
