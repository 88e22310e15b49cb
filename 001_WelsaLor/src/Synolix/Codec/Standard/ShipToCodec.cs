/*
 * Builds the StandardStructCodec for ShipTo, which RequestMessageCodec nests as shipTo. It
 * registers the same eighteen address and contact fields as ShipFromCodec, in the same sequence.
 * It then adds three shipping members, shippingCompany, shippingMethod and trackingNumber, for 21
 * plain fields in all.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class ShipToCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.ShipTo> Instance;

        static ShipToCodec()
        {
            // Instance points at this object before any field is added, and the constructor then
            // fills it through the local alias.
            StandardStructCodec<Freeway.Clients.SoapWebReference.ShipTo> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.ShipTo>();
            codec.AddField("company", "company");
            codec.AddField("title", "title");
            codec.AddField("firstName", "firstName");
            codec.AddField("middleName", "middleName");
            codec.AddField("lastName", "lastName");
            codec.AddField("suffix", "suffix");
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
            // The shipping fields are registered after ssn, at the end of the list.
            codec.AddField("shippingCompany", "shippingCompany");
            codec.AddField("shippingMethod", "shippingMethod");
            codec.AddField("trackingNumber", "trackingNumber");
        }
    }
}
