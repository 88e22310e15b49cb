/*
 * Declares the contract a message formatter meets: build per-message header cookie data from
 * metadata, encode either a message object or tag-value text to a stream, and decode a reply, with
 * the description string serving as its ToString.
 */
using System.IO;
using Synolix.Codec.Standard;

namespace WelsaLor.SynolixConn
{
	internal abstract class MessageFormatter
	{
		private readonly string Description;

		public abstract bool IsCobolFormat { get; }
		
		protected MessageFormatter(string description)
		{
			Description = description;
		}

		public override string ToString()
		{
			return Description;
		}

		public abstract MessageBase DecodeReply(byte[] message, TextWriter textStream);

		public abstract object CreateCookieData(MessageMetadata meta);
		public abstract void EncodeMessage(Stream outputStream, MessageBase msg, TextWriter textStream);
		public abstract void EncodeMessage(Stream outputStream, MessageMetadata meta, string msg);
	}
}
