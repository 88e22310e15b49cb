/*
 * Builds the StandardStructCodec for a line Item, which RequestMessageCodec uses as the element
 * codec of its items array. Most members are plain fields registered under one name for both
 * arguments. eidDetail and taxDetail are arrays whose elements are encoded with
 * EIDDetailCodec.Instance and TaxDetailItemCodec.Instance. Reading those two Instance fields here
 * runs their classes' static constructors first if they have not yet run, so those codecs are
 * populated before this one finishes.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class ItemCodec
    {
        /// <summary>
        /// RequestMessageCodec uses this one object for each element of its items array.
        /// </summary>
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.Item> Instance;

        static ItemCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.Item> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.Item>();
            // Amount fields such as unitPrice, totalAmount and origTotalAmount get no nested
            // codec; they are plain fields like the text members.
            codec.AddField("discountAmount", "discountAmount");
            codec.AddField("discountFlag", "discountFlag");
            codec.AddField("taxIncludedFlag", "taxIncludedFlag");
            codec.AddField("productCode", "productCode");
            codec.AddField("productUPC", "productUPC");
            codec.AddField("productSKU", "productSKU");
            codec.AddField("productName", "productName");
            codec.AddField("productDescription", "productDescription");
            codec.AddField("productMake", "productMake");
            codec.AddField("productModel", "productModel");
            codec.AddField("productPartNumber", "productPartNumber");
            codec.AddField("commodityCode", "commodityCode");
            codec.AddField("productYear", "productYear");
            codec.AddField("productSerial1", "productSerial1");
            codec.AddField("productSerial2", "productSerial2");
            codec.AddField("productSerial3", "productSerial3");
            codec.AddField("customerAssetId", "customerAssetId");
            codec.AddField("unitPrice", "unitPrice");
            codec.AddField("quantity", "quantity");
            codec.AddField("totalAmount", "totalAmount");
            codec.AddField("taxAmount", "taxAmount");
            codec.AddField("promoCode", "promoCode");
            codec.AddField("freightAmount", "freightAmount");
            codec.AddField("unitOfMeasure", "unitOfMeasure");
            codec.AddField("saleCode", "saleCode");
            codec.AddField("customFormatId", "customFormatId");
            // custom1 to custom9 are nine separate fields, not an array.
            codec.AddField("custom1", "custom1");
            codec.AddField("custom2", "custom2");
            codec.AddField("custom3", "custom3");
            codec.AddField("custom4", "custom4");
            codec.AddField("custom5", "custom5");
            codec.AddField("custom6", "custom6");
            codec.AddField("custom7", "custom7");
            codec.AddField("custom8", "custom8");
            codec.AddField("custom9", "custom9");
            codec.AddField("payAlloc", "payAlloc");
            codec.AddField("allocCode", "allocCode");
            codec.AddField("eidIndicator", "eidIndicator");
            codec.AddField("origUnitPrice", "origUnitPrice");
            codec.AddField("origTotalAmount", "origTotalAmount");
            // The generic argument names the element type and the third argument gives the codec
            // for each element. EIDDetail entries therefore reuse the codec that
            // RequestMessageCodec applies to invoiceDiscountDetail.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.EIDDetail>("eidDetail", "eidDetail", EIDDetailCodec.Instance);
            codec.AddArrayField<Freeway.Clients.SoapWebReference.TaxDetailItem>("taxDetail", "taxDetail", TaxDetailItemCodec.Instance);
            // id and tag come after the two arrays in the registration sequence.
            codec.AddField("id", "id");
            codec.AddField("tag", "tag");
        }
    }
}
