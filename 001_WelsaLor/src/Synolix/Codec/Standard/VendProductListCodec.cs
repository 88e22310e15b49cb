/*
 * Builds the StandardStructCodec for VendProductList: a product array whose elements use
 * VendProductCodec.Instance, plus an options field. VendControlServiceCodec nests it as products.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class VendProductListCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.VendProductList> Instance;

        static VendProductListCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.VendProductList> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.VendProductList>();
            // Reading VendProductCodec.Instance runs that class's static constructor first if it
            // has not yet run.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.VendProduct>("product", "product", VendProductCodec.Instance);
            codec.AddField("options", "options");
        }
    }
}
