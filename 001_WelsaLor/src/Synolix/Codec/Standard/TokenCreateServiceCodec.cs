/*
 * Builds the StandardStructCodec for TokenCreateService with type, disableVerification, posData,
 * dynExp and run as plain fields. RequestMessageCodec nests it as tokenCreateService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class TokenCreateServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.TokenCreateService> Instance;

        static TokenCreateServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.TokenCreateService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.TokenCreateService>();
            codec.AddField("type", "type");
            codec.AddField("disableVerification", "disableVerification");
            // posData is a plain field here, not a nested Pos struct encoded with PosCodec.
            codec.AddField("posData", "posData");
            codec.AddField("dynExp", "dynExp");
            codec.AddField("run", "run");
        }
    }
}
