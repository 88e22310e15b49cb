/*
 * Adapts a HID card reader to the MsrDeviceDriverBase model. A swipe becomes a one-way card-read
 * event, or during a payment an authorize request whose answer comes back through
 * ProcessHostResponse. BeginPayment resets the per-payment flags, and DeviceAttached and
 * DeviceDetached add and remove the swipe handler. An optional informational card-read step can
 * change the tender amount before authorization is raised. Key exchange and signature capture are
 * not offered.
 */
using System;
using MsrLib;
using MsrLib.Logging;

namespace SimpleMsrLib {
  /// <summary>
  /// Device driver interface to a wedge card reader over HID
  /// </summary>
  class SimpleMsrDevice : MsrDeviceDriverBase {
    /// <summary>
    /// _inPayment spans BeginPayment to ProcessHostResponse or CancelPayment. _requestedRead marks
    /// a RequestRead still waiting for a swipe outside a payment.
    /// </summary>
    bool _inPayment, _requestedRead;
    /// <summary>
    /// Set on a payment's first swipe, so later swipes are ignored until BeginPayment clears it.
    /// </summary>
    bool _requestedAuthorize;

    HidCardReader dev;
    public SimpleMsrDevice(HidCardReader dev, MsrDeviceCreateParams cp)
      : base(cp) {
      this.dev = dev;
      dev.Owner = this;
      dev.ReaderRemoved += dev_ReaderRemoved;
    }

    void dev_ReaderRemoved(object sender, EventArgs e) {
      OnDeviceRemoved();
    }

    PaymentOptions trans;
    /// <summary>
    /// Marks the driver busy and starts a fresh PaymentState whose final amount begins as the
    /// tender amount. The options are kept so swipes and callbacks can read and update
    /// TenderAmount.
    /// </summary>
    public override PaymentState BeginPayment(PaymentOptions trans) {
      this.SetStateBusy();
      _inPayment = true;
      _requestedRead = _requestedAuthorize = false;
      _paymentState = new PaymentState() {
        PaymentMode = trans.PaymentMode,
        FinalPaymentAmount = trans.TenderAmount, // disclaimer: may change
      };
      this.trans = trans;
      return _paymentState;
    }

    PaymentState _paymentState;
    public override void CancelPayment() {
      this._inPayment = false;
      this.SetStateIdle();
    }

    public override void RequestRead(CardReadOptions options) {
      _requestedRead = true;
      SetStateBusy();
    }

    public override void CancelRequestRead() {
    }

    /// <summary>
    /// Ends the payment, copies the host's approval into the payment state, raises the
    /// payment-complete event and goes idle. It returns Success whatever the approval.
    /// </summary>
    public override HostResponseStatus ProcessHostResponse(
      HostResponseData result) {
      _inPayment = false;
      _paymentState.ApprovedAmount = result.ApprovedAmount;
      _paymentState.ApprovalCode = result.ApprovalCode;
      var fields = new MsrOperationEventFields();
      MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState,
        fields);
      OnOperationEvent(fields);
      SetStateIdle();
      return HostResponseStatus.Success;
    }

    public override MsrDeviceFeatureStatus IsFeatureSupported(
      MsrDeviceFeature feature) {
      switch (feature) {
        case MsrDeviceFeature.SigCap:
          return MsrDeviceFeatureStatus.NotSupported;
        case MsrDeviceFeature.UnsolicitedReads:
          return MsrDeviceFeatureStatus.Supported;
        default:
          return MsrDeviceFeatureStatus.Unknown;
      }
    }

    public override string DevicePath {
      get { return dev.HidDevice.DevicePath; }
    }

    public override void PreInitialize() {
    }

    public override void GetIdentity(MsrDeviceProperties identity) {
      identity.Driver = "simple";
      identity.AppSerialNumber = dev.GetSerialNumber();
    }

    public override void Initialize(bool laneOpen) {
    }

    public override bool KeysNeeded {
      get { return false; }
    }

    public override bool LoadKeys(HostResponseData result) {
      throw new NotSupportedException();
    }

    public override bool BeginKeyExchange(bool force) {
      return false;
    }

    /// <summary>
    /// The swipe handler is attached only while the device is attached.
    /// </summary>
    public override void DeviceAttached() {
      dev.CardSwiped += dev_CardSwiped;
      base.DeviceAttached();
    }

    public override void DeviceDetached() {
      dev.CardSwiped -= dev_CardSwiped;
      base.DeviceDetached();
    }

    /// <summary>
    /// Reads _inPayment once, so one swipe is handled wholly as a payment or wholly as a plain
    /// read.
    /// </summary>
    void dev_CardSwiped(object sender, CardSwipedEventArgs e) {
      bool inPayment = _inPayment;
      var fields = new MsrOperationEventFields();
      if (inPayment) {
        if (_requestedAuthorize)
          return;
        _requestedAuthorize = true;
        fields.EventType = MsrEventType.Authorize;
        fields.NotificationType = MsrEventNotificationType.ResponseRequired;
        fields.TransactionAmount = trans.TenderAmount;
      }
      else {
        fields.EventType = MsrEventType.CardRead;
        fields.NotificationType = MsrEventNotificationType.OneWay;
      }
      fields.Encrypted = e.Encrypted;
      // AES and TripleDES map to "aes" and "tdes"; any other mode is sent as its enum name.
      if (e.Encrypted) {
        switch (e.EncryptionMode) {
          case EncryptionMode.AES:
            fields.EncryptionMode = "aes";
            break;
          case EncryptionMode.TripleDES:
            fields.EncryptionMode = "tdes";
            break;
          default:
            fields.EncryptionMode = e.EncryptionMode.ToString();
            break;
        }
      }
      fields.AvsStreet = e.AvsStreet;
      fields.AvsZip = e.AvsZip;
      // Manual input marks the event manual and, in a payment, the entry keyed; otherwise a
      // payment entry counts as swiped.
      if (e.IsManualInput) {
        fields.EntryMode = EntryMode.Manual;
        if (inPayment) {
          _paymentState.CardEntryMode = CardEntryMode.keyed;
        }
      }
      else if (inPayment) {
        _paymentState.CardEntryMode = CardEntryMode.swiped;
      }
      fields.TrackKsn = e.Ksn;
      if (e.Track1 != null) {
        fields.Track1 = (SecretString)System.Text.Encoding.ASCII.GetBytes(e.Track1);
      }
      fields.Track1Encrypted = e.Track1Encrypted;
      fields.Track1Masked = e.Track1Masked;
      fields.Track1PlaintextLength = e.Track1PlaintextLength;
      if (e.Track2 != null) {
        fields.Track2 = (SecretString)System.Text.Encoding.ASCII.GetBytes(e.Track2);
      }
      fields.Track2Encrypted = e.Track2Encrypted;
      fields.Track2Masked = e.Track2Masked;
      fields.Track2PlaintextLength = e.Track2PlaintextLength;
      fields.Track3 = e.Track3;
      fields.TrackBothEncrypted = e.TrackBothEncrypted;
      // With EnableCardReadEvent, the Authorize values set above are replaced by an informational
      // CardRead, and authorization waits for cb_EventComplete.
      if (inPayment && trans.EnableCardReadEvent) {
        RaisePaymentCardReadEvent(fields);
      }
      else {
        this.OnOperationEvent(fields);
      }
      // Only a swipe outside a payment answers a pending RequestRead and returns to idle.
      if (!inPayment && _requestedRead) {
        _requestedRead = false;
        SetStateIdle();
      }
    }

    /// <summary>
    /// The callbacks carry the fields as UserData, so cb_EventComplete can reuse the same object.
    /// </summary>
    void RaisePaymentCardReadEvent(MsrOperationEventFields f) {
      var cb = new CardReadEventCallbacks(CurrentOperation, logShim);
      cb.UserData = f;
      cb.EventComplete += cb_EventComplete;
      f.EventCallbacks = cb;
      f.EventType = MsrEventType.CardRead;
      f.NotificationType = MsrEventNotificationType.Informational;
      this.OnOperationEvent(f);
    }

    /// <summary>
    /// Any state but Complete ends here with no authorize. A new nonzero tender amount that differs
    /// replaces both trans and the final amount, so 10.00 becoming 12.50 sends Authorize for 12.50.
    /// </summary>
    void cb_EventComplete(MsrEventInternalCallbacks obj) {
      CardReadEventCallbacks cb = (CardReadEventCallbacks)obj;
      if (cb.EventState != MsrEventState.Complete) {
        return;
      }
      PaymentOptions newOptions = cb.NewPaymentOptions;
      if (newOptions != null && newOptions.TenderAmount != 0.0m &&
        newOptions.TenderAmount != trans.TenderAmount) {
        LogMessage(MsrLogLevel.Verbose, "Updating tender amount to {0:C}", newOptions.TenderAmount);
        _paymentState.FinalPaymentAmount = trans.TenderAmount = newOptions.TenderAmount;
      }

      var f = (MsrOperationEventFields)cb.UserData;
      f.EventCallbacks = null;
      f.EventType = MsrEventType.Authorize;
      f.NotificationType = MsrEventNotificationType.ResponseRequired;
      f.TransactionAmount = trans.TenderAmount;
      this.OnOperationEvent(f);
    }

    public override void Dispose() {
      dev.Dispose();
      base.Dispose();
    }
  }
}
