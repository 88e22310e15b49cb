/*
 * Builds one shared StandardStructCodec for BillTo when the class is first used. It registers 23
 * fields covering identity, name, a four-line street address, city, state, postal code, country,
 * and contact details. Each field is registered with the same text for both arguments, spelled
 * exactly as written, as in customerID.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for BillToCodec.
    /// </summary>
    public static class BillToCodec
    {
        public static readonly StandardStructCodec<BillTo> Instance;

        static BillToCodec()
        {
            StandardStructCodec<BillTo>   c;

            // c aliases Instance, which a static readonly field allows to be set only in this
            // static constructor. Because the constructor runs before any access to Instance, no
            // caller sees a partly filled codec.
            c = Instance = new StandardStructCodec<BillTo>();
            // Fields are registered in this order, from ipAddress to ssn, 23 in all.
            c.AddField("ipAddress",                 "ipAddress");
            c.AddField("customerID",                "customerID");
            c.AddField("dateOfBirth",               "dateOfBirth");
            c.AddField("driversLicenseNumber",      "driversLicenseNumber");
            c.AddField("driversLicenseState",       "driversLicenseState");
            c.AddField("company",                   "company");
            c.AddField("title",                     "title");
            c.AddField("firstName",                 "firstName");
            c.AddField("middleName",                "middleName");
            c.AddField("lastName",                  "lastName");
            c.AddField("suffix",                    "suffix");
            c.AddField("street1",                   "street1");
            c.AddField("street2",                   "street2");
            c.AddField("street3",                   "street3");
            c.AddField("street4",                   "street4");
            c.AddField("city",                      "city");
            c.AddField("state",                     "state");
            c.AddField("postalCode",                "postalCode");
            c.AddField("country",                   "country");
            c.AddField("phoneNumber",               "phoneNumber");
            c.AddField("faxNumber",                 "faxNumber");
            c.AddField("email",                     "email");
            c.AddField("ssn",                       "ssn");
         }
    }
}
