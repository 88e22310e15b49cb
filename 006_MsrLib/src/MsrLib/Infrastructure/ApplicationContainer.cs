using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text;
using Atlas.Http;
using MsrLib.Logging;
using OperaServiceLibrary;
using OperaServiceLibrary.OpiAdapter;
using WelsaLor.Utilities;

namespace MsrLib.Infrastructure
{
    /// <summary>
    /// The JSON server's applications by path. Each request runs as an OPI transaction with its
    /// own context (and log entry) on the server's logger.
    /// </summary>
    class ApplicationContainer
    {
        private readonly IMsrLogger _logger;
        private readonly HttpRequestContext _context;
        private readonly Dictionary<string, IJsonApplication> _applications = new Dictionary<string, IJsonApplication>(StringComparer.OrdinalIgnoreCase)
        {
            { "/opi", new OpiApplication() }
        };

        public ApplicationContainer(IMsrLogger logger, HttpRequestContext context)
        {
            _logger = logger;
            _context = context;
            foreach (IJsonApplication app in _applications.Values)
                app.Initalize();
        }

        public void FillResponse(SimpleHttpRequest req, SimpleHttpResponse rsp, IMsrLogger logger)
        {
            IJsonApplication app;
            if (!_applications.TryGetValue(req.Url.AbsolutePath, out app))
            {
                rsp.WriteHeaders("404", "Not Found", null);
                rsp.End();
                return;
            }
            HttpRequestContext context = new HttpRequestContext("OPITransaction", "OPITransaction") { Logger = _context.Logger };
            app.ExecuteApplication(req, rsp, logger, new OpiMessage(context));
            context.Emit(false);
        }
    }

    /// <summary>
    /// OPI over HTTPS: the POST body is the OPI XML request, the reply its XML response.
    /// </summary>
    class OpiApplication : IJsonApplication
    {
        public void Initalize()
        {
        }

        public void ExecuteApplication(SimpleHttpRequest request, SimpleHttpResponse response, IMsrLogger logger, InputBase ib)
        {
            if (request.HttpMethod != "POST")
            {
                response.WriteHeaders("405", "Method Not Allowed", null);
                response.End();
                return;
            }
            string reply = ((OpiMessage)ib).DoIt(request.GetEncodingForRequestBody().GetString(request.Body ?? new byte[0]));
            response.ContentType = new ContentType("text/xml; charset=utf-8");
            response.ResponseBody = Encoding.UTF8.GetBytes(reply);
            response.WriteHeaders("200", "OK", null);
            response.End();
        }
    }
}
