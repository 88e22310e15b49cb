using WelsaLor;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// Codecs for POSRequest/POSResponse: name-value pairs (application/vnd.nvp) through
	/// PosRequestBareNvpCodec, XML (application/xml, text/xml) through XmlSerializer.
	/// </summary>
	public class PosRequestCodecFactory : ITestMessageCodecFactory
	{
		object GetCodec(TestMessageCodecMeta meta)
		{
			if (TestMessageCodec.MediaType(meta) == "application/vnd.nvp")
				return new PosRequestBareNvpCodec();
			if (TestMessageCodec.IsXml(meta))
				return new XmlTestMessageCodec(typeof(POSRequest), typeof(POSResponse));
			return null;
		}

		public ITestRequestCodec GetRequestCodec(TestMessageCodecMeta meta)
		{
			return (ITestRequestCodec)GetCodec(meta);
		}

		public ITestResponseCodec GetResponseCodec(TestMessageCodecMeta meta)
		{
			return (ITestResponseCodec)GetCodec(meta);
		}
	}
}
