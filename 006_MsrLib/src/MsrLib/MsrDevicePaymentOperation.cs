namespace MsrLib
{
    using System;

    /// <summary>
    /// A payment on the device. When the device first needs keys, the payment begins once the
    /// keys from the key-exchange event are loaded. The POS answers the Authorize event through
    /// its callbacks, which hand the host response to the driver.
    /// </summary>
    internal class MsrDevicePaymentOperation : MsrDeviceOperationBase, IMsrPaymentOperation
    {
        private readonly PaymentOptions _options;
        private PaymentState _paymentState;

        public MsrDevicePaymentOperation(PaymentOptions options, MsrDeviceDriverBase device)
            : base(device)
        {
            _options = options;
        }

        public override MsrOperationType OperationType
        {
            get { return MsrOperationType.Payment; }
        }

        public PaymentState PaymentState
        {
            get { return _paymentState; }
        }

        protected override void DoBegin()
        {
            if (Driver.KeysNeeded && Driver.BeginKeyExchange(false))
            {
                return;
            }
            _paymentState = Driver.BeginPayment(_options);
        }

        protected override void RequestAbortImpl(string message)
        {
            Driver.CancelPayment();
        }

        protected override MsrEventInternalCallbacks CreateEventCallbacks(MsrOperationEventFields f)
        {
            switch (f.EventType)
            {
                case MsrEventType.Authorize:
                    return new AuthorizeEventCallbacks(this, Driver.LogTarget, ProcessAuthResponse);
                case MsrEventType.KeyExchange:
                    return new KeyExchangeEventCallbacks(this, Driver.LogTarget, LoadKeys);
                default:
                    return base.CreateEventCallbacks(f);
            }
        }

        /// <summary>
        /// The host's answer is recorded in the payment state before the driver acts on it; the
        /// payment-complete event is reported from it.
        /// </summary>
        public virtual void ProcessAuthResponse(HostResponseData hrd)
        {
            bool approved = hrd.Decision == "ACCEPT";
            if (hrd.Offline)
            {
                _paymentState.HostAuthorizationStatus = HostAuthorizationStatus.Offline;
                _paymentState.AuthorizationStatus = approved ? AuthorizationStatus.OfflineApproval : AuthorizationStatus.OfflineDecline;
            }
            else
            {
                _paymentState.HostAuthorizationStatus = approved ? HostAuthorizationStatus.OnlineApproval : HostAuthorizationStatus.OnlineDecline;
                _paymentState.AuthorizationStatus = approved ? AuthorizationStatus.OnlineApproval : AuthorizationStatus.OnlineDecline;
            }
            HostResponseStatus status = Driver.ProcessHostResponse(hrd);
            if (status < 0)
            {
                throw new MsrFailureException("ProcessHostResponse failed: " + status);
            }
        }

        private void LoadKeys(HostResponseData hrd)
        {
            if (!Driver.LoadKeys(hrd))
            {
                FailOperation(MsrOperationResult.MacMismatch, true, "Key load failed");
            }
            else if (_paymentState == null)
            {
                _paymentState = Driver.BeginPayment(_options);
            }
        }

        /// <summary>
        /// A device goes idle after loading the keys of the key exchange too; the payment then
        /// begins, so only an idle device after BeginPayment ends the operation.
        /// </summary>
        public override void PostDeviceIdle()
        {
            if (_paymentState != null)
            {
                base.PostDeviceIdle();
            }
        }

        public virtual void CancelSignaturePrompt()
        {
            throw new NotSupportedException("This device cannot cancel the signature prompt");
        }
    }
}
