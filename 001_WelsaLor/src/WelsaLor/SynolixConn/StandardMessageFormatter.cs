/*
 * Implements the formatter contract for messages whose text is a header, an STX character, then
 * tag-value fields separated by FS characters. The request factory supplies the codec for encoding
 * and the response factory the one for decoding replies. Sequence numbers come from one static
 * counter shared by all instances and are cached per metadata object, so a header is numbered once
 * per metadata.
 */
using System.IO;
using System.Text;
using Synolix.Codec.Standard;
using System.Collections.Generic;

namespace WelsaLor.SynolixConn
{
	internal class StandardMessageFormatter : MessageFormatter
	{
		const char STX_char = '\u0002';
		const char FS_char = '\u001C';
		const string FS_str = "\u001C";

		public StandardMessageFormatter(string description,FactoryFunc<StandardMessageCodecBase> reqFactory, FactoryFunc<StandardMessageCodecBase> rspFactory)
			: base(description)
		{
			ReqFactory = reqFactory;
			RspFactory = rspFactory;
		}
		
		private readonly FactoryFunc<StandardMessageCodecBase> ReqFactory;
		private readonly FactoryFunc<StandardMessageCodecBase> RspFactory;

		public override bool IsCobolFormat { get { return false; } }

		static int __seqNum = 1;

		/// <summary>
		/// Pre-increments and wraps after 99, so the counter first returns 2 and then cycles ...,
		/// 98, 99, 0, 1, 2.
		/// </summary>
		private static int GetNextSeqNum()
		{
			if (++__seqNum > 99)
				__seqNum = 0;
			return __seqNum;
		}

		/// <summary>
		/// The first call for a metadata object stores the number in FormatterData; later calls
		/// reuse it, so re-creating the cookie keeps the same header number.
		/// </summary>
		private int GetSeqNum(MessageMetadata meta)
		{
			int seqNum;
			if (meta.FormatterData == null)
				meta.FormatterData = seqNum = GetNextSeqNum();
			else
				seqNum = (int)meta.FormatterData;
			return seqNum;
		}

		public override object CreateCookieData(MessageMetadata meta)
		{
			int seqNum = GetSeqNum(meta);
			string headerData = StandardCodecUtil.CreateMessageHeader(meta.LaneId, meta.InterfaceName, seqNum);
			StandardCookieData cd = new StandardCookieData();
			cd.HeaderData = headerData;
			return cd;
		}

		/// <summary>
		/// Writes the function code and each argument as name=value lines to textStream before
		/// decoding, so textStream must be non-null; returns null when no response factory was
		/// given.
		/// </summary>
		public override MessageBase DecodeReply(byte[] message, TextWriter textStream)
		{
			var sm = new StandardMessageData();
			StandardCodecUtil.ParseStandardMessage(message, sm);

			textStream.WriteLine(sm.FunctionCode);
			foreach (var kvp in sm.Arguments)
				textStream.WriteLine(kvp.Key + "=" + kvp.Value);

			if (RspFactory == null)
				return null;

			return RspFactory().Decode(sm);
		}

		/// <summary>
		/// Passes TextWriter.Null, which turns off the tag-value text output in the overload below.
		/// </summary>
		public MemoryStream EncodeMessage(MessageBase msg)
		{
			var ms = new MemoryStream();

			TextWriter tw = TextWriter.Null;
			EncodeMessage(ms, msg, tw);
			return ms;
		}

		public override void EncodeMessage(Stream outputStream, MessageBase msg, TextWriter textStream)
		{
			// standard message with length
			var ms = new MemoryStream();
			ReqFactory().Encode(ms, msg);
			byte[] buf = ms.ToArray();

			// write the encoded message to the output stream
			outputStream.Write(buf, 0, buf.Length);

			// create tag-value pairs
			if (textStream != TextWriter.Null) {
				// For logging, the text after the first STX is written with each FS turned into a
				// line break; a buffer without STX writes nothing.
				var txt  = Encoding.UTF8.GetString(buf);
				int stxpos = txt.IndexOf(STX_char);
				if (stxpos >= 0) {
					var pay = txt.Substring(stxpos + 1);
					pay = pay.Replace(FS_str, "\r\n");
					textStream.Write(pay);
				}
			}
		}

		/// <summary>
		/// Drops blank lines and lines starting with '#'; for example "A=1\n# note\n\nB=2" yields
		/// A=1 and B=2.
		/// </summary>
		private static string[] ReadLines(TextReader tr)
		{
			var reader = tr;
			var lines = new List<string>();
			string str;
			while ((str = reader.ReadLine()) != null) {
				if (str.Length == 0)
					continue;
				if (str[0] == '#')
					continue;
				lines.Add(str);
			}
			return lines.ToArray();

		}

		/// <summary>
		/// Builds the message from raw text: header from the metadata cookie, STX, then the kept
		/// lines joined by FS, written as UTF-8 with no length prefix.
		/// </summary>
		public override void EncodeMessage(Stream outputStream, MessageMetadata meta, string msg)
		{
			string[] tag_value_pairs = ReadLines(new StringReader(msg));
			StandardCookieData cd = (StandardCookieData)CreateCookieData(meta);
			StringBuilder sbuf = new StringBuilder();
			sbuf.Append(cd.HeaderData).Append(STX_char);
			sbuf.Append(string.Join(FS_str, tag_value_pairs));
			string s = sbuf.ToString();
			byte[] len = System.Text.Encoding.UTF8.GetBytes(s);
			outputStream.Write(len, 0, len.Length);
		}


	}
}
