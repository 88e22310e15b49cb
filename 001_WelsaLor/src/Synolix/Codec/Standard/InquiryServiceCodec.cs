/*
 * Builds the StandardStructCodec for InquiryService, registering verifyMode, fields and run as
 * plain members. RequestMessageCodec nests it as inquiryService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class InquiryServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.InquiryService> Instance;

        static InquiryServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.InquiryService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.InquiryService>();
            codec.AddField("verifyMode", "verifyMode");
            // The member named fields is added with AddField like the others, not with
            // AddArrayField.
            codec.AddField("fields", "fields");
            codec.AddField("run", "run");
        }
    }
}
