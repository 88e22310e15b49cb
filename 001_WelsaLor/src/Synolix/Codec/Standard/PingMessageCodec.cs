/*
 * Handles a transport-level ping by echoing its arguments. Decode wraps the raw
 * StandardMessageData in a PingMessage without any struct codec. GetResponseMessage builds a reply
 * holding the same data object, and Encode writes the header followed by those arguments, so the
 * reply returns what the ping brought.
 */
using System;
using System.IO;

using WelsaLor;

namespace Synolix.Codec.Standard
{
    public class PingMessageCodec : StandardMessageCodecBase
    {
        public class PingMessage : RequestBase, ITransportRequest
        {
            public StandardMessageData MsgData;
            public PingMessage() {}
            public PingMessage(StandardMessageData msgData) {MsgData = msgData;}
            public override RequestType RequestType { get { return RequestType.Transport; } }
            public MessageBase GetResponseMessage() {
                // The reply holds a reference to the same StandardMessageData rather than a copy,
                // so changes to its Arguments show in both messages.
                return new PingMessage(MsgData);
            }
        }

        public PingMessageCodec() {} 

        public PingMessageCodec(string functionCode) : base(functionCode) {}

        public override MessageBase Decode(StandardMessageData md) {
            return new PingMessage(md);
        }

        /// <summary>
        /// Expects a PingMessage whose MsgData is set; the parameterless PingMessage constructor
        /// leaves MsgData null.
        /// </summary>
        protected override void Encode(StreamWriter w, MessageBase message) {
            WriteHeader(w, message);
            this.WriteReturns(w, ((PingMessage)message).MsgData.Arguments);
        }

        /// <summary>
        /// Decode and Encode above call neither of these, and reaching either throws
        /// NotSupportedException.
        /// </summary>
        protected override MessageBase CreateMessage() { throw new NotSupportedException(); }

        protected override StandardStructCodecBase GetStructCodec() { throw new NotSupportedException(); }
    }
}
