/*
 * Turns chip (EMV) replies from an RBA payment terminal into operation events, answers host
 * decisions, and exposes device identity, attributes, forms and receipt text. A 33.03 reply is
 * parsed and, if tags are missing, topped up through RetrieveEmvTags before Got3303Data raises an
 * Authorize event, or first starts the QuickChip path that defers authorization. A 33.05 reply
 * goes through Got3305Data, which maps the confirmation and error codes to complete, refund,
 * cancel or fallback handling. PaymentComplete later sends the host decision back as a 50.x
 * message. emvp_03, emvp_05 and emvp_10 are shared parser fields; emvp_10 is cleared at each
 * handoff so its tags merge into one result only.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Globalization;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using MsrLib.Rba;
using MsrLib.Logging;
using System.Collections.Generic;

namespace ObviRia {
  internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice {
    /// <summary>
    /// Passing null makes a fresh fields object. FillPaymentCancelEventFields runs first and
    /// ErrorMessage is set after it, so the given message replaces any message the fill may have
    /// put there.
    /// </summary>
    private MsrOperationEventFields CreateCancelResult(MsrOperationEventFields f, PaymentCancelReason reason, string errorMessage) {
      if (f == null) {
        f = new MsrOperationEventFields();
      }
      MsrEventUtil.FillPaymentCancelEventFields(logShim, this._paymentState, f, reason);
      f.ErrorMessage = errorMessage;
      return f;
    }

    /// <summary>
    /// The parser is created on first use and kept. A message that fails to parse returns at once
    /// and raises no event.
    /// </summary>
    private void Handle3303Message(string message) {
      if (this.emvp_03 == null) {
        this.emvp_03 = new RbaChipDataParser(this.log);
      }
      if (!this.emvp_03.ParseTagDataMessage(message))
        return;
      if (this._inheritChipData != null) {
        this.emvp_03.InheritChipData(this._inheritChipData);
      }
      {
        // Only these three tags are checked here. emvp_10 is cleared before any retrieval, so
        // Got3303Data merges only tags fetched for this message and never tags left from an
        // earlier one.
        int[] missingTags;
        missingTags = this.emvp_03.GetMissingTags(new int[] {
        MsrLib.ChipTags.TransactionCurrencyExponent,
        MsrLib.ChipTags.CardholderName,
        MsrLib.ChipTags.CardholderNameExtended
      });
        this.emvp_10 = null;
        if (missingTags.Length > 0) {
          this.RetrieveEmvTags(missingTags, Emv3310Reason.Handle3303);
        } else {
          this.Got3303Data();
        }
      }
    }

    /// <summary>
    /// Merges the 33.03 tags with any tags fetched into emvp_10, then clears emvp_10 so they are
    /// not merged a second time.
    /// </summary>
    private void Got3303Data() {
      List<ChipDataElement> lst = this.emvp_03.GetChipDataElements();
      if (this.emvp_10 != null) {
        lst.AddRange(this.emvp_10.GetChipDataElements());
        this.emvp_10 = null;
      }
      ChipData cd = new ChipData(lst);
      // QuickChip is considered only when QuickChip AIDs are configured. If the card qualifies,
      // the chip data is kept in _quickchipChipData, QuickChipProcessing is set and the method
      // returns before raising any event. Handle3305Message then raises the deferred Authorize
      // from the stored data.
      if (this.rbacfg_quickchip_aids != null) {
        if (this.ShouldAllowQuickChip(cd)) {
          this._quickchipChipData = cd;
          this._paymentState.QuickChipProcessing = true;
          this.log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug3, "Sending 'Could Not Go Online' for QuickChip");
          List<ChipDataElement> elems = new List<ChipDataElement>();
          elems.Add(new ChipDataElement(RbaChipDataParser.ChipTag_Rba_HostResponseAvailable, new byte[] {
            0x30
          }));
          elems.Add(new ChipDataElement(MsrLib.ChipTags.AuthorisationResponseCode, new byte[] { 0x5A, 0x33 }));
          StringBuilder sb1 = new StringBuilder();
          // The 33.04 message is the header, a field separator, then the two tags in RBA chip
          // format. A send failure throws here, while a failed 33.09 below only calls AbortRead.
          sb1.Append("33.04.0000\u001C").Append(RbaChipDataFormatter.FormatChipData(elems));
          if (!this.SendMessage(sb1.ToString())) {
            this.ThrowLastError("SendMessage(33.04)");
          }
          this.DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", "Please wait..."));
          return;
        } else {
          // Cancels QuickChip on the device. The method then carries on down the normal authorize
          // path with the same chip data.
          if (!this.SendMessage("33.09.0000\u001CG\u001C\u001C")) {
            AbortRead("Error sending 33.09 message", MsrOperationResult.DriverError);
          }
          this.log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug3, "Canceling quick-chip");
        }
      }

      MsrOperationEventFields f = new MsrOperationEventFields();
      f.ChipMode = true;
      f.ChipData = cd;
      f.EventType = MsrEventType.Authorize;
      f.EntryMode = EntryMode.ICC;
      f.NotificationType = MsrEventNotificationType.ResponseRequired;
      // A false result means FillInputEventFromChipData hit an error, so no event is raised.
      if (!this.FillInputEventFromChipData(f, f.ChipData))
        return; // an error occurred
      // && binds tighter than ||, so this reads (PIN block present and online PIN counts as debit)
      // or (the AID counts as debit). A debit AID alone is enough, with or without a PIN block.
      if (f.PinBlock != null && this.ShouldTreatOnlinePinAsDebit() || this.ShouldTreatAidAsDebit(cd)) {
        this.log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Setting card type to 'debit'");
        f.CardType = "debit";
      }
      this.ProcessBeforeAuthorize(f);
      // The abort check comes after the event is built and before it is raised, so an abort during
      // chip handling drops the Authorize event.
      if (this.CheckAborted("Got3303Data"))
        return;
      this.OnOperationEvent(f);
    }

    private void SetFallbackMode(FallbackMode mode) {
      if (WillLog(MsrLogLevel.Debug3)) {
        LogMessage(MsrLogLevel.Debug3, "Setting fallback mode to {0}", mode.ToString());
      }
      // A single assignment keeps _msrFallback and the payment state's FallbackReason equal.
      _paymentState.FallbackReason = this._msrFallback = mode;
    }

    private void TemporarilyDisableContactless() {
      // The flag records that contactless must be turned back on later. The device variable is
      // then set to "0".
      _restoreClessMode = true;
      SetVariable(false, RbaVar_ContactlessMode, "0");
    }

    private void RestartCurrentTransaction() {
      DoBeginPayment(_paymentOptions);
    }

    /// <summary>
    /// Contactless is turned off only if a contactless mode is set. Prompt 311 is recorded in
    /// _restorePrompts and overridden with the EMV insert text. The transaction is then restarted
    /// with the same _paymentOptions.
    /// </summary>
    private void StartFallbackProcessing() {
      if (_clessMode != null) {
        TemporarilyDisableContactless();
      }
      _restorePrompts.Add("311");
      UpdateFormElements(
          new FormTextOverride("PROMPT311", PromptTiming.EmvInsert));
      RestartCurrentTransaction();
    }

    private void Handle3305Message(string message) {
      // On the QuickChip path the 33.05 reply is not parsed. The terminal beeps every two seconds
      // until the card is removed, then the Authorize event is built from the chip data stored by
      // Got3303Data.
      if (this._paymentState.QuickChipProcessing) {
        this.DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", "Please Remove Card"));
        while (this.QueryChipCardInserted()) {
          this.IoctlRbaBeep("33");
          Thread.Sleep(2000);
        }
        this.DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", "Authorizing. Please wait..."));
        MsrOperationEventFields f = new MsrOperationEventFields();
        f.ChipMode = true;
        f.ChipData = this._quickchipChipData;
        f.EventType = MsrEventType.Authorize;
        f.EntryMode = EntryMode.ICC;
        f.NotificationType = MsrEventNotificationType.ResponseRequired;
        if (!this.FillInputEventFromChipData(f, f.ChipData))
          return; // an error occurred
        // Same debit rule as Got3303Data, applied to the stored QuickChip data.
        if (f.PinBlock != null && this.ShouldTreatOnlinePinAsDebit() || this.ShouldTreatAidAsDebit(this._quickchipChipData)) {
          this.log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Setting card type to 'debit'");
          f.CardType = "debit";
        }
        this.ProcessBeforeAuthorize(f);
        this.OnOperationEvent(f);
        return;
      }
      if (this.emvp_05 == null) {
        this.emvp_05 = new RbaChipDataParser(this.log);
      }
      if (!this.emvp_05.ParseTagDataMessage(message))
        return;
      if (this._inheritChipData != null) {
        this.emvp_05.InheritChipData(this._inheritChipData);
      }
      {
        int[] compat = new int[] {
        MsrLib.ChipTags.ApplicationIdentifierAIDcard,
        MsrLib.ChipTags.ApplicationLabel,
        MsrLib.ChipTags.CardholderName,
        MsrLib.ChipTags.IssuerCountryCode,
        MsrLib.ChipTags.LanguagePreference,
        MsrLib.ChipTags.ServiceCode,
        MsrLib.ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber,
        MsrLib.ChipTags.TransactionCurrencyExponent,
        MsrLib.ChipTags.AmountAuthorisedNumeric,
        MsrLib.ChipTags.ApplicationUsageControl,
        MsrLib.ChipTags.CardholderNameExtended,
        MsrLib.ChipTags.IssuerCodeTableIndex,
        MsrLib.ChipTags.ApplicationPreferredName,
        MsrLib.ChipTags.TerminalCountryCode,
        MsrLib.ChipTags.TerminalFloorLimit,
        MsrLib.ChipTags.InterfaceDeviceIFDSerialNumber
      };
        // Retrieval runs only when some, but not all, of the sixteen tags are missing. If none are
        // missing, or all sixteen are, Got3305Data runs at once on what was parsed.
        int[] missingTags = this.emvp_05.GetMissingTags(compat);
        this.emvp_10 = null;
        if (missingTags.Length > 0 && missingTags.Length < compat.Length) {
          this.RetrieveEmvTags(missingTags, Emv3310Reason.Handle3305);
        } else {
          this.Got3305Data();
        }
      }
    }

    /// <summary>
    /// The event starts as one-way. Only the refund case with emvRefundSendsAuthorize turns it into
    /// an Authorize that needs a response.
    /// </summary>
    private void Got3305Data() {
      List<ChipDataElement> lst = this.emvp_05.GetChipDataElements();
      if (this.emvp_10 != null) {
        lst.AddRange(this.emvp_10.GetChipDataElements());
        this.emvp_10 = null;
      }
      ChipData cd = new ChipData(lst);
      MsrOperationEventFields f = new MsrOperationEventFields();
      f.NotificationType = MsrEventNotificationType.OneWay;
      f.ChipMode = true;
      f.ChipData = cd;
      if (!this.FillInputEventFromChipData(f, f.ChipData))
        return; // an error occurred
      // Completion code
      string cc = cd.GetStringValue(RbaChipDataParser.ChipTag_Rba_ConfirmationResponseCode);
      string err = cd.GetStringValue(RbaChipDataParser.ChipTag_Rba_ErrorResponseCode);
      bool verifyCvm = false;
      // _forceFallback treats every error as "CDIV". For example, with err "CDIV" and _wentOnline
      // set, subError becomes "CDIVX" and the payment is canceled as a chip problem, with no
      // fallback.
      string subError = (_forceFallback) ? "CDIV" : err;
      if (_wentOnline && subError == "CDIV") {
        // We went online and we should not have. Cancel this transaction.
        subError = "CDIVX";
      }
      // The first character of the confirmation code picks the case. Only 'A' turns on the
      // signature check after the event.
      switch (cc[0]) {
      case '\u0041': // 'A'
        f.EntryMode = EntryMode.ICC;
        MsrEventUtil.FillPaymentCompleteEventFields(logShim, this._paymentState, f);
        verifyCvm = true;
        break;
      case '\u0043': // 'C'
        if (MsrLibConfig.GetBoolSetting(_kernel, "emvRefundSendsAuthorize", false)) {
          // Some hosts implement EMV refunds as PC_AUTHORIZE
          f.EventType = MsrEventType.Authorize;
          f.NotificationType = MsrEventNotificationType.ResponseRequired;
        }
        else {
          // Default driver behavior uses one-way PC_REFUND_COMPLETE
          MsrEventUtil.FillPaymentCompleteEventFields(logShim, this._paymentState, f);
        }
        f.EntryMode = EntryMode.ICC;
        // The refund amount is taken from the tender amount in the payment options, not from the
        // chip data.
        f.TransactionAmount = this._paymentOptions.TenderAmount;
        break;
      case '\u0044': // 'D'
        MsrEventUtil.FillPaymentCancelEventFields(logShim, this._paymentState, f, PaymentCancelReason.ChipDeclined);
        break;
      case '\u0045': // 'E'
        switch(subError) {
        // The fallback cases return before OnOperationEvent, so no event is raised for this reply.
        // The next step is chosen through _cardRemovalAction or _hardResetAction.
        case "CDIV":
          LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}, going to technical fallback mode", err);
          this.SetFallbackMode(FallbackMode.Technical);
          this._cardRemovalAction = CardRemovalAction.StartFallback;
          return;
        case "CDIVN":
          LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}", err);
          this.SetFallbackMode(FallbackMode.Technical);
          // With WaitForReset or GotoAdvertising, fallback starts when the card is removed.
          // Otherwise card removal is ignored and fallback starts on hard reset.
          if (rbacfg_PostTransactionBehavior == PostTransactionBehavior.WaitForReset ||
              rbacfg_PostTransactionBehavior == PostTransactionBehavior.GotoAdvertising) {
            this._cardRemovalAction = CardRemovalAction.StartFallback;
          } else {
            this._cardRemovalAction = CardRemovalAction.Ignore;
            this._hardResetAction = HardResetAction.StartFallback;
          }
          return;
        case "CABLK":
          f = CreateCancelResult(f, PaymentCancelReason.AppBlocked, err + " (App blocked)");
          break;
        case "CAN":
          f = CreateCancelResult(f, PaymentCancelReason.UserCancel, err + " (User canceled)");
          break;
        case "CDIVX":
          LogMessage(MsrLogLevel.Warning, "Got EMV failure with code {0} post-authorization, failing transaction", err);
          f = CreateCancelResult(f, PaymentCancelReason.ChipProblem, err + " (Chip problem)");
          break;
        case "CNSUP":
          LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}, going to brand-not-present fallback mode", err);
          this.SetFallbackMode(FallbackMode.BrandNotPresent);
          // Card removal starts fallback only if Suppress1401 is set together with a WaitForReset
          // or GotoAdvertising behaviour, or in fake transaction mode. In every other case
          // fallback waits for hard reset.
          if ((_compatFlags & CompatFlags.Suppress1401) != 0 &&
              (rbacfg_PostTransactionBehavior == PostTransactionBehavior.WaitForReset ||
               rbacfg_PostTransactionBehavior == PostTransactionBehavior.GotoAdvertising)) {
            this._cardRemovalAction = CardRemovalAction.StartFallback;
          } else if (_fakeTransMode) {
            this._cardRemovalAction = CardRemovalAction.StartFallback;
          } else {
            this._cardRemovalAction = CardRemovalAction.Ignore;
            this._hardResetAction = HardResetAction.StartFallback;
          }
          return;
        case "UITMO":
          f = CreateCancelResult(f, PaymentCancelReason.Timeout, err + " (User input timeout)");
          break;
        case "CRPRE":
          f = CreateCancelResult(f, PaymentCancelReason.CardRemoved, err + " (Card removed prematurely)");
          break;
        // Any other error code still cancels the payment. The raw code is kept in the error
        // message with an "Unknown error" suffix.
        default:
          f = CreateCancelResult(f, PaymentCancelReason.Unknown, err + " (Unknown error)");
          break;
        } // switch
        break;
      default:
        // The whole chip data is logged Base64-encoded as TLV. AbortRead is called, and the method
        // then goes on to the event step below.
        LogMessage(MsrLogLevel.Error, "Don't know how to deal with confirmation response code! " + Convert.ToBase64String(cd.SerializeTLV()));
        this.AbortRead("Unknown response from device", MsrOperationResult.DriverError);
        break;
      }
      // Only the refund-as-authorize case reaches here with an Authorize type, so only that case
      // gets ProcessBeforeAuthorize.
      if (f.EventType == MsrEventType.Authorize) {
        this.ProcessBeforeAuthorize(f);
      }
      this.OnOperationEvent(f);
      // Runs after the event is raised, and only for approvals with signature capture enabled. A
      // missing or empty CVM Results value skips the check.
      if (verifyCvm && _sigcapEnabled) {
        byte[] b = cd.GetRawValue(MsrLib.ChipTags.CardholderVerificationMethodCVMResults);
        if (b != null && b.Length > 0) {
          // Masking with 0x3f drops the two high bits so only the CVM method code is compared. For
          // example, 0x43 & 0x3f = 0x03, which is treated as a signature.
          switch (b[0] & 0x3f) {
          case 0x03: // signature
          case 0x05: // enciphered PIN plus signature
          case 0x1e: // signature (paper)
            // When _cancelSignaturePrompt is set, the terminal's signature prompt is canceled with
            // a soft reset instead of being waited on.
            if (_cancelSignaturePrompt) {
              LogMessage(MsrLogLevel.Information, "Canceling signature prompt");
              this.SoftReset(SoftResetType.CancelSignature);
            } else {
              LogMessage(MsrLogLevel.Information, "CVM indicates signature required, waiting for signature...");
              this._cardRemovalAction = CardRemovalAction.WaitForSignature;
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// The abort helper is disposed first. A failure while disposing simobj is logged as a warning
    /// and does not propagate.
    /// </summary>
    public override void Dispose() {
      if (_abortHelper != null) {
        _abortHelper.Dispose();
      }
      try {
        this.simobj.Dispose();
      } catch (Exception ex) {
        this.log.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "simobj.Dispose() failed: {0}", ex);
      }
    }

    /// <summary>
    /// Uses the host message, or the decision text when the message is null or empty. The result is
    /// cut to KEY_LENGTH_DOUBLE characters.
    /// </summary>
    private string GetMessage(HostResponseData result) {
      StringBuilder sb = new StringBuilder();
      if (!string.IsNullOrEmpty(result.Message)) {
        sb.Append(result.Message);
      }
      else {
        sb.Append(result.Decision);
      }
      if (sb.Length > KEY_LENGTH_DOUBLE) {
        sb.Length = KEY_LENGTH_DOUBLE;
      }
      return sb.ToString();
    }

    private void RaisePaymentCompleteEvent(){
      MsrOperationEventFields f = new MsrOperationEventFields();
      MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, f);
      OnOperationEvent(f);
    }

    /// <summary>
    /// approvedAmount is written with the "N2" format of the current culture. In an en-US culture,
    /// 1234.5 becomes "1,234.50".
    /// </summary>
    private bool UpdateApprovedAmount(decimal approvedAmount) {
      if (!SetVariable(false, RbaVar_ApprovedAmount, approvedAmount.ToString("N2")))
        return false;
      return true;
    }

    /// <summary>
    /// In fake transaction mode nothing is sent to the device. The method raises the completion
    /// event and ends the device transaction.
    /// </summary>
    private void PaymentComplete(HostResponseData result) {
      if (_fakeTransMode) {
        RaisePaymentCompleteEvent();
        DeviceTransactionEnded();
        return;
      }
      // A zero approved amount leaves the device variable as it is. The update's result is not
      // checked.
      if (result.ApprovedAmount != 0m) {
        UpdateApprovedAmount(result.ApprovedAmount);
      }

      bool isDecline;
      StringBuilder sb = new StringBuilder();
      // The 50.x message is built as "50.", the last auth serial number, '0', the last transaction
      // number, then the status, the code, the date and the message.
      sb.Append("50.");
      sb.Append(last_auth_sernum);
      sb.Append('0');
      sb.Append(last_auth_transnum);
      DateTime now = result.TransactionDateTime;
      // A timestamp at or before this cutoff is replaced by the local current time. A later
      // timestamp is converted to local time.
      if (now <= new DateTime(2013, 1, 1)) {
        now = DateTime.Now;
      } else {
        now = now.ToLocalTime();
      }
      // Any decision other than "ACCEPT" counts as a decline and sends "ER" followed by six spaces
      // in place of an approval code.
      if (result.Decision != "ACCEPT") {
        isDecline = true;
        sb.Append("ER");
        sb.Append("      ");
      }
      else {
        isDecline = false;
        sb.Append("AP");
        // The approval code is always six characters. For example, "1234" becomes "1234  ",
        // "12345678" becomes "123456", and null becomes six spaces.
        string approvalCode = result.ApprovalCode ?? "      ";
        if (approvalCode.Length < 6) {
          approvalCode = approvalCode.PadRight(6);
        }
        else if (approvalCode.Length > 6) {
          approvalCode = approvalCode.Substring(0, 6);
        }
        sb.Append(approvalCode);
      }
      sb.Append(now.ToString("yyMMdd"));
      sb.Append(GetMessage(result));
      sb.Append('\u001C');
      if (!SendMessage(sb.ToString())) {
        ThrowLastError("SendMessage(50.x)");
      }
      bool suppressRemoval = false;
      if (_sigcapEnabled) {
        if (result.SuppressSignaturePrompt) {
          if (!SoftReset(SoftResetType.CancelSignature)) {
            ThrowLastError("SoftReset(CancelSignature)");
          }
        }
        else if (!isDecline) {
          // On an approval, the character at CARDS_DAT_SIGCAP_OPTION_IDX in the card type's CARDS
          // config decides this. A '1' there makes the method return right after the completion
          // event, without ending the transaction.
          string cardsCatEntry = GetCardsCatConfig(_selectedCardType);
          suppressRemoval = (cardsCatEntry[CARDS_DAT_SIGCAP_OPTION_IDX] == '1');
        }
      }
      RaisePaymentCompleteEvent();
      if (suppressRemoval) {
        return;
      }

      // A decline with no auth-complete form timer ends the transaction state at once. Every other
      // case goes through DeviceTransactionEnded.
      if (isDecline && rbacfg_AuthCompleteFormTimer == 0) {
        SetTransComplete();
        ExitTransactionState();
      }
      else {
        DeviceTransactionEnded();
      }
    }

    /// <summary>
    /// Only four-character strings are reformatted. For example, "0123" becomes "v01.23", and other
    /// lengths are returned as they are.
    /// </summary>
    private static string FormatVersion(string ver_raw) {
      if (ver_raw.Length != 4) {
        return ver_raw;
      }
      StringBuilder sb = new StringBuilder(6);
      sb.Append('v');
      sb.Append(ver_raw, 0, 2);
      sb.Append('.');
      sb.Append(ver_raw, 2, 2);
      return sb.ToString();
    }

    private MsrDeviceAttribute GetVersionAttribute(IFormatProvider fp,
        MsrDeviceAttributeType type, string value) {
      // "0000" returns null, so AddVersionAttribute leaves the attribute out.
      if (value == "0000") {
        return null;
      }
      return new MsrDeviceAttribute(type, value, FormatVersion(value));
    }

    private MsrDeviceAttribute GetIntegerAttribute(IFormatProvider fp,
                                                   MsrDeviceAttributeType type,
                                                   string value) {
      int iValue;
      // If parsing fails, a warning is logged and an attribute holding the raw string is returned
      // instead. This method never returns null.
      if (!int.TryParse(value, NumberStyles.Integer, fp, out iValue)) {
        log.LogMessage(MsrLogLevel.Warning,
          "Error processing setting {0}: Unable to interpret '{1}' as an integer", type.Key, value);
        return new MsrDeviceAttribute(type, value);
      }
      return new MsrDeviceAttribute(fp, type, iValue);
    }

    private void AddIntegerAttribute(List<MsrDeviceAttribute> lst, IFormatProvider fp, MsrDeviceAttributeType type, string value) {
      MsrDeviceAttribute attr = GetIntegerAttribute(fp, type, value);
      if (attr != null) {
        lst.Add(attr);
      }
    }

    private void AddStringAttribute(List<MsrDeviceAttribute> lst,
        IFormatProvider fp, MsrDeviceAttributeType type, string value) {
      // Empty strings add nothing.
      if (value.Length > 0) {
        MsrDeviceAttribute attr = new MsrDeviceAttribute(type, value);
        lst.Add(attr);
      }
    }

    private void AddVersionAttribute(List<MsrDeviceAttribute> lst,
        IFormatProvider fp, MsrDeviceAttributeType type, string value) {
      MsrDeviceAttribute attr = GetVersionAttribute(fp, type, value);
      if (attr != null) {
        lst.Add(attr);
      }
    }

    private void AddGenericAttribute(List<MsrDeviceAttribute> lst,
        IFormatProvider fp, MsrDeviceAttributeType type, string value,
        string textvalue) {
      MsrDeviceAttribute attr = new MsrDeviceAttribute(type, value,
        textvalue);
      lst.Add(attr);
    }

    /// <summary>
    /// The fixed unit data is split on FS_array. Field 1 supplies both the product and the "rba-"
    /// firmware type code, and field 8 the firmware version. Empty fields leave those two
    /// properties unset.
    /// </summary>
    public override void GetIdentity(MsrDeviceProperties id) {
      id.Driver = "rba";
      string raw = GetFixedUnitData();
      string[] lst = raw.Split(FS_array);
      id.AppManufacturer = lst[0];
      id.AppProduct = lst[1];
      id.AppSerialNumber = lst[UNIT_DATA_MFR_SERIAL_NUMBER];
      id.AppSerialNumber2 = lst[2];
      string prodCode = lst[1];
      if (prodCode.Length > 0) {
        id.FirmwareTypeCode = "rba-" + prodCode;
      }
      string fwVer = lst[8];
      if (fwVer.Length > 0) {
        id.FirmwareVersion = fwVer;
      }
    }

    private void ThrowLastError(string method) {
      throw new MsrFailureException(method, GetLastErrorInfo());
    }

    /// <summary>
    /// A null health-stats reply throws through ThrowLastError. The reply is split on FS_array, and
    /// each field is read by a fixed index.
    /// </summary>
    public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider fp) {
      string HealthStats= GetHealthStats();
      if (HealthStats==null) {
        ThrowLastError("GetHealthStats");
        return null;
      }
      // Remove the leading command
      HealthStats= HealthStats.Substring(3);
      string[] lst = HealthStats.Split(FS_array);
      List<MsrDeviceAttribute> result = new List<MsrDeviceAttribute>(lst.Length);
      // Any exception in this block, such as a reply with too few fields, adds an
      // "UnhandledException" status attribute. The attributes gathered before it are still
      // returned.
      try {
        AddIntegerAttribute(result, fp,
        MsrDeviceAttribute.SwipeCount, lst[0]);
        AddIntegerAttribute(result, fp,
          MsrDeviceAttribute.Track1FailCount, lst[1]);
        AddIntegerAttribute(result, fp,
          MsrDeviceAttribute.Track2FailCount, lst[2]);
        AddIntegerAttribute(result, fp,
          MsrDeviceAttribute.Track3FailCount, lst[3]);
        AddIntegerAttribute(result, fp,
          MsrDeviceAttribute.SignatureTotalCount, lst[4]);
        AddIntegerAttribute(result, fp,
          MsrDeviceAttribute.RebootCount, lst[5]);
        AddStringAttribute(result, fp,
          MsrDeviceAttribute.ProductId, lst[6]);
        AddStringAttribute(result, fp,
          MsrDeviceAttribute.SerialNumber, lst[7]);
        AddVersionAttribute(result, fp, MsrDeviceAttribute.OsVersion, lst[8]);
        {
          // Report original app version instead of VersionNumber
          // device variable.
          bool hasAppVersion = false;
          // The OriginalVersionNumber variable is tried first. If the read fails or returns an
          // empty value, the version field from the health stats is used instead.
          try {
            string appVersionString = GetVariable(
                RbaVar_OriginalVersionNumber, DefaultTimeout);
            if (!string.IsNullOrEmpty(appVersionString)) {
              AddStringAttribute(result, fp,
                  MsrDeviceAttribute.AppVersion, appVersionString);
              hasAppVersion = true;
            }
          } catch (Exception ex) {
            log.LogMessage(MsrLogLevel.Warning,
                "Unable to read OriginalVersionNumber variable: {0}", ex);
          }
          if (!hasAppVersion) {
            AddVersionAttribute(result, fp,
                MsrDeviceAttribute.AppVersion, lst[9]);
          }
        }
        AddVersionAttribute(result, fp,
          MsrDeviceAttribute.SecurityModuleVersion, lst[10]);
        AddVersionAttribute(result, fp,
          MsrDeviceAttribute.TdaVersion, lst[11]);
        AddVersionAttribute(result, fp,
          MsrDeviceAttribute.EftlVersion, lst[12]);
        AddVersionAttribute(result, fp,
          MsrDeviceAttribute.EftpVersion, lst[UNIT_DATA_MFR_SERIAL_NUMBER]);
        int iValue;
        // RAM and ROM sizes are added only when they parse as integers. The text form uses fp, so
        // "65536" shows as "65,536 KB" under an en-US provider.
        if (int.TryParse(lst[14], NumberStyles.Integer, fp, out iValue)) {
          AddGenericAttribute(result, fp, MsrDeviceAttribute.RamSize,
              lst[14], string.Format(fp, "{0:N0} KB", iValue));
        }
        if (int.TryParse(lst[15], NumberStyles.Integer, fp, out iValue)) {
          AddGenericAttribute(result, fp, MsrDeviceAttribute.RomSize,
              lst[15], string.Format(fp, "{0:N0} KB", iValue));
        }
        AddStringAttribute(result, fp, MsrDeviceAttribute.ManufactureDate, lst[16]);
        // The pen status field is skipped when it holds the unsupported marker.
        if (lst[HealthStats_PenStatus_Idx] != HealthStatus_PenStatus_Unsupported) {
          AddStringAttribute(result, fp, MsrDeviceAttribute.PenStatus, lst[HealthStats_PenStatus_Idx]);
        }
        AddStringAttribute(result, fp, MsrDeviceAttribute.AppName, lst[19]);
        AddStringAttribute(result, fp, MsrDeviceAttribute.ManufacturerName, lst[20]);
        AddVersionAttribute(result, fp, MsrDeviceAttribute.DigitizerVersion, lst[21]);
      } catch (Exception ex) {
        result.Add(new MsrDeviceAttribute(fp, MsrDeviceAttributeClass.Status,
          "UnhandledException", ex));
      }

      return result.ToArray();
    }

    /// <summary>
    /// Opening the lane goes online, enters the idle state, loads config, tries P2PE activation and
    /// notifies the session key manager, in that order. Closing the lane only goes offline.
    /// </summary>
    protected override void OnLaneOpenChanged(bool laneOpen) {
      if (laneOpen) {
        if (!SetOnline()) {
          // A SetOnline failure is tolerated only when the OnlineWithoutResponse compat flag is
          // set. Otherwise it throws.
          if ((_compatFlags & CompatFlags.OnlineWithoutResponse) != 0) {
            log.LogMessage(MsrLogLevel.Warning, "SetOnline failed.  Ignoring due to RBA version.  This may cause instability.");
          }
          else {
            ThrowLastError("SetOnline");
          }
        }
        if (!GotoIdleState(false)) {
          ThrowLastError("EnterAdvertisingMode");
        }
        LoadConfigSettings();
        AutoActivateP2PE();
        if (this._sessionKeyManager != null) {
          this._sessionKeyManager.DeviceInitialized();
        }
      } else {
        if (!SetOffline()) {
          ThrowLastError("SetOffline");
        }
      }
    }

    /// <summary>
    /// Each guard returns quietly: no OnGuard key, assumed unencrypted, encryption already enabled,
    /// or auto-activation suppressed. Any exception is logged and swallowed, so lane opening goes
    /// on.
    /// </summary>
    private void AutoActivateP2PE() {
      try {
        if (!_hasOnguardKey) {
          return;
        }
        if (_assumeUnencrypted) {
          return;
        }
        if (_didEnableEncryption) {
          return;
        }
        if (ShouldSuppressAutoP2PE()) {
          LogMessage(MsrLogLevel.Warning, "Suppressing automatic ACTIVATE_P2PE");
          return;
        }
        LogMessage(MsrLogLevel.Verbose, "Attempting to enable P2PE");
        object result = IoctlActivateP2pe(null);
        // Success is recognised only when the ioctl returns exactly the string "83.0". Any other
        // result, including null, is logged as an error.
        if ("83.0".Equals(result)) {
          LogMessage(MsrLogLevel.Information, "Successfully enabled P2PE");
        } else {
          LogMessage(MsrLogLevel.Error, "Failed to activate P2PE: result = {0}", result ?? "(null)");
        }
      }
      catch (Exception ex) {
        LogMessage(MsrLogLevel.Error, "AutoActivateP2PE(): Unhandled exception: {0}", ex);
      }
    }

    public override MsrDeviceFeatureStatus IsFeatureSupported(
        MsrDeviceFeature feature) {
      // Signature capture follows _sigcapEnabled. Unsolicited reads are never supported, card
      // reads always are, and any other feature is reported as Unknown.
      switch (feature) {
      case MsrDeviceFeature.SigCap:
        if (this._sigcapEnabled) {
          return MsrDeviceFeatureStatus.Supported;
        }
        else {
          return MsrDeviceFeatureStatus.NotSupported;
        }
      case MsrDeviceFeature.UnsolicitedReads:
        return MsrDeviceFeatureStatus.NotSupported;
      case MsrDeviceFeature.CardRead:
        return MsrDeviceFeatureStatus.Supported;
      default:
        return MsrDeviceFeatureStatus.Unknown;
      }
    }

    /// <summary>
    /// Clears the device's display contexts and queued data prior to
    /// adding the next set of receipt data with AddReceiptLine.
    /// </summary>
    public void ClearReceipt() {
      if (!SendMessage("15.8")) {
        ThrowLastError("SendMessage(15.8)");
      }
    }

    /// <summary>
    /// Add receipt text to the device.  New kernels will allow
    /// formatting tags, but you should only use this method to pass
    /// pre-formatted text.
    /// </summary>
    /// <param name="s"></param>
    public void AddReceiptLine(string s) {
      if (!SetVariable(false, RbaVar_ScrollingLine, s)) {
        ThrowLastError("SetVariable(RbaVar_ScrollingLine)");
      }
    }

    /// <summary>
    /// Performs a soft reset with the given options.
    /// </summary>
    /// <param name="type">Soft reset options to use.</param>
    /// <returns>the result of the command</returns>
    public bool SoftReset(SoftResetType type) {
      // The reset type's numeric value is added as one character. For example, a type value of 2
      // gives "15.2". Values from 0 to 9 map to a digit.
      StringBuilder sb = new StringBuilder("15.", 4);
      char typeChar = (char)('0' + (int)type);
      sb.Append(typeChar);
      return SendMessage(sb.ToString());
    }

    /// <summary>
    /// Displays the given RBA form on the device.
    /// </summary>
    /// <param name="formId">the ID of the form</param>
    /// <param name="overrides">any prompt overrides to change the form's default behavior</param>
    /// <returns>the device's response</returns>
    public bool DisplayForm2(string formId,
        params ScriptFormParameter[] overrides) {
      // A null overrides array is passed on as null, so the bare form command is sent.
      FormParameter[] parameters = null;
      if (overrides != null) {
        parameters = Array.ConvertAll(overrides,
            new Converter<ScriptFormParameter, FormParameter>(
            ScriptFormParameter.ToFormParameter));
      }
      return DisplayForm(formId, parameters);
    }

    private static string BuildDisplayFormCommand(string formId,
        params FormParameter[] overrides) {
      StringBuilder sb = new StringBuilder();
      // The command is "24.", the form ID, then a field separator before each parameter's ToString
      // text. With no parameters it is just "24." plus the form ID.
      sb.Append("24.").Append(formId);
      if (overrides != null) {
        foreach(FormParameter param in overrides) {
          sb.Append('\u001C').Append(param.ToString());
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Converts script form parameters into form parameters.
    /// </summary>
    /// <param name="overrides"></param>
    /// <returns></returns>
    private static FormParameter[] ConvertScriptFormParameters(
        params ScriptFormParameter[] overrides) {
      if (overrides == null) {
        return null;
      }
      return Array.ConvertAll(overrides,
          new Converter<ScriptFormParameter, FormParameter>(
              ScriptFormParameter.ToFormParameter));
    }

    private static string BuildDisplayFormCommand(string formId,
        params ScriptFormParameter[] overrides) {
      // parameters has the static type FormParameter[], so this call binds to the FormParameter
      // overload and does not call itself.
      FormParameter[] parameters = null;
      parameters = ConvertScriptFormParameters(overrides);
      return BuildDisplayFormCommand(formId, parameters);
    }

    /// <summary>
    /// Displays the given RBA form on the device.
    /// </summary>
    /// <param name="formId">the ID of the form</param>
    /// <param name="overrides">any prompt overrides to change the form's default behavior</param>
    /// <returns>the device's response</returns>
    public bool DisplayForm(string formId,
        params FormParameter[] overrides) {
      // A null formId throws ArgumentNullException before anything is sent.
      if (formId == null) {
        throw new ArgumentNullException("formId");
      }
      string cmd = BuildDisplayFormCommand(formId, overrides);
      return SendMessage(cmd);
    }

    public bool DisplaySignaturePrompt() {
      // "20." with nothing after it shows the signature prompt without custom text.
      return SendMessage("20.");
    }

    public bool DisplaySignaturePrompt(string prompt) {
      if (prompt == null) {
        throw new ArgumentNullException("prompt");
      }
      StringBuilder sb = new StringBuilder();
      sb.Append("20.").Append(prompt);
      return SendMessage(sb.ToString());
    }

    public void DisplayLines(int lineNumber, string[] lines) {
      // Line number 0 appends each line to the scrolling area, with null lines sent as empty
      // strings. Other numbers are one-based and passed on zero-based, so 1 becomes 0. SetVariable
      // results are not checked here.
      if (lineNumber == 0) {
        foreach (string line in lines) {
          SetVariable(false, RbaVar_ScrollingLine, line ?? "");
        }
      } else {
        DoDisplayLines(lineNumber - 1, lines);
      }
    }


    public override bool KeysNeeded {
      get {
        // Without a session key manager this is always false.
        return _sessionKeyManager != null && _sessionKeyManager.KeysNeeded;
      }
    }

    /// <summary>
    /// Without a session key manager this throws NotSupportedException. A decision other than
    /// "ACCEPT" returns false without loading any keys.
    /// </summary>
    public override bool LoadKeys(HostResponseData keyData) {
      if (_sessionKeyManager != null) {
        if (keyData.Decision != "ACCEPT")
          return false;
        return _sessionKeyManager.LoadKeys(keyData, CurrentOperation);
      } else {
        throw new NotSupportedException();
      }
    }
  } // class RbaMsrDevice

} // namespace ObviRia
