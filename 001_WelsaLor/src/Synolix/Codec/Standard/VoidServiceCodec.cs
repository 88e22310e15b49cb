/*
 * Builds the StandardStructCodec for VoidService with a reason field and run. RequestMessageCodec
 * nests it as voidService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class VoidServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.VoidService> Instance;

        static VoidServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.VoidService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.VoidService>();
            // reason is registered before run, which comes last as in the other service codecs
            // here.
            codec.AddField("reason", "reason");
            codec.AddField("run", "run");
        }
    }
}
