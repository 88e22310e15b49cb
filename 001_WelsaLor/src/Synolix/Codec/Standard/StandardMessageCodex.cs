/*
 * Turns raw message bytes into messages and sends replies back out through the codec chosen when
 * the request arrived. Decode parses the bytes into StandardMessageData and looks up a
 * MessageDecoder by function code. Each MessageDecoder pairs the codec that reads the message with
 * the codec that will write its reply. Unknown codes and parse exceptions are routed to substitute
 * decoders. These yield an ErrorRequest and plan an ErrorResponseCodec reply. The header and reply
 * codec are stored on the message's CodecCookie, so Decode must run before Encode or
 * CreateErrorResponse is used for that exchange.
 */
using System;
using System.Collections.Generic;
using WelsaLor;
using WelsaLor.Logging;

namespace Synolix.Codec.Standard
{
	public class StandardMessageCodex
		: IMessageCodex
	{
		private WelsaLorLogger _logger;

		public WelsaLorLogger Logger
		{
			get { return _logger; }
			set { _logger = value; }
		}

		public StandardMessageCodex(WelsaLorLogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Built once in the static constructor and only read afterwards. A null encoder means the
		/// message gets no reply.
		/// </summary>
		private static readonly Dictionary<string, MessageDecoder> _decodeMap;

		static StandardMessageCodex()
		{
			_decodeMap = new Dictionary<string, MessageDecoder>();
			_decodeMap.Add("POITRANS_REQ", new MessageDecoder(new TransactionRequestCodec(), 
				new TransactionResponseCodec("POITRANS_RSP")));
			_decodeMap.Add("POITRANS_RSP", new MessageDecoder(new TransactionResponseCodec("POITRANS_RSP"), null));
			_decodeMap.Add("TRANS_REQ", new MessageDecoder(new TransactionRequestV1Codec(),
				new TransactionResponseV1Codec("TRANS_RSP")));
			_decodeMap.Add("TRANS_RSP", new MessageDecoder(new TransactionResponseV1Codec("TRANS_RSP"), null));
			_decodeMap.Add("POS_REQ", new MessageDecoder(new POSRequestCodec(), null));
			_decodeMap.Add("POS_RSP", new MessageDecoder(new POSResponseCodec(), null));
			// A PING is decoded by a default PingMessageCodec and answered through one built with
			// the PONG function code.
			_decodeMap.Add("PING", new MessageDecoder(new PingMessageCodec(), new PingMessageCodec("PONG")));
		}

		public WelsaLor.MessageBase Decode(byte[] message)
		{
			var md = new StandardMessageData();
			MessageDecoder decoder;
			MessageBase request;
			try
			{
				// If this throws partway, md keeps whatever fields were already set, and the catch
				// builds its reply codec from that FunctionCode.
				StandardCodecUtil.ParseStandardMessage(message, md);

				if (!_decodeMap.TryGetValue(md.FunctionCode, out decoder))
					decoder = new InvalidMessageDecoder(md);
			}
			catch (Exception ex)
			{
				if (Logger != null)
					Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Error decoding message: {0}", ex);
				// Parse failures become a decoder rather than an exception, so Decode still
				// returns a message and the caller can answer it.
				decoder = new FailedMessageDecoder(md, ex);
			}
			// Both substitute decoders return an ErrorRequest whose ErrorResponse has Decision
			// "E".
			request = decoder.DecodeMessage(md);
			var cookie = new StandardCookieData();
			cookie.HeaderData = md.HeaderData;
			cookie.ResponseCodec = decoder.Encoder;
			// Encode and CreateErrorResponse read HeaderData and ResponseCodec back from this
			// cookie, so any reply must carry it before it is encoded.
			request.CodecCookie = cookie;
			return request;
		}

		private class MessageDecoder
		{
			public readonly StandardMessageCodecBase Decoder;
			public readonly StandardMessageCodecBase Encoder;

			public MessageDecoder(StandardMessageCodecBase decoder, StandardMessageCodecBase encoder)
			{
				Decoder = decoder;
				Encoder = encoder;
			}
			public virtual MessageBase DecodeMessage(StandardMessageData md)
			{
				return Decoder.Decode(md);
			}
		}

		private class InvalidMessageDecoder
			: MessageDecoder
		{
			/// <summary>
			/// Passes a null decoder because DecodeMessage is overridden and never reads it. The
			/// reply code comes from ReqToRsp applied to the received code.
			/// </summary>
			public InvalidMessageDecoder(StandardMessageData smd)
				: base(null, new ErrorResponseCodec(ReqToRsp(smd.FunctionCode)))
			{
			}
			public override MessageBase DecodeMessage(StandardMessageData md)
			{
				return DecodeInvalidMessageType(md);
			}
		}

		private class FailedMessageDecoder
			: MessageDecoder
		{
			private Exception _ex;
			public FailedMessageDecoder(StandardMessageData smd, Exception ex)
				: base(null, new ErrorResponseCodec(ReqToRsp(smd.FunctionCode)))
			{
				_ex = ex;
			}
			public override MessageBase DecodeMessage(StandardMessageData md)
			{
				return DecodeFailedMessage(md, _ex);
			}
		}

		private static string ReqToRsp(string s)
		{
			return StandardCodecUtil.ReqToRsp(s);
		}

		private static ErrorResponse CreateErrorResponse(Exception ex)
		{
			var resp = new ErrorResponse();
			resp.Decision = "E";
			resp.Message = ex.Message;
			return resp;
		}

		private static ErrorRequest DecodeFailedMessage(StandardMessageData md, Exception ex)
		{
			var resp = CreateErrorResponse(ex);
			return new ErrorRequest(resp);
		}

		private static MessageBase DecodeInvalidMessageType(StandardMessageData md)
		{
			var resp = new ErrorResponse();
			resp.Decision = "E";
			resp.Message = "Invalid message type " + md.FunctionCode;
			return new ErrorRequest(resp);
		}

		public WelsaLor.MessageBase CreateErrorResponse(WelsaLor.MessageBase request, Exception ex)
		{
			if (request == null)
			{
				if (Logger != null)
					Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "CreateErrorResponse() called with null request!");
				return null;
			}
			var cookie = request.CodecCookie as StandardCookieData;
			if (cookie == null)
			{
				if (Logger != null)
					Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "CreateErrorResponse() called, CodecCookie is null or wrong type! ({0})", 
						request.CodecCookie == null ? "null" : request.CodecCookie.GetType().FullName);
				return null;
			}
			// Reuses the function code of the codec that was planned for the reply. If that codec
			// is null, as it is for response and POS messages, no reply is expected and null is returned.
			if (cookie.ResponseCodec == null)
				return null;
			// This changes the cookie that the request also holds, so anything encoded with this
			// cookie from now on uses the error layout. Example: a TRANS_REQ cookie holds a
			// TransactionResponseV1Codec for TRANS_RSP, and after this call it holds an
			// ErrorResponseCodec for TRANS_RSP.
			cookie.ResponseCodec = new ErrorResponseCodec(cookie.ResponseCodec.FunctionCode);
			var resp = CreateErrorResponse(ex);
			resp.LaneId = request.LaneId;
			resp.CodecCookie = cookie;
			return resp;
		}

		public void Encode(System.IO.Stream dest, WelsaLor.MessageBase message)
		{
			// The cast throws if CodecCookie is not a StandardCookieData. ResponseCodec must be
			// non-null, which excludes messages whose map entry planned no reply.
			var cookie = (StandardCookieData)message.CodecCookie;
			cookie.ResponseCodec.Encode(dest, message);
		}
	}
}
