/*
 * Builds the StandardStructCodec for TORService, whose single registered member is run.
 * RequestMessageCodec nests it as torService.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class TORServiceCodec
    {
        /// <summary>
        /// Only the static constructor can assign this readonly field.
        /// </summary>
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.TORService> Instance;

        static TORServiceCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.TORService> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.TORService>();
            codec.AddField("run", "run");
        }
    }
}
