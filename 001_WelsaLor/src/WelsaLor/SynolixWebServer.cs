using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Xml.Serialization;
using Atlas.Http;
using MsrLib.Logging;
using WelsaLor.Logging;

namespace WelsaLor
{
    /// <summary>
    /// The direct-to-POI commands over HTTP: POST /poi/&lt;verb&gt; with the verb's request as XML,
    /// answered with the device's response in the same format.
    /// </summary>
    internal class SynolixWebServer
    {
        private static readonly Dictionary<string, Type> RequestTypes = new Dictionary<string, Type>
        {
            { "/poi/formEntry", typeof(FormEntryRequest) },
            { "/poi/devInfo", typeof(DevInfoRequest) },
            { "/poi/lineDisplay", typeof(LineDisplayRequest) },
            { "/poi/sigCap", typeof(SigCapRequest) },
        };

        private readonly SynolixDispatcher _dispatcher;
        private readonly WelsaLorLogger _logger;

        public SynolixWebServer(SynolixDispatcher dispatcher, WelsaLorLogger logger)
        {
            _dispatcher = dispatcher;
            _logger = logger;
        }

        public void HandleHttpRequest(SimpleHttpContext ctx)
        {
            SimpleHttpRequest req = ctx.Request;
            SimpleHttpResponse rsp = ctx.Response;
            Type requestType;
            if (!RequestTypes.TryGetValue(req.Url.AbsolutePath, out requestType))
            {
                WriteError(rsp, "404", "Not Found");
                return;
            }
            if (req.HttpMethod != "POST")
            {
                WriteError(rsp, "405", "Method Not Allowed");
                return;
            }

            RequestBase request;
            try
            {
                using (var reader = new StreamReader(req.GetBodyStream(), req.GetEncodingForRequestBody()))
                    request = (RequestBase)new XmlSerializer(requestType).Deserialize(reader);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Undecodable {0} request: {1}", req.Url.AbsolutePath, ex.Message);
                WriteError(rsp, "400", "Bad Request");
                return;
            }
            request.CancellationToken = ctx.ConnectionClosed;

            MessageBase reply = _dispatcher.Dispatch(request);

            var body = new MemoryStream();
            using (var writer = new StreamWriter(body, new UTF8Encoding(false)))
                new XmlSerializer(reply.GetType()).Serialize(writer, reply);
            rsp.ContentType = new ContentType((req.ContentType ?? "application/xml") + "; charset=utf-8");
            rsp.ResponseBody = body.ToArray();
            rsp.WriteHeaders("200", "OK", null);
            rsp.End();
        }

        private static void WriteError(SimpleHttpResponse rsp, string statusCode, string statusMessage)
        {
            rsp.ContentLength = 0;
            rsp.WriteHeaders(statusCode, statusMessage, null);
            rsp.End();
        }
    }
}
