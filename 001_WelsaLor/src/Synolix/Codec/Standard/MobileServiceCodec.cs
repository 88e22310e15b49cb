/*
 * Builds the StandardStructCodec for MobileService, which RequestMessageCodec nests as
 * mobileService. It registers fifteen plain members with no nested codecs, including two
 * feature-flag fields, payment session and sequence values, bar-code data and run.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class MobileServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MobileService> Instance;

        static MobileServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.MobileService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.MobileService>();
            // featureFlags1 and featureFlags2 are separate fields, each passed by the same name
            // twice.
            codec.AddField("featureFlags1", "featureFlags1");
            codec.AddField("featureFlags2", "featureFlags2");
            codec.AddField("functionCode", "functionCode");
            codec.AddField("checkId", "checkId");
            codec.AddField("acceptTip", "acceptTip");
            codec.AddField("openTab", "openTab");
            codec.AddField("paymentSessionId", "paymentSessionId");
            codec.AddField("mhaCallbackKey", "mhaCallbackKey");
            codec.AddField("qrseq", "qrseq");
            codec.AddField("barData", "barData");
            codec.AddField("barType", "barType");
            codec.AddField("confirmPaySeq", "confirmPaySeq");
            codec.AddField("paySeq", "paySeq");
            codec.AddField("appliedDiscountAmount", "appliedDiscountAmount");
            // run is registered last here, as in every other codec in this folder that registers
            // run.
            codec.AddField("run", "run");
        }
    }
}
