namespace MsrLib
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Logging;

    /// <summary>
    /// An operation has two ends. The device side posts events from the driver's threads until it
    /// is done (AsyncCompleted: an event marked OperationComplete, the device going idle, or its
    /// removal). The caller side runs Run, which hands the queued events to Event one at a time on
    /// the caller's thread; once the device side is done, or the caller aborted, and the queue is
    /// empty, the operation is Completed.
    /// </summary>
    internal abstract class MsrDeviceOperationBase : IMsrOperationInternal
    {
        private readonly MsrDeviceDriverBase _driver;
        private readonly object _syncRoot = new object();
        private readonly Queue<MsrOperationEventFields> _events = new Queue<MsrOperationEventFields>();
        private readonly ManualResetEvent _eventWaiting = new ManualResetEvent(false);
        private readonly ManualResetEvent _asyncCompleteSignal = new ManualResetEvent(false);
        private readonly ManualResetEvent _completeSignal = new ManualResetEvent(false);
        private readonly ManualResetEvent _abortSignal = new ManualResetEvent(false);
        private bool _asyncCompleted;
        private bool _completed;
        private bool _aborted;
        private bool _dispatching;
        private int _deviceReleased;

        public event EventHandler<MsrOperationEventArgs> AsyncEvent;
        public event EventHandler<MsrOperationEventArgs> Event;
        public event EventHandler AsyncOperationCompleted;

        protected MsrDeviceOperationBase(MsrDeviceDriverBase driver)
        {
            _driver = driver;
        }

        public abstract MsrOperationType OperationType { get; }

        protected abstract void DoBegin();

        /// <summary>
        /// Asks the device to stop; the device reports the outcome as events.
        /// </summary>
        protected abstract void RequestAbortImpl(string message);

        protected MsrDeviceDriverBase Driver
        {
            get { return _driver; }
        }

        public IMsrDeviceInstance DeviceInstance
        {
            get { return _driver.DeviceInstance; }
        }

        public WaitHandle AsyncOperationCompleteSignal
        {
            get { return _asyncCompleteSignal; }
        }

        public WaitHandle OperationCompleteSignal
        {
            get { return _completeSignal; }
        }

        public WaitHandle EventWaitingSignal
        {
            get { return _eventWaiting; }
        }

        public object Tag { get; set; }

        public bool AsyncCompleted
        {
            get { return _asyncCompleted; }
        }

        public bool Completed
        {
            get { return _completed; }
        }

        protected void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            _driver.LogMessage(level, format, args);
        }

        public void Begin()
        {
            DoBegin();
        }

        public void RequestAbort(string message)
        {
            if (!_asyncCompleted)
            {
                RequestAbortImpl(message);
            }
        }

        /// <summary>
        /// Asks the device to stop and ends the operation for the caller at once: events already
        /// queued are still handed out, later ones are dropped.
        /// </summary>
        public void Abort(string message)
        {
            RequestAbort(message);
            lock (_syncRoot)
            {
                _aborted = true;
                _abortSignal.Set();
                CheckCompleted();
            }
        }

        #region Device side

        /// <summary>
        /// Queues the event for Run and shows a preview of it to AsyncEvent at once. A response
        /// the device waits for gets its callbacks here when the driver did not give any.
        /// </summary>
        public virtual void PostAsyncEvent(MsrOperationEventFields f)
        {
            if (f.EventCallbacks == null && f.NotificationType == MsrEventNotificationType.ResponseRequired)
            {
                f.EventCallbacks = CreateEventCallbacks(f);
            }
            bool dropped;
            lock (_syncRoot)
            {
                dropped = _asyncCompleted || _aborted;
                if (!dropped)
                {
                    _events.Enqueue(f);
                    _eventWaiting.Set();
                }
            }
            if (dropped)
            {
                LogMessage(MsrLogLevel.Warning, "{0} event dropped, the operation is over", f.EventType);
                if (f.EventCallbacks != null)
                {
                    f.EventCallbacks.RaceAborted();
                }
            }
            else
            {
                EventHandler<MsrOperationEventArgs> h = AsyncEvent;
                if (h != null)
                {
                    try
                    {
                        h(this, MsrOperationEventArgs.CreatePreview(f));
                    }
                    catch (Exception ex)
                    {
                        LogMessage(MsrLogLevel.Error, "AsyncEvent handler failed: {0}", ex);
                    }
                }
            }
            if (f.OperationComplete)
            {
                SetAsyncCompleted();
            }
        }

        protected virtual MsrEventInternalCallbacks CreateEventCallbacks(MsrOperationEventFields f)
        {
            return null;
        }

        /// <summary>
        /// Legacy input events are turned into operation events.
        /// </summary>
        public virtual void PostInputEvent(MsrInputEventArgs e)
        {
            MsrOperationEventFields f = new MsrOperationEventFields();
            f.OperationType = OperationType;
            f.MagicCookie = e.MagicCookie;
            f.MsrType = e.MsrType;
            f.Track1 = e.Track1;
            f.Track2 = e.Track2;
            f.Track3 = e.Track3;
            f.Track1Masked = e.Track1Masked;
            f.Track2Masked = e.Track2Masked;
            f.Encrypted = e.Encrypted;
            f.EncryptionMode = e.EncryptionMode;
            f.Track1PlaintextLength = e.Track1PlaintextLength;
            f.Track2PlaintextLength = e.Track2PlaintextLength;
            f.Track1Encrypted = e.Track1Encrypted;
            f.Track2Encrypted = e.Track2Encrypted;
            f.TrackBothEncrypted = e.TrackBothEncrypted;
            f.TrackKsn = e.Ksn;
            f.EntryMode = e.EntryMode;
            f.AvsZip = e.AvsZip;
            f.AvsStreet = e.AvsStreet;
            f.PinKsn = e.PinKsn;
            f.PinBlock = e.PinBlock;
            f.TransactionAmount = e.TransactionAmount;
            f.ChipData = e.ChipData;
            f.CardType = e.CardType;
            f.SigCapData = e.SigCapData;
            f.CashBackAmount = e.CashBackAmount;
            f.TipAmount = e.TipAmount;
            f.MsrDeviceId = e.MsrDeviceId;
            f.ChipMode = e.ChipMode;
            f.ErrorMessage = e.ErrorMessage;
            f.FallbackReason = e.FallbackReason;
            f.Mac = e.Mac;
            f.PosSeqNum = e.PosSeqNum;
            f.AccountType = e.AccountType;
            f.IssuerScriptResults = e.IssuerScriptResults;
            f.FollowupRequired = e.FollowupRequired;
            f.HostControlData = e.HostControlData;
            f.EventCallbacks = e.EventCallbacks;
            switch (e.EventType)
            {
                case OldMsrEventType.Authorize:
                    f.EventType = MsrEventType.Authorize;
                    f.NotificationType = MsrEventNotificationType.ResponseRequired;
                    break;
                case OldMsrEventType.KeysRequired:
                    f.EventType = MsrEventType.KeyExchange;
                    f.NotificationType = MsrEventNotificationType.ResponseRequired;
                    break;
                case OldMsrEventType.PaymentComplete:
                    MsrEventUtil.FillPaymentCompleteEventFields(_driver.LogTarget, e.State, f);
                    break;
                case OldMsrEventType.PaymentCancel:
                    MsrEventUtil.FillPaymentCancelEventFields(_driver.LogTarget, e.State, f, e.PaymentCancelReason);
                    break;
                default:
                    f.EventType = MsrEventType.OperationFailed;
                    f.NotificationType = MsrEventNotificationType.OneWay;
                    f.Result = MsrOperationResult.DriverError;
                    break;
            }
            PostAsyncEvent(f);
        }

        /// <summary>
        /// The device has gone idle, so nothing more will come for this operation.
        /// </summary>
        public virtual void PostDeviceIdle()
        {
            SetAsyncCompleted();
        }

        public void DeviceRemoved()
        {
            FailOperation(MsrOperationResult.DeviceRemoved, true, "Device removed");
        }

        protected void FailOperation(MsrOperationResult result, bool complete, string message)
        {
            MsrOperationEventFields f = new MsrOperationEventFields();
            f.OperationType = OperationType;
            f.EventType = MsrEventType.OperationFailed;
            f.NotificationType = MsrEventNotificationType.OneWay;
            f.Result = result;
            f.OperationComplete = complete;
            f.ErrorMessage = message;
            PostAsyncEvent(f);
        }

        protected virtual void OnAsyncOperationCompleted()
        {
        }

        /// <summary>
        /// The device is given free before the caller can see the end, so that the caller's next
        /// operation is not refused as busy.
        /// </summary>
        private void SetAsyncCompleted()
        {
            if (Interlocked.Exchange(ref _deviceReleased, 1) != 0)
            {
                return;
            }
            try
            {
                OnAsyncOperationCompleted();
                EventHandler h = AsyncOperationCompleted;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
            finally
            {
                lock (_syncRoot)
                {
                    _asyncCompleted = true;
                    _asyncCompleteSignal.Set();
                    CheckCompleted();
                }
            }
        }

        #endregion Device side

        #region Caller side

        /// <summary>
        /// Hands queued events to Event until the operation completes, or only the next one when
        /// runToCompletion is false. A set cancel handle or the timeout (ms, -1 for none) ends the
        /// wait early.
        /// </summary>
        public MsrOperationRunResult Run(WaitHandle cancel, int timeout, bool runToCompletion)
        {
            int start = Environment.TickCount;
            WaitHandle[] handles = cancel == null
                ? new WaitHandle[] { _eventWaiting, _asyncCompleteSignal, _abortSignal }
                : new WaitHandle[] { _eventWaiting, _asyncCompleteSignal, _abortSignal, cancel };
            while (true)
            {
                if (cancel != null && cancel.WaitOne(0))
                {
                    return MsrOperationRunResult.CancelSignaled;
                }
                MsrOperationEventFields f = null;
                lock (_syncRoot)
                {
                    if (_events.Count > 0)
                    {
                        f = _events.Dequeue();
                        _dispatching = true;
                    }
                    else
                    {
                        _eventWaiting.Reset();
                        if (CheckCompleted())
                        {
                            return MsrOperationRunResult.Complete;
                        }
                    }
                }
                if (f != null)
                {
                    try
                    {
                        Dispatch(f);
                    }
                    finally
                    {
                        lock (_syncRoot)
                        {
                            _dispatching = false;
                            CheckCompleted();
                        }
                    }
                    if (!runToCompletion)
                    {
                        return MsrOperationRunResult.EventProcessed;
                    }
                    continue;
                }
                int wait = Timeout.Infinite;
                if (timeout >= 0)
                {
                    wait = timeout - (Environment.TickCount - start);
                    if (wait < 0)
                    {
                        return MsrOperationRunResult.Timeout;
                    }
                }
                int i = WaitHandle.WaitAny(handles, wait);
                if (i == WaitHandle.WaitTimeout)
                {
                    return MsrOperationRunResult.Timeout;
                }
            }
        }

        /// <summary>
        /// A response the handler left undecided is completed by default, or ended as aborted when
        /// the caller aborted the operation meanwhile; if the handler throws, it is aborted.
        /// </summary>
        private void Dispatch(MsrOperationEventFields f)
        {
            MsrOperationEventArgs e = MsrOperationEventArgs.Create(f);
            MsrEventInternalCallbacks cb = f.EventCallbacks;
            try
            {
                EventHandler<MsrOperationEventArgs> h = Event;
                if (h != null)
                {
                    h(this, e);
                }
            }
            catch (Exception ex)
            {
                if (cb != null)
                {
                    cb.DefaultAbort("Unhandled exception in event handler: " + ex.Message);
                }
                throw;
            }
            if (cb == null)
            {
                return;
            }
            lock (cb.SyncRoot)
            {
                if (!_aborted)
                {
                    cb.DefaultComplete();
                }
                else if (cb.EventState == MsrEventState.Pending)
                {
                    // The caller gave the operation up while handling this event.
                    cb.RaceAborted();
                }
            }
        }

        /// <summary>
        /// Must be called under the lock.
        /// </summary>
        private bool CheckCompleted()
        {
            if (!_completed && (_asyncCompleted || _aborted) && _events.Count == 0 && !_dispatching)
            {
                _completed = true;
                _completeSignal.Set();
            }
            return _completed;
        }

        public void Dispose()
        {
            if (!_completed)
            {
                Abort("Operation disposed");
            }
        }

        #endregion Caller side
    }
}
