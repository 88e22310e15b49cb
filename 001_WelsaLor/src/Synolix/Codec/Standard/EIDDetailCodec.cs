/*
 * Builds the StandardStructCodec for EIDDetail from five plain members. ItemCodec and
 * RequestMessageCodec reuse this instance for their discount-detail arrays.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class EIDDetailCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EIDDetail> Instance;

        static EIDDetailCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.EIDDetail> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.EIDDetail>();
            // Each call passes the same string twice, so both names of a field match.
            codec.AddField("discountKey", "discountKey");
            codec.AddField("code", "code");
            codec.AddField("qty", "qty");
            codec.AddField("offset", "offset");
            codec.AddField("totalAmount", "totalAmount");
        }
    }
}
