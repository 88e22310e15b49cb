/*
 * Builds the StandardStructCodec for EfvOptions by registering options, force, forceCode and
 * forceMessage. RequestMessageCodec uses this instance for its efvOptions member.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class EfvOptionsCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EfvOptions> Instance;

        /// <summary>
        /// A static constructor runs once, before Instance is first read, so every user gets this
        /// same populated codec.
        /// </summary>
        static EfvOptionsCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.EfvOptions> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.EfvOptions>();
            codec.AddField("options", "options");
            codec.AddField("force", "force");
            codec.AddField("forceCode", "forceCode");
            codec.AddField("forceMessage", "forceMessage");
        }
    }
}
