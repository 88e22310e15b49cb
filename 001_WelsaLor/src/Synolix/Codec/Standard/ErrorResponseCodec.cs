/*
 * Encodes and decodes ErrorResponse messages. Its four fields (decision, error code, message, lane
 * id) are bound once in the static constructor to a shared struct codec, which every instance
 * hands back from GetStructCodec.
 */
using WelsaLor;

namespace Synolix.Codec.Standard
{
    public class ErrorResponseCodec : StandardMessageCodecBase
    {
        private static readonly StandardStructCodec<ErrorResponse> _codec;

        static ErrorResponseCodec() {
            _codec = new StandardStructCodec<ErrorResponse>();
            _codec.AddField("decision", "Decision"); 
            _codec.AddField("errorCode", "ErrorCode"); 
            _codec.AddField("message", "Message"); 
            _codec.AddField("laneID", "LaneId");
        }

        /// <summary>
        /// Uses the "ERROR" function code unless the other constructor supplies one.
        /// </summary>
        public ErrorResponseCodec() : base("ERROR") {} 

        public ErrorResponseCodec(string functionCode) : base(functionCode) {}

        protected override WelsaLor.MessageBase CreateMessage() {
            return new ErrorResponse();
        }

        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
