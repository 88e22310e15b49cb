/*
 * Builds the StandardStructCodec for VendControlService, whose only member, products, is a
 * VendProductList encoded with VendProductListCodec.Instance. RequestMessageCodec nests it as
 * vendControlService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class VendControlServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.VendControlService> Instance;

        static VendControlServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.VendControlService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.VendControlService>();
            // products is a single nested struct, not an array; the array lives one level down.
            codec.AddField<Freeway.Clients.SoapWebReference.VendProductList>("products", "products", VendProductListCodec.Instance);
        }
    }
}
