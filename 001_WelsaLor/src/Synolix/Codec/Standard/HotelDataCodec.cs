/*
 * Builds the StandardStructCodec for HotelData, which RequestMessageCodec nests under hotelData.
 * It registers twelve plain members covering stay dates, folio, rate and charge figures, and
 * renter name, none with a nested codec.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class HotelDataCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.HotelData> Instance;

        static HotelDataCodec()
        {
            // Instance is published here, ahead of the AddField calls, and the same object is then
            // filled through the local alias.
            StandardStructCodec<Freeway.Clients.SoapWebReference.HotelData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.HotelData>();
            codec.AddField("expectedDuration", "expectedDuration");
            codec.AddField("folioNumber", "folioNumber");
            codec.AddField("noShow", "noShow");
            codec.AddField("programCode", "programCode");
            codec.AddField("checkinDate", "checkinDate");
            codec.AddField("checkoutDate", "checkoutDate");
            // extraChargeTypes goes through AddField, not AddArrayField.
            codec.AddField("extraChargeTypes", "extraChargeTypes");
            codec.AddField("roomRate", "roomRate");
            codec.AddField("roomRateUnit", "roomRateUnit");
            codec.AddField("roomTax", "roomTax");
            codec.AddField("extraChargeTotal", "extraChargeTotal");
            codec.AddField("renterName", "renterName");
        }
    }
}
