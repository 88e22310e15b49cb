using System;
using System.IO;
using WelsaLor;

namespace Synolix.Codec
{
	/// <summary>
	/// A wire format for whole messages: decodes a received frame into a request, and encodes the
	/// reply (or an error reply) in the form the request came in.
	/// </summary>
	public interface IMessageCodex
	{
		MessageBase Decode(byte[] message);
		MessageBase CreateErrorResponse(MessageBase request, Exception ex);
		void Encode(Stream dest, MessageBase message);
	}
}
