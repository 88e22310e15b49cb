/*
 * Field container with no behavior of its own: it pairs a HostResponseData with a request id,
 * token details, an optional balance, a masked account number, currency and rate text, card
 * details and a host error code.
 */
using System;
using MsrLib;

namespace WelsaLor
{
  public class FigaroAuthorizeResponseData
  {
    public HostResponseData HostResponseData;

    public string RequestId;

    public string token { get; set; }
    public string tokenExpirationDate { get; set; }
    /// <summary>
    /// Nullable, so a missing balance stays distinct from a zero balance.
    /// </summary>
    public decimal? AccountBalance;
    public String accountNumberMasked { get; set; }
    public string exchangeRate;
    public string foreignCurrency;
    public string foreignCurrencyAlpha;
    public string foreignAmount;

    public string margin;
    public bool useDCC;
    public string receiptMessage;
    public string cardIssuerName { get; set; }
    public string expiryDate { get; set; }
    public string chipData { get; set; }
    public string HostErrorCode;
    /// <summary>
    /// The AVS and CV fields are internal, so only this assembly can read or set them.
    /// </summary>
    internal string AvsCode;
    internal string CvCode;
    internal string AvsCodeRaw;
    internal string CvCodeRaw;
  }
}
