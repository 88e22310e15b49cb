/*
 * Holds one StandardStructCodec for DiscountService, built by the static constructor, which
 * registers scenarioCode, options and run in that order.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class DiscountServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.DiscountService> Instance;

        static DiscountServiceCodec()
        {
            // Instance is assigned before any field is added.
            StandardStructCodec<Freeway.Clients.SoapWebReference.DiscountService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.DiscountService>();
            codec.AddField("scenarioCode", "scenarioCode");
            codec.AddField("options", "options");
            codec.AddField("run", "run");
        }
    }
}
