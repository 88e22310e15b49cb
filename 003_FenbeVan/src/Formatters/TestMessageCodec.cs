using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using MiscUtil;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// Turns a request (an object, or text as typed) into the bytes a transport sends.
	/// </summary>
	public interface ITestRequestCodec
	{
		SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta meta);
		SerializedTestMessage SerializeMessage(object o, TestMessageCodecMeta meta);
	}

	/// <summary>
	/// Turns what a transport received back into a response object and its text.
	/// </summary>
	public interface ITestResponseCodec
	{
		SerializedTestMessage DeserializeResponse(object data, TestMessageCodecMeta meta);
	}

	/// <summary>
	/// Picks a codec by the MIME type in the meta; null when none fits.
	/// </summary>
	public interface ITestMessageCodecFactory
	{
		ITestRequestCodec GetRequestCodec(TestMessageCodecMeta meta);
		ITestResponseCodec GetResponseCodec(TestMessageCodecMeta meta);
	}

	/// <summary>
	/// Sends one request and waits for its reply; called off the UI thread.
	/// </summary>
	public interface ITestMessageTransport
	{
		TestMessageTransportData SubmitRequest(object requestData, CancellationToken ct);
	}

	public class TestMessageCodecMeta
	{
		/// <summary>The MIME type of the message.</summary>
		public string Encoding;
		public Hashtable TransportData;
	}

	public class TestMessageTransportData
	{
		/// <summary>The MIME type of the reply.</summary>
		public string Encoding;
		public Hashtable TransportData;
		public object RawMessage;
	}

	public class SerializedTestMessage
	{
		public string TextMessage;
		public object ObjectMessage;
		/// <summary>What the transport sends or received (bytes or a stream).</summary>
		public object RawMessageData;
		/// <summary>A hex dump of the raw data.</summary>
		public string RawMessageText;
	}

	public static class TestMessageCodec
	{
		public static string HexDump(byte[] buffer)
		{
			var hd = new HexDumper(buffer);
			hd.Charset = Encoding.ASCII;
			var sw = new StringWriter();
			hd.Dump(sw);
			return sw.ToString();
		}

		/// <summary>
		/// The document indented, one element a line.
		/// </summary>
		public static string PrettyPrintXml(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			var sw = new StringWriter();
			using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
				doc.Save(xw);
			return sw.ToString();
		}

		/// <summary>
		/// The MIME type without its parameters, in lower case ("text/xml; charset=utf-8" gives
		/// "text/xml").
		/// </summary>
		internal static string MediaType(TestMessageCodecMeta meta)
		{
			var enc = meta.Encoding ?? "";
			int semi = enc.IndexOf(';');
			return (semi < 0 ? enc : enc.Substring(0, semi)).Trim().ToLowerInvariant();
		}

		internal static bool IsXml(TestMessageCodecMeta meta)
		{
			var mt = MediaType(meta);
			return mt == "application/xml" || mt == "text/xml";
		}
	}
}
