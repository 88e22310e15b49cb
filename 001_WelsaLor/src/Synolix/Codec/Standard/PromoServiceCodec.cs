/*
 * Builds the StandardStructCodec for PromoService with eight plain members: options, action,
 * scenarioCode, programCode, quickPromo, forceCode, forceMessage and run. RequestMessageCodec
 * nests it as promoService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class PromoServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.PromoService> Instance;

        static PromoServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.PromoService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.PromoService>();
            codec.AddField("options", "options");
            codec.AddField("action", "action");
            codec.AddField("scenarioCode", "scenarioCode");
            codec.AddField("programCode", "programCode");
            codec.AddField("quickPromo", "quickPromo");
            // forceCode and forceMessage also appear under the same names in EfvOptionsCodec, and
            // each codec registers its own copy.
            codec.AddField("forceCode", "forceCode");
            codec.AddField("forceMessage", "forceMessage");
            codec.AddField("run", "run");
        }
    }
}
