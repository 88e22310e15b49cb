/*
 * Runs the JSON HTTP endpoint. Start builds a server through the overridable CreateHttpServer.
 * Each request then goes through httpServer_Request, which attaches a per-request logger, and on
 * to HandlePrimaryEndpoint, which checks the Origin header and hands the request to the shared
 * ApplicationContainer to write the response. An Origin that is not on the allowed list does not
 * stop processing; it only clears IsOriginValid on the context, and that flag later decides
 * whether the response is logged. An exception becomes a 500 while headers are still unsent. Start
 * must run before Stop, because Stop uses the server Start created.
 */
using System;
using System.Net;
using MsrLib.Logging;
using MsrLib.Infrastructure;

namespace Atlas.Http
{
    partial class FCCServer
    {
        protected readonly IPAddress _listenAddress;
        protected readonly int _listenPort;
        protected readonly IMsrLogger _logger;
        /// <summary>
        /// Must be non-null whenever a request carries an Origin header, since IsOriginAllowed
        /// reads its Length; an empty array rejects every origin.
        /// </summary>
        protected string[]      _allowOrigin;
        protected string        _allowUri;
        protected bool          _logAllRequests;
       

        /// <summary>
        /// Null until Start runs; Dispose checks for null but Stop does not.
        /// </summary>
        private HttpServer httpServer = null;
        private ApplicationContainer applications = null;

        public FCCServer(HostConfig config, IMsrLogger logger, WelsaLor.Utilities.HttpRequestContext context)
        {
            this._listenAddress    = config.JsonListenAddress;
            this._listenPort       = config.FCCListenPort;
            this._logger           = logger;
            this._allowOrigin      = config.AllowedOrigins;

            _allowUri = "/opi";
            _logAllRequests = config.LogAllRequests;
            // One container serves every request, and requests may be handled on several threads
            // at once.
            this.applications = new ApplicationContainer(logger, context);
        }

        /// <summary>
        /// Compares ordinally and ignores case against each allowed entry, so "Foo" matches "foo";
        /// a null origin is never allowed.
        /// </summary>
        private bool IsOriginAllowed(string origin)
        {
            if (origin == null)
                return false;

            for (int i = 0; i < _allowOrigin.Length; i++)
            {
                if (origin.Equals( _allowOrigin[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // NOTE: may be called on multiple threads
        private void HandlePrimaryEndpoint(SimpleHttpContext ctx)
        {
            SimpleHttpRequest req = ctx.Request;
            SimpleHttpResponse rsp = ctx.Response;

            string origin = req.Headers["Origin"];
            var allow = IsOriginAllowed(origin);
            ctx.IsOriginValid = allow;
            rsp.Headers["Connection"] = "Keep-Alive";
            
            HostInstance hinst = default(HostInstance);
            ExecuteJsonRequest(hinst, req, rsp);
        }

        protected virtual string ServiceDescription
        {
            get { return "JSON service"; }
        }

        public virtual void Start()
        {
            httpServer = CreateHttpServer(_listenAddress, _listenPort);
            // The handler is attached before Start so the very first request already has it.
            httpServer.Request += httpServer_Request;
            httpServer.Start();
            _logger.LogMessage(MsrLogLevel.Verbose, ServiceDescription + " listening on {0}:{1}", httpServer.LocalAddress, httpServer.LocalPort);
        }

        public virtual void Stop()
        {
            // Runs in the order detach, stop, dispose, and throws if Start never ran.
            httpServer.Request -= httpServer_Request;
            httpServer.Stop();
            httpServer.Dispose();
        }


        /// <summary>
        /// FCCSslServer overrides this to return an HTTPS server; the base version builds from the
        /// configured address and port fields.
        /// </summary>
        protected virtual HttpServer CreateHttpServer(IPAddress address, int port)
        {
            return new HttpServer(_listenAddress, _listenPort);
        }

        // NOTE: may be called on multiple threads
        private void httpServer_Request(SimpleHttpContext ctx)
        {
            SimpleHttpRequest req = ctx.Request;
            SimpleHttpResponse rsp = ctx.Response;
            HttpRequestLogger logger = new HttpRequestLogger(_logger, ctx);
            // Stored on the context so later handling can reach the same per-request logger.
            ctx.RequestLogger = logger;

            try
            {
                if (_logAllRequests)
                    logger.LogRequest();

                HandlePrimaryEndpoint(ctx);
            }
            catch (Exception e)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Unhandled exception servicing HTTP request: {0}", e);
                try
                {
                    // A status line can only be written before headers go out; once they are sent,
                    // the partial response is left as it is, and any error raised here is
                    // swallowed so the original exception stays the one logged.
                    if (!rsp.HeadersSent)
                    {
                        rsp.WriteHeaders("500", "Internal Server Error", null);
                        rsp.End();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Runs on both success and failure; with request logging off, only requests whose
                // origin passed the check get their response logged.
                if (_logAllRequests || ctx.IsOriginValid)
                    logger.LogResponse();
            }
        }

        public void Dispose()
        {
            // Only stops the server, and swallows any error so disposal never throws.
            try
            {
                if (httpServer != null)
                {
                    _logger.LogMessage(MsrLogLevel.Verbose, "JSON service shutting down");
                    httpServer.Stop();
                }
            }
            catch
            {
            }
        }

        private void ExecuteJsonRequest(HostInstance hinst, SimpleHttpRequest req, SimpleHttpResponse rsp)
        {
            this.applications.FillResponse(req, rsp, _logger);
        }
    }
}
