/*
 * Builds the StandardStructCodec for HealthcareDataWeb with totalAmount and four category fields:
 * rx, vision, clinic and dental. RequestMessageCodec stores it under the name healthcareData.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class HealthcareDataWebCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.HealthcareDataWeb> Instance;

        static HealthcareDataWebCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.HealthcareDataWeb> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.HealthcareDataWeb>();
            // All five are plain fields, each named identically in both arguments.
            codec.AddField("totalAmount", "totalAmount");
            codec.AddField("rx", "rx");
            codec.AddField("vision", "vision");
            codec.AddField("clinic", "clinic");
            codec.AddField("dental", "dental");
        }
    }
}
