/*
 * Builds the StandardStructCodec for TaxDetailItem, a type and an amount. ItemCodec and
 * PurchaseTotalsCodec both use it as the element codec of their taxDetail arrays.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class TaxDetailItemCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetailItem> Instance;

        static TaxDetailItemCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetailItem> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetailItem>();
            // Both are plain fields.
            codec.AddField("type", "type");
            codec.AddField("amount", "amount");
        }
    }
}
