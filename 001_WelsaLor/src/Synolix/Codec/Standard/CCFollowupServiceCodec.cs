/*
 * Builds one shared StandardStructCodec for CCFollowupService when the class is first used, with a
 * single field, run, as both arguments.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for CCFollowupServiceCodec.
    /// </summary>
    public static class CCFollowupServiceCodec
    {
        public static readonly StandardStructCodec<CCFollowupService> Instance;

        static CCFollowupServiceCodec()
        {
            StandardStructCodec<CCFollowupService>   c;

            c = Instance = new StandardStructCodec<CCFollowupService>();
            c.AddField("run",                       "run");
         }
    }
}
