/*
 * Builds the StandardStructCodec for EodService with level, groupCode and run as plain fields.
 * RequestMessageCodec nests it as eodService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class EodServiceCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EodService> Instance;

        static EodServiceCodec()
        {
            // The local alias and Instance refer to one object, so fields added through codec
            // appear on Instance.
            StandardStructCodec<Freeway.Clients.SoapWebReference.EodService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.EodService>();
            codec.AddField("level", "level");
            codec.AddField("groupCode", "groupCode");
            codec.AddField("run", "run");
        }
    }
}
