/*
 * Builds one shared StandardStructCodec for DccInfo when the class is first used. It registers
 * four fields, enabled, exchangeRate, foreignAmount and foreignCurrency, with the same text for
 * both arguments.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for DccInfoCodec.
    /// </summary>
    public static class DccInfoCodec
    {
        public static readonly StandardStructCodec<DccInfo> Instance;

        static DccInfoCodec()
        {
            StandardStructCodec<DccInfo>   c;

            c = Instance = new StandardStructCodec<DccInfo>();
            c.AddField("enabled",                   "enabled");
            c.AddField("exchangeRate",              "exchangeRate");
            c.AddField("foreignAmount",             "foreignAmount");
            c.AddField("foreignCurrency",           "foreignCurrency");
         }
    }
}
