using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// A request and its reply as XML documents, through XmlSerializer of the two types.
	/// </summary>
	class XmlTestMessageCodec : ITestRequestCodec, ITestResponseCodec
	{
		readonly Type _requestType;
		readonly Type _responseType;

		public XmlTestMessageCodec(Type requestType, Type responseType)
		{
			_requestType = requestType;
			_responseType = responseType;
		}

		static SerializedTestMessage FromText(string text, object o)
		{
			byte[] raw = Encoding.UTF8.GetBytes(text);
			return new SerializedTestMessage {
				TextMessage = text,
				ObjectMessage = o,
				RawMessageData = raw,
				RawMessageText = TestMessageCodec.HexDump(raw),
			};
		}

		/// <summary>
		/// The typed document goes out as written; its parsed form is the ObjectMessage.
		/// </summary>
		public SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta meta)
		{
			var o = new XmlSerializer(_requestType).Deserialize(new StringReader(s));
			return FromText(s, o);
		}

		/// <summary>
		/// The document is written in UTF-8, as it is sent.
		/// </summary>
		public SerializedTestMessage SerializeMessage(object o, TestMessageCodecMeta meta)
		{
			var ms = new MemoryStream();
			using (var xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
				new XmlSerializer(_requestType).Serialize(xw, o);
			return FromText(Encoding.UTF8.GetString(ms.ToArray()), o);
		}

		/// <summary>
		/// The reply body (bytes) is read as UTF-8.
		/// </summary>
		public SerializedTestMessage DeserializeResponse(object data, TestMessageCodecMeta meta)
		{
			string text = Encoding.UTF8.GetString((byte[])data);
			var stm = FromText(text, new XmlSerializer(_responseType).Deserialize(new StringReader(text)));
			stm.TextMessage = TestMessageCodec.PrettyPrintXml(text);
			return stm;
		}
	}
}
