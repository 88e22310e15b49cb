using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using WelsaLor.Logging;
using WelsaLor.Util;
using System.Threading;
using MiscUtil;
using MsrLib.Logging;

namespace WelsaLor
{
    /// <summary>
    /// Maintains a connection through a linked data channel, reconnecting as needed
    /// </summary>
    internal class SynolixDataChannel : IDataChannel
    {
        private ConfigHelper _cfg;
        private WelsaLorLogger _logger;
        private DataChannelContext _ctx;
        private DataChannelMetafactory _mf;

        public string Host { get; set; }
        public string Port { get; set; }

        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// Flattens nvc into key/value pairs and drops every key whose name contains "password" in
        /// any letter case. A key with several values gives one pair per value. Example:
        /// "id"=["7"], "UserPassword"=["x"], "tag"=["a","b"] gives (id,7), (tag,a), (tag,b).
        /// </summary>
        private static KeyValuePair<string, string>[] NameValueCollectionToKeyValuePairs(NameValueCollection nvc)
        {
            List<KeyValuePair<string, string>> retval = new List<KeyValuePair<string, string>>(nvc.Count);

            foreach (string key in nvc.Keys)
            {
                // ToLowerInvariant makes the match ignore case in the same way under every
                // culture.
                string lower = key.ToLowerInvariant();
                if (lower.Contains("password"))
                    continue;
                string[] stuff = nvc.GetValues(key);
                // Grows capacity by the extra values of this key; for example, three values add
                // two slots.
                if (stuff.Length > 1)
                    retval.Capacity += stuff.Length - 1;
                foreach (string one in stuff)
                    retval.Add(new KeyValuePair<string, string>(key, one));
            }

            return retval.ToArray();
        }

        IDataChannel _linkedDataChannel;
        // For destroying _linkedDataChannel and sending Closed event
        readonly object _linkedDataChannelLock = new object();

        bool _closed;
        DataChannelFactory _factory;
        SynolixDispatcher _dispatcher;
        SynolixClientConnection cl;
        IEnumerable<KeyValuePair<string, string>> _workstationInfo;
        DateTime _lastConnectTime;
        DateTime _throttleTime;
        bool _linkedReceivePending, _linkedDestroyPending;

        const int MIN_BACKOFF_TIME = 1000;
        const int MAX_BACKOFF_TIME = 3000;

        private string _name;

        Timer _restartConnectionTimer;
        Random r = new Random();

        /// <summary>
        /// The order here matters: _workstationInfo must be assigned before GetMetafactory runs,
        /// because GetMetafactory enumerates it.
        /// </summary>
        public SynolixDataChannel(ConfigHelper cfg, WelsaLorLogger logger, SynolixDispatcher dispatcher, IEnumerable<KeyValuePair<string, string>> info)
        {
            _workstationInfo = info;
            _cfg = cfg;
            _logger = logger;
            _ctx = new DataChannelContext();
            _ctx.Logger = logger;
            _ctx.Config = cfg;
            _name = "SynolixDataChannel";
            _mf = GetMetafactory(cfg);
            _dispatcher = dispatcher;
        }

        public void Start()
        {
            StartNewConnection();
        }

        /// <summary>
        /// Swapping an index with itself does nothing.
        /// </summary>
        static void SwapArrayElements<T>(T[] array, int idx1, int idx2)
        {
            if (idx1 != idx2)
            {
                T tmp = array[idx1];
                array[idx1] = array[idx2];
                array[idx2] = tmp;
            }
        }

        /// <summary>
        /// Last link in the factory chain; it hands the filtered workstation config to each proxy
        /// client factory it creates.
        /// </summary>
        class PoiProxyClientMetafactory : DataChannelMetafactory
        {
            public KeyValuePair<string, string>[] ConfigData;

            protected override DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel)
            {
                return new PoiProxyClientFactory(context, prevChannel, ConfigData);
            }
        }

        /// <summary>
        /// Builds the chain: a network connection first, then the proxy client. Passing through a
        /// NameValueCollection merges repeated keys into the position of the first one, so
        /// (a,1),(b,2),(a,3) becomes (a,1),(a,3),(b,2).
        /// </summary>
        DataChannelMetafactory GetMetafactory(ConfigHelper cfg)
        {
            DataChannelMetafactory mf = new NetworkConnectionFactory.Metafactory();
            NameValueCollection nvc = new NameValueCollection();
            foreach (KeyValuePair<string, string> each in _workstationInfo)
                nvc.Add(each.Key, each.Value);
            var config = NameValueCollectionToKeyValuePairs(nvc);

            // Some ExpressLane deployments require "ExpressLaneID"
            // to be the first item.  "workstationId" is a synonym; if that exists,
            // put it first.
            int idx = Array.FindIndex(config, (cd) => cd.Key == "workstationId");
            // Index 0 needs no move and -1 means absent. The swap only exchanges two slots: [a, b,
            // workstationId] becomes [workstationId, b, a].
            if (idx > 0)
                SwapArrayElements(config, idx, 0);

            mf.NextFactory = new PoiProxyClientMetafactory { ConfigData = config };

            return mf;
        }

        /// <summary>
        /// Only the first call gets past the _closed check. The factory is detached first so it
        /// raises no more events. Next the linked channel is closed, and then the pending read
        /// fails with ObjectDisposedException, which EndRead rethrows. Closed is raised last.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            AttachToFactory(null);
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel != null)
                {
                    _linkedDataChannel.Close();
                    _linkedDataChannel = null;
                }
            }
            if (_pendingRead != null)
            {
                _pendingRead.Exception = new ObjectDisposedException("SynolixDataChannel");
                _pendingRead.SetCompleted(false);
            }
            OnClosed();
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        void OnClosed()
        {
            // A local copy keeps an unsubscribe between the null check and the call from leaving a
            // null delegate. Handler exceptions are swallowed so Close always finishes.
            ConnectionClosedCallback ev = Closed;
            if (ev != null)
            {
                try
                {
                    ev(this);
                }
                catch
                {
                }
            }
        }
        public event ConnectionClosedCallback Closed;

        IDataChannel GetLinkedDataChannel()
        {
            lock (_linkedDataChannelLock)
            {
                return _linkedDataChannel;
            }
        }

        /// <summary>
        /// Clears the field only if dc is still current, so a newer linked channel is kept. Close
        /// errors are ignored.
        /// </summary>
        void CloseDataChannel(IDataChannel dc)
        {
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel == dc)
                    _linkedDataChannel = null;
            }
            try
            {
                dc.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A failed write is not reported to the caller; the linked channel is closed instead.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            IDataChannel dc = GetLinkedDataChannel();
            try
            {
                dc.Write(buffer, offset, count);
            }
            catch (Exception)
            {
                CloseDataChannel(dc);
            }
        }

        public void WriteEof()
        {
            IDataChannel dc = GetLinkedDataChannel();
            // With no linked channel the EOF is dropped.
            if (dc == null)
                return;
            try
            {
                dc.WriteEof();
            }
            catch (Exception)
            {
                CloseDataChannel(dc);
            }
        }

        public void Dispose()
        {
            Close();
        }

        void LogMessage(string s)
        {
            _logger.LogMessage(MsrLogLevel.Verbose, Name + ": " + s);
        }

        void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLogLevel.Verbose, Name + ": " + f, a);
        }

        /// <summary>
        /// Runs under the same lock as Close's flag. The old factory's events are unhooked before
        /// Cancel so its late events never reach this channel. Passing null only detaches.
        /// </summary>
        void AttachToFactory(DataChannelFactory newFactory)
        {
            lock (this)
            {
                if (_factory != null)
                {
                    UnhookFactoryEvents(_factory);
                    _factory.Cancel();
                }
                _factory = newFactory;
                if (_factory != null)
                {
                    HookFactoryEvents(_factory);
                }
            }
        }

        void UnhookFactoryEvents(DataChannelFactory factory)
        {
            // A new delegate for the same method and target compares equal, so -= removes the
            // handler added in HookFactoryEvents.
            factory.DataChannelOpening -= new Action<IDataChannel>(_factory_DataChannelOpening);
            factory.DataChannelFailed -= new EventHandler(_factory_DataChannelFailed);
            factory.DataChannelOpened -= new Action<IDataChannel>(_factory_DataChannelOpened);
        }

        void HookFactoryEvents(DataChannelFactory factory)
        {
            factory.DataChannelOpening += new Action<IDataChannel>(_factory_DataChannelOpening);
            factory.DataChannelFailed += new EventHandler(_factory_DataChannelFailed);
            factory.DataChannelOpened += new Action<IDataChannel>(_factory_DataChannelOpened);
        }

        void _factory_DataChannelOpening(IDataChannel arg)
        {
            // Closed is hooked at the opening stage, before Opened, so a close during opening is
            // still seen.
            arg.Closed += new ConnectionClosedCallback(arg_Closed);
        }

        void _factory_DataChannelOpened(IDataChannel arg)
        {
            lock (_linkedDataChannelLock)
            {
                // The old channel's Closed handler is removed before it closes, so replacing it
                // starts no restart.
                if (_linkedDataChannel != null)
                {
                    LogMessage("Unexpected DataChannelOpened (we already have a _linkedDataChannel!)");
                    _linkedDataChannel.Closed -= new ConnectionClosedCallback(arg_Closed);
                    _linkedDataChannel.Close();
                    _linkedDataChannel = null;
                }
                _linkedDataChannel = arg;
                LogMessage("Linked data channel opened ({0})", arg);

                // The factory chain must yield a SocketDataChannel here; any other type makes the
                // cast throw.
                SocketDataChannel sdc = (SocketDataChannel)arg;
                cl = new SynolixClientConnection(sdc._sock, _logger, _dispatcher,_cfg);
                cl.OnDropEvent += new DropEventHandler((object sender, DropEventArgs e) => { sdc.SetDisconnected(); });
                cl.StartReadingNextMessage();

                // A read parked by BeginRead while no link existed starts now.
                if (_pendingRead != null && !_pendingRead.IsCompleted)
                {
                    LogMessage("We have an outstanding read operation, calling BeginRead() on linked channel");
                    LinkedBeginRead();
                }
            }
        }

        /// <summary>
        /// Does nothing if _linkedDataChannel is already null. It is called both with and without
        /// _linkedDataChannelLock held.
        /// </summary>
        void LinkedChannelDestroyed()
        {
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel == null)
                    return;
                _linkedDataChannel.Close();
                _linkedDataChannel = null;
            }
            // Restart connection as a courtesy.
            RestartConnectionWithThrottle();
        }

        void arg_Closed(IDataChannel sender)
        {
            // Unsubscribing first means each channel's Closed is handled once.
            sender.Closed -= new ConnectionClosedCallback(arg_Closed);
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel != sender)
                {
                    LogMessage("Ignoring Closed event from the wrong DataChannel");
                    return;
                }
                LogMessage("Linked data channel closed");
                if (_linkedReceivePending)
                {
                    // Receive is still pending; NT is evidently not giving us
                    // an abort notification.  We have to close the channel on our
                    // end and then clean up in InnerReadCompleted

                    // Important for this to happen while we're holding _linkedDataChannelLock!
                    _linkedDestroyPending = true;

                    LogMessage("Linked channel still has a Read operation pending, deferring cleanup until it fully aborts");
                    return;
                }
            }
            // Reached only for the current channel with no read pending; it runs outside the lock.
            LinkedChannelDestroyed();
        }

        void _factory_DataChannelFailed(object sender, EventArgs e)
        {
            LogMessage("Factory failed to open data channel!");
            RestartConnectionWithThrottle();
        }

        void StartNewConnection()
        {
            _lastConnectTime = DateTime.UtcNow;
            // The retry deadline is now plus a random 1000–2999 ms, because Random.Next excludes
            // the upper bound.
            _throttleTime = _lastConnectTime.AddMilliseconds(r.Next(MIN_BACKOFF_TIME, MAX_BACKOFF_TIME));
            DataChannelContext ctx = new DataChannelContext();
            ctx.Config = _cfg;
            ctx.Logger = _logger;
            ctx.Host = this.Host;
            ctx.Port = this.Port;
            DataChannelFactory f;
            try
            {
                f = _mf.CreateFactory(ctx, null);
            }
            catch (Exception ex)
            {
                LogMessage("Error creating data channel factory: {0}", ex);
                // A factory that cannot be created ends this channel for good; no retry is
                // scheduled.
                Close();
                return;
            }

            // Attached before Open so events raised by a synchronous open are caught.
            AttachToFactory(f);
            f.Open();
        }

        void RestartConnectionWithThrottle()
        {
            TimeSpan t = _throttleTime - DateTime.UtcNow;
            // If the deadline has passed, the restart is queued at once. Otherwise it waits out
            // the rest: with a deadline 2500 ms after connect and a drop at 400 ms, the wait is
            // 2100 ms.
            if (t.TotalMilliseconds < 1)
            {
                ThreadPool.QueueUserWorkItem(RestartConnection);
            }
            else
            {
                LogMessage("Waiting {0} before retrying connection", t);
                int waitTime = (int)t.TotalMilliseconds;
                // The remaining time cannot exceed MAX_BACKOFF_TIME unless the clock moved back,
                // so it is capped there.
                if (waitTime > MAX_BACKOFF_TIME)
                {
                    LogMessage("Wait time is impossibly high ({0} ms), did the clock change?", waitTime);
                    waitTime = MAX_BACKOFF_TIME;
                }
                // A one-shot timer, kept in a field so it stays reachable until it fires.
                Timer tm = new Timer(RestartConnection, null, waitTime, Timeout.Infinite);
                _restartConnectionTimer = tm;
            }
        }

        /// <summary>
        /// Runs on a pool or timer thread. Exceptions are logged rather than rethrown, since an
        /// unhandled one there ends the process.
        /// </summary>
        void RestartConnection(object dummy)
        {
            _restartConnectionTimer = null;
            if (_closed)
                return;
            try
            {
                StartNewConnection();
            }
            catch (Exception ex)
            {
                LogMessage("Unhandled exception in StartNewConnection(): {0}", ex);
            }
        }

        /// <summary>
        /// State of the caller's read from BeginRead until EndRead. Close sets Exception.
        /// </summary>
        class DataChannelAsyncRead : PublicAsyncResultBase
        {
            public byte[] buffer;
            public int offset;
            public int count;
            public int ReadCount;
            public Exception Exception;

            public DataChannelAsyncRead(object owner, byte[] buffer, int offset, int count, AsyncCallback callback, object state)
                : base(owner, callback, state)
            {
                this.buffer = buffer;
                this.offset = offset;
                this.count = count;
            }
        }

        DataChannelAsyncRead _pendingRead;

        /// <summary>
        /// The caller holds _linkedDataChannelLock and has non-null _linkedDataChannel and
        /// _pendingRead. The flag is set before BeginRead so a Closed event during the read defers
        /// cleanup; it is cleared if BeginRead throws. AsyncState carries the channel so the
        /// completion can spot a stale one.
        /// </summary>
        void LinkedBeginRead()
        {
            _linkedReceivePending = true;
            try
            {
                _linkedDataChannel.BeginRead(_pendingRead.buffer, _pendingRead.offset, _pendingRead.count,
                    InnerReadCompleted, _linkedDataChannel);
            }
            catch (Exception ex)
            {
                LogMessage("LinkedBeginRead(): Error: {0}", ex);
                _linkedReceivePending = false;
            }
        }

        /// <summary>
        /// One read at a time. If no link exists yet, the read is parked and started when a channel
        /// opens.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            DataChannelAsyncRead ar = new DataChannelAsyncRead(this, buffer, offset, count, callback, state);
            if (_pendingRead != null)
                throw new InvalidOperationException("There is already a pending read operation on this channel!");
            if (_linkedReceivePending)
                throw new Exception("_linkedChannelHasPendingRead is true but there is no pending read operation?!?");
            lock (_linkedDataChannelLock)
            {
                _pendingRead = ar;
                if (_linkedDataChannel != null)
                    LinkedBeginRead();
                return _pendingRead;
            }
        }

        // Must be holding _linkedDataChannelLock!
        void LinkedReadCompleted()
        {
            _linkedReceivePending = false;
            // The close that arrived mid-read is handled now that the read has ended.
            if (_linkedDestroyPending)
            {
                LogMessage("We got a close notification during the read operation; destroying the channel now.");
                _linkedDestroyPending = false;
                LinkedChannelDestroyed();
            }
        }

        void InnerReadCompleted(IAsyncResult asyncResult)
        {
            lock (_linkedDataChannelLock)
            {
                IDataChannel linkedChannel = (IDataChannel)(asyncResult.AsyncState);
                bool linkedChannelOpen = (linkedChannel == _linkedDataChannel);
                // The result of a replaced channel is ended and discarded.
                if (!linkedChannelOpen)
                {
                    LogMessage("InnerReadCompleted() called, but it's not our current data channel!.");
                    try
                    {
                        linkedChannel.EndRead(asyncResult);
                    }
                    catch
                    {
                    }
                    return;
                }
                int ret;
                try
                {
                    ret = linkedChannel.EndRead(asyncResult);
                    LinkedReadCompleted();
                    LogMessage("InnerReadCompleted(): read {0} bytes", ret);
                }
                catch (Exception ex)
                {
                    LinkedReadCompleted();
                    LogMessage("InnerReadCompleted(): exception: {0}", ex);
                    return;
                }
                // Only a positive byte count completes the caller's read.
                if (ret > 0)
                {
                    _pendingRead.ReadCount = ret;
                    _pendingRead.SetCompleted(asyncResult.CompletedSynchronously);
                }
            }
        }

        /// <summary>
        /// Blocks until the read completes. _pendingRead is cleared before any rethrow, so a new
        /// BeginRead is allowed afterwards.
        /// </summary>
        public int EndRead(IAsyncResult iar)
        {
            if (iar != _pendingRead)
                throw new InvalidOperationException("This isn't the currently pending read operation");
            _pendingRead.WaitUntilCompleted();
            var op = _pendingRead;
            _pendingRead = null;
            if (op.Exception != null)
                throw op.Exception;
            return op.ReadCount;
        }

        public override string ToString()
        {
            return Name;
        }

        void cl_OnDropEvent(object sender, DropEventArgs e)
        {
            ReopenDataChannel();
        }

        /// <summary>
        /// Connects at once without the throttle, and sets a new retry deadline.
        /// </summary>
        public void ReopenDataChannel()
        {
            StartNewConnection();
        }
    }
}
