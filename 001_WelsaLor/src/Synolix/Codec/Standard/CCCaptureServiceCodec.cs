/*
 * Builds one shared StandardStructCodec for CCCaptureService when the class is first used. It
 * registers seven fields, from purchasingLevel to run, each with the same text for both arguments.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for CCCaptureServiceCodec.
    /// </summary>
    public static class CCCaptureServiceCodec
    {
        public static readonly StandardStructCodec<CCCaptureService> Instance;

        static CCCaptureServiceCodec()
        {
            StandardStructCodec<CCCaptureService>   c;

            // c aliases Instance, so the seven AddField calls below configure the shared public
            // codec.
            c = Instance = new StandardStructCodec<CCCaptureService>();
            c.AddField("purchasingLevel",           "purchasingLevel");
            c.AddField("isSplitTransaction",        "isSplitTransaction");
            c.AddField("businessDate",              "businessDate");
            c.AddField("partialPaymentId",          "partialPaymentId");
            c.AddField("lastPaymentFlag",           "lastPaymentFlag");
            c.AddField("industryDatatype",          "industryDatatype");
            c.AddField("run",                       "run");
         }
    }
}
