/*
 * Builds the StandardStructCodec for InvoiceHeader, which RequestMessageCodec nests as
 * invoiceHeader. Its eleven members, from invoiceNumber through eidIndicator, are all plain
 * fields, and each uses one name for both arguments.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class InvoiceHeaderCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceHeader> Instance;

        static InvoiceHeaderCodec()
        {
            // The runtime runs this static constructor once and finishes it before other threads
            // use the class, so those callers see every field added below.
            StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceHeader> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceHeader>();
            codec.AddField("invoiceNumber", "invoiceNumber");
            codec.AddField("invoiceDate", "invoiceDate");
            codec.AddField("merchantDescriptor", "merchantDescriptor");
            codec.AddField("merchantDescriptorContact", "merchantDescriptorContact");
            codec.AddField("merchantDescriptorUrl", "merchantDescriptorUrl");
            codec.AddField("purchaserCode", "purchaserCode");
            codec.AddField("purchaserOrderDate", "purchaserOrderDate");
            codec.AddField("goodsIndicator", "goodsIndicator");
            codec.AddField("customerPO", "customerPO");
            codec.AddField("productCodeStandard", "productCodeStandard");
            // eidIndicator also appears in ItemCodec, where per-item detail is carried in an
            // eidDetail array.
            codec.AddField("eidIndicator", "eidIndicator");
        }
    }
}
