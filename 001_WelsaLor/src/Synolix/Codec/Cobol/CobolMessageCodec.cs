using System;
using System.Collections.Generic;
using System.IO;
using WelsaLor;
using WelsaLor.Logging;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Decodes COBOL fixed-width messages by their message type, and encodes replies in the
	/// layout the request's decoder chose (kept in its CobolCookieData).
	/// </summary>
	public class CobolMessageCodec
		: IMessageCodex
	{
		private delegate MessageBase MessageDecoder(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type);

		private static readonly Dictionary<string, MessageDecoder> _decodeMap;

		static CobolMessageCodec()
		{
			_decodeMap = new Dictionary<string, MessageDecoder>();
			_decodeMap.Add("TRANQ001", TransQ001Codec.Decode);
			_decodeMap.Add("TRANA001", TransA001Codec.Decode);
			_decodeMap.Add("TRANQ003", TranQ003Codec.Decode);
			_decodeMap.Add("TRANA002", TranA002Codec.Decode);
			_decodeMap.Add("TRANQ004", TranQ004Codec.Decode);
			_decodeMap.Add("TRANA004", TranA004Codec.Decode);
		}

		private WelsaLorLogger _logger;

		public WelsaLorLogger Logger
		{
			get { return _logger; }
			set { _logger = value; }
		}

		public CobolMessageCodec(WelsaLorLogger logger)
		{
			_logger = logger;
		}

		public MessageBase Decode(byte[] message)
		{
			var r = new CobolMessageReader(message);
			string type = r.ReadString(CobolFields.MessageType);
			var ccd = new CobolCookieData();
			ccd.TerminalId = r.ReadInteger(CobolFields.TerminalId);

			MessageDecoder decoder;
			if (!_decodeMap.TryGetValue(type ?? "", out decoder))
				throw new InvalidOperationException("Unknown COBOL message type '" + type + "'");
			MessageBase msg = decoder(this, ccd, r, type);
			msg.CodecCookie = ccd;
			return msg;
		}

		/// <summary>
		/// Every reply layout carries a TransactionResponse, so the error goes out as one with
		/// decision "E". Returns null when the request has no reply layout.
		/// </summary>
		public MessageBase CreateErrorResponse(MessageBase request, Exception ex)
		{
			var ccd = request == null ? null : request.CodecCookie as CobolCookieData;
			if (ccd == null || ccd.Encoder == null)
				return null;
			var resp = new TransactionResponse();
			resp.Decision = "E";
			resp.Message = ex.Message;
			resp.LaneId = request.LaneId;
			resp.CodecCookie = ccd;
			return resp;
		}

		public void Encode(Stream dest, MessageBase message)
		{
			var ccd = (CobolCookieData)message.CodecCookie;
			ccd.Encoder.Encode(dest, message);
		}
	}
}
