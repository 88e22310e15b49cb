/*
 * Builds the StandardStructCodec for MessageService, which has one registered member, run.
 * RequestMessageCodec nests it as messageService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class MessageServiceCodec
    {
        /// <summary>
        /// Readonly static, so it is assigned once, in the static constructor.
        /// </summary>
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MessageService> Instance;

        static MessageServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.MessageService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.MessageService>();
            codec.AddField("run", "run");
        }
    }
}
