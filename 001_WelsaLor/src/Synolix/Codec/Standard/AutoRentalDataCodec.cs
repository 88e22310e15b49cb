/*
 * Builds one shared StandardStructCodec for AutoRentalData when the class is first used. It
 * registers 16 fields in order: the rental period and rate, then the renter, return location, and
 * extra-charge fields. Every AddField call passes the same text twice.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for AutoRentalDataCodec.
    /// </summary>
    public static class AutoRentalDataCodec
    {
        public static readonly StandardStructCodec<AutoRentalData> Instance;

        static AutoRentalDataCodec()
        {
            StandardStructCodec<AutoRentalData>   c;

            // c and Instance refer to the same object, so each AddField below configures the
            // public instance directly. The static constructor finishes all registrations before
            // any caller can read Instance.
            c = Instance = new StandardStructCodec<AutoRentalData>();
            c.AddField("expectedDuration",          "expectedDuration");
            c.AddField("agreementNumber",           "agreementNumber");
            c.AddField("checkoutDate",              "checkoutDate");
            c.AddField("checkinDate",               "checkinDate");
            c.AddField("rentalRate",                "rentalRate");
            c.AddField("rentalRateUnit",            "rentalRateUnit");
            c.AddField("rentalClassId",             "rentalClassId");
            c.AddField("noShow",                    "noShow");
            c.AddField("renterName",                "renterName");
            c.AddField("returnLocationId",          "returnLocationId");
            c.AddField("returnCity",                "returnCity");
            c.AddField("returnState",               "returnState");
            c.AddField("returnCountry",             "returnCountry");
            c.AddField("extraChargeTypes",          "extraChargeTypes");
            c.AddField("extraChargeTotal",          "extraChargeTotal");
            c.AddField("extraChargeNotified",       "extraChargeNotified");
         }
    }
}
