/*
 * Builds one shared StandardStructCodec for CCAuthService when the class is first used. It
 * registers 21 fields, from transType to run, with the same text for both arguments. The names are
 * used exactly as written, including industryDatatype with a lowercase t, which
 * CCCaptureServiceCodec and CCCreditServiceCodec also register.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for CCAuthServiceCodec.
    /// </summary>
    public static class CCAuthServiceCodec
    {
        public static readonly StandardStructCodec<CCAuthService> Instance;

        static CCAuthServiceCodec()
        {
            StandardStructCodec<CCAuthService>   c;

            // c aliases the public Instance, so these registrations apply to the shared object.
            // The static constructor completes them before any reader can use Instance.
            c = Instance = new StandardStructCodec<CCAuthService>();
            // Registration runs in this order, 21 fields ending with run.
            c.AddField("transType",                 "transType");
            c.AddField("allowPartial",              "allowPartial");
            c.AddField("returnBalance",             "returnBalance");
            c.AddField("authType",                  "authType");
            c.AddField("verbalAuthCode",            "verbalAuthCode");
            c.AddField("cavv",                      "cavv");
            c.AddField("xid",                       "xid");
            c.AddField("origAuthAmount",            "origAuthAmount");
            c.AddField("enableAVS",                 "enableAVS");
            c.AddField("offline",                   "offline");
            c.AddField("offlineCode",               "offlineCode");
            c.AddField("estimated",                 "estimated");
            c.AddField("installmentNumber",         "installmentNumber");
            c.AddField("installmentCount",          "installmentCount");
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
