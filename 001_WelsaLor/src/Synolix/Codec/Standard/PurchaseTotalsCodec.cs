/*
 * Builds the StandardStructCodec for PurchaseTotals, which RequestMessageCodec nests as
 * purchaseTotals. Its amounts and currency are plain fields. taxDetail is an array of
 * TaxDetailItem encoded by TaxDetailItemCodec.Instance, the same element codec ItemCodec uses for
 * per-item tax.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class PurchaseTotalsCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.PurchaseTotals> Instance;

        static PurchaseTotalsCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.PurchaseTotals> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.PurchaseTotals>();
            // The Amount members and the Total members, such as discountAmount and discountTotal,
            // are registered as distinct fields.
            codec.AddField("discountAmount", "discountAmount");
            codec.AddField("dutyAmount", "dutyAmount");
            codec.AddField("freightAmount", "freightAmount");
            codec.AddField("taxAmount", "taxAmount");
            codec.AddField("grandTotalAmount", "grandTotalAmount");
            // Reading TaxDetailItemCodec.Instance here runs that class's static constructor first
            // if needed, so its type and amount fields are in place.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.TaxDetailItem>("taxDetail", "taxDetail", TaxDetailItemCodec.Instance);
            codec.AddField("currency", "currency");
            codec.AddField("discountTotal", "discountTotal");
            codec.AddField("dutyTotal", "dutyTotal");
            codec.AddField("freightTotal", "freightTotal");
            codec.AddField("taxTotal", "taxTotal");
            codec.AddField("tipAmount", "tipAmount");
            codec.AddField("debitSurcharge", "debitSurcharge");
            codec.AddField("cashBackAmount", "cashBackAmount");
            codec.AddField("overtender", "overtender");
            codec.AddField("invoiceTotal", "invoiceTotal");
            codec.AddField("eidAmount", "eidAmount");
            codec.AddField("chargeAmount", "chargeAmount");
        }
    }
}
