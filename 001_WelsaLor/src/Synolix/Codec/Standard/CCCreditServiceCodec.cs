/*
 * Builds one shared StandardStructCodec for CCCreditService when the class is first used. It
 * registers eleven fields, from transType to run, with identical text for both arguments.
 * partialPaymentId, lastPaymentFlag, industryDatatype and run are also registered by
 * CCCaptureServiceCodec.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for CCCreditServiceCodec.
    /// </summary>
    public static class CCCreditServiceCodec
    {
        public static readonly StandardStructCodec<CCCreditService> Instance;

        static CCCreditServiceCodec()
        {
            StandardStructCodec<CCCreditService>   c;

            // c aliases Instance, so every AddField below configures the shared public codec, and
            // all of them finish before Instance can be read.
            c = Instance = new StandardStructCodec<CCCreditService>();
            c.AddField("transType",                 "transType");
            c.AddField("offlineCode",               "offlineCode");
            c.AddField("returnBalance",             "returnBalance");
            c.AddField("businessDate",              "businessDate");
            c.AddField("billPayment",               "billPayment");
            c.AddField("recurring",                 "recurring");
            c.AddField("commerceIndicator",         "commerceIndicator");
            c.AddField("partialPaymentId",          "partialPaymentId");
            c.AddField("lastPaymentFlag",           "lastPaymentFlag");
            c.AddField("industryDatatype",          "industryDatatype");
            c.AddField("run",                       "run");
         }
    }
}
