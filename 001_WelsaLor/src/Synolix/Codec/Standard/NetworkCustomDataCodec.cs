/*
 * Builds the StandardStructCodec for NetworkCustomData, a data array plus a code field.
 * NetworkDataCodec uses it as the element codec for customData.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class NetworkCustomDataCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkCustomData> Instance;

        static NetworkCustomDataCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkCustomData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkCustomData>();
            // This AddArrayField overload takes no element codec or type argument, unlike the
            // struct arrays elsewhere.
            codec.AddArrayField("data", "data");
            codec.AddField("code", "code");
        }
    }
}
