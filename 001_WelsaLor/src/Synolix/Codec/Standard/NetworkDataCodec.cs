/*
 * Builds the StandardStructCodec for NetworkData, which RequestMessageCodec nests as networkData.
 * Its members are plain fields except customData, an array whose elements use
 * NetworkCustomDataCodec.Instance. Reading that field runs that codec's static constructor first
 * if needed.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class NetworkDataCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkData> Instance;

        static NetworkDataCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkData>();
            // The fields from network through fleetPrompts come before the customData array in
            // registration order.
            codec.AddField("network", "network");
            codec.AddField("stan", "stan");
            codec.AddField("aci", "aci");
            codec.AddField("tdcc", "tdcc");
            codec.AddField("pcode", "pcode");
            codec.AddField("vcode", "vcode");
            codec.AddField("downgradeCode", "downgradeCode");
            codec.AddField("cvcError", "cvcError");
            codec.AddField("dataError", "dataError");
            codec.AddField("authSource", "authSource");
            codec.AddField("responseCode", "responseCode");
            codec.AddField("productId", "productId");
            codec.AddField("programId", "programId");
            codec.AddField("merchantAdvice", "merchantAdvice");
            codec.AddField("serviceOption", "serviceOption");
            codec.AddField("fleetPrompts", "fleetPrompts");
            // The third argument supplies the codec for each element, and the generic argument
            // fixes the element type to NetworkCustomData.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.NetworkCustomData>("customData", "customData", NetworkCustomDataCodec.Instance);
            codec.AddField("mac", "mac");
            codec.AddField("posSeqNum", "posSeqNum");
            // macKey, pinKey and fieldKey are ordinary fields, registered the same way as the
            // rest.
            codec.AddField("macKey", "macKey");
            codec.AddField("pinKey", "pinKey");
            codec.AddField("fieldKey", "fieldKey");
            codec.AddField("transDate", "transDate");
            codec.AddField("transTime", "transTime");
            codec.AddField("hostControlData", "hostControlData");
        }
    }
}
