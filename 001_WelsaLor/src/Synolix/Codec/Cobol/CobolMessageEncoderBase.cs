using System;
using System.IO;
using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Encodes one COBOL layout. The base writes the header (message type and terminal id);
	/// each layout then writes its body fields.
	/// </summary>
	public abstract class CobolMessageEncoderBase
	{
		private readonly string _messageType;

		public string MessageType
		{
			get { return _messageType; }
		}

		protected CobolMessageEncoderBase(string messageType)
		{
			_messageType = messageType;
		}

		protected virtual void Encode(CobolMessageWriter w, MessageBase message)
		{
			w.WriteString(CobolFields.MessageType, _messageType);
			w.WriteInteger(CobolFields.TerminalId, message.LaneId);
		}

		/// <summary>
		/// The stream is flushed but left open for the caller.
		/// </summary>
		public void Encode(Stream dest, MessageBase message)
		{
			var w = new CobolMessageWriter(dest);
			Encode(w, message);
			w.Flush();
		}
	}

	/// <summary>
	/// Encodes a reply layout: after the header comes the result block that every reply's Decode
	/// reads first (decision, message text, response code).
	/// </summary>
	public abstract class CobolResponseEncoderBase : CobolMessageEncoderBase
	{
		protected CobolResponseEncoderBase(string messageType)
			: base(messageType)
		{
		}

		protected override void Encode(CobolMessageWriter w, MessageBase message)
		{
			Encode(w, (ResponseBase)message);
		}

		protected virtual void Encode(CobolMessageWriter w, ResponseBase response)
		{
			base.Encode(w, response);
			w.WriteString(CobolFields.DecisionCode, response.Decision);
			w.WriteStringTrunc(CobolFields.MessageText50, response.Message);
			w.WriteString(CobolFields.ResponseCode10, response.ErrorCode);
		}
	}
}
