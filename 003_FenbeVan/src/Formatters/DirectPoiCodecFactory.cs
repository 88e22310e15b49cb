using System;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// Codecs for a direct POI command and its reply (devInfoRequest, lineDisplayRequest, ...):
	/// XML (application/xml, text/xml) of the given types.
	/// </summary>
	public class DirectPoiCodecFactory : ITestMessageCodecFactory
	{
		readonly Type _requestType;
		readonly Type _responseType;

		public DirectPoiCodecFactory(Type requestType, Type responseType)
		{
			_requestType = requestType;
			_responseType = responseType;
		}

		XmlTestMessageCodec GetCodec(TestMessageCodecMeta meta)
		{
			return TestMessageCodec.IsXml(meta) ? new XmlTestMessageCodec(_requestType, _responseType) : null;
		}

		public ITestRequestCodec GetRequestCodec(TestMessageCodecMeta meta)
		{
			return GetCodec(meta);
		}

		public ITestResponseCodec GetResponseCodec(TestMessageCodecMeta meta)
		{
			return GetCodec(meta);
		}
	}
}
