using System.Collections;
using System.IO;
using System.Net;
using System.Threading;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// Posts the request bytes to a URL with the given content type; the reply is its body (bytes),
	/// read in the same type (FigaroService labels its XML replies text/html). Cancelling aborts
	/// the request.
	/// </summary>
	public class HttpTestMessageTransport : ITestMessageTransport
	{
		readonly string _url;
		readonly string _contentType;

		public HttpTestMessageTransport(string url, string contentType)
		{
			_url = url;
			_contentType = contentType;
		}

		public TestMessageTransportData SubmitRequest(object requestData, CancellationToken ct)
		{
			var body = (byte[])requestData;
			var request = (HttpWebRequest)WebRequest.Create(_url);
			request.Method = "POST";
			request.ContentType = _contentType;
			request.ContentLength = body.Length;
			using (ct.Register(request.Abort))
			{
				using (var rs = request.GetRequestStream())
					rs.Write(body, 0, body.Length);
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var ms = new MemoryStream())
				{
					response.GetResponseStream().CopyTo(ms);
					return new TestMessageTransportData { Encoding = _contentType, TransportData = new Hashtable(), RawMessage = ms.ToArray() };
				}
			}
		}
	}

	/// <summary>
	/// A POSRequest document to FigaroService's xmlPort.
	/// </summary>
	public class FigaroXmlTransport : HttpTestMessageTransport
	{
		public FigaroXmlTransport(string url) : base(url, "text/xml; charset=utf-8") { }
	}

	/// <summary>
	/// A direct POI command to the agent's web server, in the chosen MIME type.
	/// </summary>
	public class DirectPoiTransport : HttpTestMessageTransport
	{
		public DirectPoiTransport(string url, string mimeType) : base(url, mimeType) { }
	}
}
