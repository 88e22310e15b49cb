/*
 * Builds the StandardStructCodec for LoyaltyService with card type and number, appId, the idBlock
 * and idKsn pair, and run, all as plain fields. RequestMessageCodec nests it as loyaltyService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class LoyaltyServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.LoyaltyService> Instance;

        static LoyaltyServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.LoyaltyService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.LoyaltyService>();
            codec.AddField("cardType", "cardType");
            codec.AddField("cardNumber", "cardNumber");
            codec.AddField("appId", "appId");
            // idBlock and idKsn are registered as two independent fields.
            codec.AddField("idBlock", "idBlock");
            codec.AddField("idKsn", "idKsn");
            codec.AddField("run", "run");
        }
    }
}
