/*
 * Builds the StandardStructCodec for RestaurantData with two plain subtotal fields, foodSubtotal
 * and beverageSubtotal. RequestMessageCodec nests it as restaurantData.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class RestaurantDataCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.RestaurantData> Instance;

        static RestaurantDataCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.RestaurantData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.RestaurantData>();
            // The two subtotals are separate fields, and no combined total is registered here.
            codec.AddField("foodSubtotal", "foodSubtotal");
            codec.AddField("beverageSubtotal", "beverageSubtotal");
        }
    }
}
