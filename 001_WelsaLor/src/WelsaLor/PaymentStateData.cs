/*
 * Gathers payment details across a transaction. One Update copies amount, approval code and
 * control data from a host response. The other merges card, mode, terminal and amount details from
 * a payment operation and its event. The event merge mostly copies only non-null or present
 * values, so repeated calls keep earlier data and fill in gaps as events arrive.
 */
using System;
using MsrLib;

namespace WelsaLor
{
  public class PaymentStateData
  {
    public string Language;
    public bool InteracMode;
    public PaymentMode PaymentMode;
    public string CardType;
    public string PosSeqNum;
    public bool ChipMode;
    public string EntryMode;
    public string AccountType;
    public string MaskedCardNumber;
    public string MaskedLast4Stars;
    public bool Captured;
    public string FallbackCode;
    public string ApprovalCode;
    public string IsoResponseCode;
    public decimal TipAmount;
    public decimal CashBackAmount;
    public decimal OriginalAmount;
    public decimal ApprovedAmount;
    /// <summary>
    /// Stamped with local time when the object is constructed, not when an update runs.
    /// </summary>
    public DateTime TransactionTime = DateTime.Now;
    public string RequestID;
    public string Signature;
    public decimal TotalRequestedAmount;
    public string HostControlData;
    public string HostTimestamp;

    public string TerminalId;
    public string StoreId;

    public string ProductVersion;
    public string ProductName;

    public void Update(MsrLib.HostResponseData hrd)
    {
      // A null response is ignored; otherwise all three fields are overwritten, even with null
      // values.
      if (hrd == null)
        return;
      this.ApprovedAmount = hrd.ApprovedAmount;
      this.ApprovalCode = hrd.ApprovalCode;
      this.HostControlData = hrd.HostControlData;
    }

    public void Update(MsrLib.IMsrPaymentOperation op, MsrLib.MsrOperationEventArgs e)
    {
      // Masks the card number only once, and never for card type "gc"; a null card type still
      // passes this check.
      if (string.IsNullOrEmpty(this.MaskedCardNumber) && e.CardType != "gc")
      {
        MsrLib.MsrPaymentUtil paymentUtil = new MsrLib.MsrPaymentUtil(op, e);
        this.MaskedCardNumber = paymentUtil.GetMaskedPan64();
        this.MaskedLast4Stars = paymentUtil.GetMaskedPan('*', 0, 4);
      }
      PaymentState paymentState = op.PaymentState;
      // Without a payment state, language, mode and original amount keep their earlier values.
      if (paymentState != null)
      {
        this.Language = paymentState.Language;
        this.InteracMode = paymentState.InteracMode;
        this.PaymentMode = paymentState.PaymentMode;
        this.OriginalAmount = paymentState.OriginalPaymentAmount;
      }
      if (e.TerminalId != null)
        this.TerminalId = e.TerminalId;
      if (e.TipAmount.HasValue)
        this.TipAmount = e.TipAmount.Value;
      if (e.CashBackAmount.HasValue)
        this.CashBackAmount = e.CashBackAmount.Value;
      if (e.GetFallbackReasonString() != null)
        this.FallbackCode = e.GetFallbackReasonString();
      if (e.CardType != null)
        this.CardType = e.CardType;
      if (e.PosSeqNum != null)
        this.PosSeqNum = e.PosSeqNum;
      // Copied on every call, unlike the null-guarded fields around it.
      this.ChipMode = e.ChipMode;
      if (e.EntryMode != null)
        this.EntryMode = e.EntryMode;
      // Unknown account type keeps the previous AccountType; this is the last step, so returning
      // early skips nothing else.
      if (e.AccountType == MsrLib.AccountType.Unknown)
        return;
      this.AccountType = e.GetAccountTypeString();
    }
  }
}
