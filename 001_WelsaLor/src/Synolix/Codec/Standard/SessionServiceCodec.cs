/*
 * Builds the StandardStructCodec for SessionService, whose only registered member is run.
 * RequestMessageCodec nests it as sessionService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class SessionServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.SessionService> Instance;

        static SessionServiceCodec()
        {
            // The codec is created and published through Instance together, before run is added.
            StandardStructCodec<Freeway.Clients.SoapWebReference.SessionService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.SessionService>();
            codec.AddField("run", "run");
        }
    }
}
