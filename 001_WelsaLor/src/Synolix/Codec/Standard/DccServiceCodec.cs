/*
 * Builds one shared StandardStructCodec for DccService when the class is first used. It registers
 * three fields, bin, amount and run, each passed twice as the same text.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for DccServiceCodec.
    /// </summary>
    public static class DccServiceCodec
    {
        public static readonly StandardStructCodec<DccService> Instance;

        static DccServiceCodec()
        {
            StandardStructCodec<DccService>   c;

            c = Instance = new StandardStructCodec<DccService>();
            c.AddField("bin",                       "bin");
            c.AddField("amount",                    "amount");
            c.AddField("run",                       "run");
         }
    }
}
