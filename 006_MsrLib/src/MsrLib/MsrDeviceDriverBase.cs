namespace MsrLib
{
    using System;
    using System.Threading;
    using Logging;

    /// <summary>
    /// Common part of the device drivers. It keeps the current operation, routes the driver's
    /// events to it, and answers the generic device Ioctls. Everything device-specific is left to
    /// the derived driver.
    /// </summary>
    internal abstract class MsrDeviceDriverBase : IMsrDeviceDriver
    {
        // Generic device Ioctls: (driverType << 22) | (objectType << 16) | (function << 2) | direction
        protected const int IOCTL_DEVICE_SET_MERCHANT_ID = 0x0001001E;
        protected const int IOCTL_DEVICE_SET_TERMINAL_ID = 0x00010022;
        protected const int IOCTL_DEVICE_ACTIVATE_EXT_PROTECTION = 0x00010026;
        protected const int IOCTL_DEVICE_ACTIVATE_P2PE_OLD = unchecked((int)0x8001800C);

        // Flags taken by the offline-cycle Ioctl
        protected const int IOCTL_OFFLINE_CYCLE_CLOSE = 1;
        protected const int IOCTL_OFFLINE_CYCLE_OPEN = 2;

        protected static readonly CardReadOptions NullCardReadOptions = new CardReadOptions();

        protected readonly LogShim logShim;
        protected readonly MsrLibKernelImpl _kernel;
        protected HostSupportInternal _hostSupport;
        protected LocalStorageHelper lsh;
        protected bool _laneOpen;

        private readonly object _syncRoot = new object();
        private IMsrDeviceInstanceInternal _deviceInstance;
        private MsrDeviceOperationBase _currentOperation;
        private bool _deviceRemoved;

        public event EventHandler<MsrEventArgs> AsyncEvent;
        public event EventHandler DeviceRemoved;

        protected MsrDeviceDriverBase(MsrDeviceCreateParams cp)
        {
            _kernel = cp.Kernel;
            logShim = new LogShim(cp.Logger);
        }

        public string TerminalId { get; set; }
        public string MerchantId { get; set; }

        public bool WasDeviceRemoved
        {
            get { return _deviceRemoved; }
        }

        public MsrDeviceOperationBase CurrentOperation
        {
            get { return _currentOperation; }
        }

        /// <summary>
        /// Reads give the shim, never null, so drivers can log before a target is set.
        /// </summary>
        public IMsrLogger LogTarget
        {
            get { return logShim; }
            set { logShim._logTarget = value; }
        }

        public IMsrDeviceInstanceInternal DeviceInstance
        {
            get { return _deviceInstance; }
        }

        public MsrDeviceLane Lane
        {
            get { return _deviceInstance == null ? null : _deviceInstance.Lane; }
        }

        public HostSupportInternal HostSupport
        {
            get { return _hostSupport; }
            set { _hostSupport = value; }
        }

        public LocalStorageHelper LocalStorageHelper
        {
            get { return lsh; }
            set { lsh = value; }
        }

        public void LogMessage(MsrLogLevel level, string message)
        {
            logShim.LogMessage(level, message);
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            logShim.LogMessage(level, format, args);
        }

        public bool WillLog(MsrLogLevel level)
        {
            return logShim.WillLog(level);
        }

        #region Operations

        /// <summary>
        /// The operation stays current until its device side completes; then it is cleared and
        /// AfterCurrentOperationCompleted runs.
        /// </summary>
        protected void SetCurrentOperation(MsrDeviceOperationBase op)
        {
            _currentOperation = op;
            op.AsyncOperationCompleted += CurrentOperation_AsyncOperationCompleted;
        }

        private void CurrentOperation_AsyncOperationCompleted(object sender, EventArgs e)
        {
            MsrDeviceOperationBase op = (MsrDeviceOperationBase)sender;
            if (Interlocked.CompareExchange(ref _currentOperation, null, op) == op)
            {
                AfterCurrentOperationCompleted(op);
            }
        }

        protected virtual void AfterCurrentOperationCompleted(IMsrOperation operation)
        {
        }

        protected void SetStateBusy()
        {
            LogMessage(MsrLogLevel.Debug3, "Device busy");
        }

        /// <summary>
        /// The device has finished what it was doing, so the current operation's device side is over.
        /// </summary>
        protected virtual void SetStateIdle()
        {
            MsrDeviceOperationBase op = CurrentOperation;
            if (op != null)
            {
                op.PostDeviceIdle();
            }
        }

        /// <summary>
        /// Goes to the current operation; with none, it is an unsolicited event of the device.
        /// </summary>
        protected virtual void OnOperationEvent(MsrOperationEventFields f)
        {
            MsrDeviceOperationBase op = CurrentOperation;
            if (op != null)
            {
                op.PostAsyncEvent(f);
                return;
            }
            EventHandler<MsrEventArgs> h = AsyncEvent;
            if (h != null)
            {
                h(this, MsrEventArgs.Create(f));
            }
        }

        protected virtual void OnInput(MsrInputEventFields f)
        {
            OnInput(MsrInputEventArgs.Create(f));
        }

        protected void OnInput(MsrInputEventArgs e)
        {
            MsrDeviceOperationBase op = CurrentOperation;
            if (op == null)
            {
                LogMessage(MsrLogLevel.Warning, "Input event {0} dropped, no operation in progress", e.EventType);
                return;
            }
            op.PostInputEvent(e);
        }

        /// <summary>
        /// Reported once; the current operation fails with DeviceRemoved.
        /// </summary>
        protected virtual void OnDeviceRemoved()
        {
            lock (_syncRoot)
            {
                if (_deviceRemoved)
                {
                    return;
                }
                _deviceRemoved = true;
            }
            MsrDeviceOperationBase op = CurrentOperation;
            if (op != null)
            {
                op.DeviceRemoved();
            }
            EventHandler h = DeviceRemoved;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        protected virtual MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions options)
        {
            return new MsrDevicePaymentOperation(options, this);
        }

        public IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentInfo)
        {
            MsrDevicePaymentOperation op = CreatePaymentOperation(paymentInfo);
            SetCurrentOperation(op);
            return op;
        }

        public virtual IMsrKeyExchangeOperation OpenKeyExchangeOperation()
        {
            throw new NotSupportedException("Key exchange runs inside a payment operation");
        }

        public virtual IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options)
        {
            throw new NotSupportedException("Signature capture is not supported by this device");
        }

        public virtual IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options)
        {
            MsrDeviceCardReadOperation op = new MsrDeviceCardReadOperation(options, this);
            SetCurrentOperation(op);
            return op;
        }

        public virtual IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            throw new NotSupportedException("User input is not supported by this device");
        }

        #endregion Operations

        #region Device

        public abstract string DevicePath { get; }
        public abstract void PreInitialize();
        public abstract void GetIdentity(MsrDeviceProperties identity);
        public abstract void Initialize(bool laneOpen);
        public abstract MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature);

        public virtual MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider)
        {
            return new MsrDeviceAttribute[0];
        }

        public void SetLaneOpen(bool laneOpen)
        {
            _laneOpen = laneOpen;
            OnLaneOpenChanged(laneOpen);
        }

        protected virtual void OnLaneOpenChanged(bool laneOpen)
        {
        }

        public void DeviceAttaching(IMsrDeviceInstanceInternal deviceInstance)
        {
            _deviceInstance = deviceInstance;
        }

        public virtual void DeviceAttached()
        {
        }

        public virtual void DeviceDetached()
        {
        }

        public virtual object GetInterface(Type t)
        {
            return t.IsInstanceOfType(this) ? this : null;
        }

        /// <summary>
        /// Handles the generic device codes; a driver passes on the codes it does not know.
        /// </summary>
        public virtual object Ioctl(int code, object arg)
        {
            switch (code)
            {
                case IOCTL_DEVICE_SET_MERCHANT_ID:
                    MerchantId = (string)arg;
                    return null;

                case IOCTL_DEVICE_SET_TERMINAL_ID:
                    TerminalId = (string)arg;
                    return null;

                default:
                    throw new NotSupportedException("Unsupported Ioctl code 0x" + code.ToString("X8"));
            }
        }

        public virtual void Reboot()
        {
            throw new NotSupportedException("Reboot is not supported by this device");
        }

        public virtual void Poke()
        {
        }

        public virtual string GetMacTerminalId()
        {
            return TerminalId;
        }

        public virtual void Dispose()
        {
        }

        #endregion Device

        #region Payment and keys

        public abstract PaymentState BeginPayment(PaymentOptions trans);
        public abstract void CancelPayment();
        public abstract void RequestRead(CardReadOptions options);
        public abstract void CancelRequestRead();
        public abstract HostResponseStatus ProcessHostResponse(HostResponseData result);

        public abstract bool KeysNeeded { get; }
        public abstract bool LoadKeys(HostResponseData result);
        public abstract bool BeginKeyExchange(bool force);

        #endregion Payment and keys
    }
}
