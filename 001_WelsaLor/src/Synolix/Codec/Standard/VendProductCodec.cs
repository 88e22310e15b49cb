/*
 * Builds the StandardStructCodec for VendProduct, the element codec VendProductListCodec uses for
 * its product array. It registers id, tag, productCode, unitOfMeasure, unitPrice, maxQty, options
 * and priceCode as plain fields.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class VendProductCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.VendProduct> Instance;

        static VendProductCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.VendProduct> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.VendProduct>();
            // id and tag come first here, whereas ItemCodec registers them last.
            codec.AddField("id", "id");
            codec.AddField("tag", "tag");
            codec.AddField("productCode", "productCode");
            codec.AddField("unitOfMeasure", "unitOfMeasure");
            codec.AddField("unitPrice", "unitPrice");
            codec.AddField("maxQty", "maxQty");
            codec.AddField("options", "options");
            codec.AddField("priceCode", "priceCode");
        }
    }
}
