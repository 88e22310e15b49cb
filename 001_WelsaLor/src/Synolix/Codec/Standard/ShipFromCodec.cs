/*
 * Builds the StandardStructCodec for ShipFrom with eighteen plain members: company, title and name
 * parts, four street lines, city, state, postal code, country, phone, fax, email and ssn.
 * RequestMessageCodec nests it as shipFrom.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class ShipFromCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.ShipFrom> Instance;

        static ShipFromCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.ShipFrom> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.ShipFrom>();
            // This sequence matches the first eighteen fields of ShipToCodec, but each class
            // registers its own list, so changing one does not change the other.
            codec.AddField("company", "company");
            codec.AddField("title", "title");
            codec.AddField("firstName", "firstName");
            codec.AddField("middleName", "middleName");
            codec.AddField("lastName", "lastName");
            codec.AddField("suffix", "suffix");
            // street1 to street4 are four separate fields, not an array.
            codec.AddField("street1", "street1");
            codec.AddField("street2", "street2");
            codec.AddField("street3", "street3");
            codec.AddField("street4", "street4");
            codec.AddField("city", "city");
            codec.AddField("state", "state");
            codec.AddField("postalCode", "postalCode");
            codec.AddField("country", "country");
            codec.AddField("phoneNumber", "phoneNumber");
            codec.AddField("faxNumber", "faxNumber");
            codec.AddField("email", "email");
            codec.AddField("ssn", "ssn");
        }
    }
}
