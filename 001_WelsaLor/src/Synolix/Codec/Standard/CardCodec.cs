/*
 * Builds one shared StandardStructCodec for Card when the class is first used. It registers 21
 * fields in order, from accountNumber to pass, covering the account and card type, verification
 * values, expiry and start dates, PIN data, the voucher number and the plData fields. Every
 * AddField call passes the same text for both arguments.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for CardCodec.
    /// </summary>
    public static class CardCodec
    {
        public static readonly StandardStructCodec<Card> Instance;

        static CardCodec()
        {
            StandardStructCodec<Card>   c;

            // c aliases Instance; the static constructor completes all 21 registrations before
            // Instance can be read.
            c = Instance = new StandardStructCodec<Card>();
            c.AddField("accountNumber",                     "accountNumber");
            c.AddField("accountType",                       "accountType");
            c.AddField("cardType",                          "cardType");
            c.AddField("tokenSubtype",                      "tokenSubtype");
            c.AddField("subtype",                           "subtype");
            c.AddField("issuer",                            "issuer");
            c.AddField("cvIndicator",                       "cvIndicator");
            c.AddField("cvNumber",                          "cvNumber");
            c.AddField("expirationMonth",                   "expirationMonth");
            c.AddField("expirationYear",                    "expirationYear");
            c.AddField("issueNumber",                       "issueNumber");
            c.AddField("nameOnCard",                        "nameOnCard");
            c.AddField("startMonth",                        "startMonth");
            c.AddField("startYear",                         "startYear");
            c.AddField("serviceRestrictionCode",            "serviceRestrictionCode");
            c.AddField("pinKsn",                            "pinKsn");
            c.AddField("pinBlock",                          "pinBlock");
            c.AddField("voucherNumber",                     "voucherNumber");
            c.AddField("plData1",                           "plData1");
            c.AddField("plData2",                           "plData2");
            c.AddField("pass",                              "pass");
         }
    }
}
