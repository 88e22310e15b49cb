using System;
using WelsaLor.Logging;
using WelsaLor.Util;
using System.Threading;
using MsrLib.Logging;

namespace WelsaLor
{
    /// <summary>
    /// Data Channel Factory with ConfigHelper and logger passed in rather than as
    /// a static member.
    /// i.e. richer context
    /// </summary>
    public abstract class DataChannelFactoryEx : DataChannelFactory
    {
        string _name;

        protected abstract void OpenImpl();

        protected ConfigHelper _config { get { return _context.Config; } }
        WelsaLorLogger _logger { get { return _context.Logger; } }
        protected WelsaLorLogger GetLogger() { return _logger; }

        readonly object _channelStateSyncRoot = new object();
        ChannelState _channelState;
        /// <summary>
        /// Opening is the default value, so each factory starts there. Opened and Failed are final:
        /// at most one of them is raised, and Opening events pass only before either.
        /// </summary>
        enum ChannelState
        {
            Opening,
            Opened,
            Failed
        }

        protected override void OnDataChannelFailed()
        {
            // Events are raised while the lock is held, so handlers run under
            // _channelStateSyncRoot.
            lock (_channelStateSyncRoot)
            {
                if (_channelState != ChannelState.Opening)
                    return;
                _channelState = ChannelState.Failed;
                base.OnDataChannelFailed();
            }
        }

        protected override void OnDataChannelOpened(IDataChannel channel)
        {
            lock (_channelStateSyncRoot)
            {
                if (_channelState != ChannelState.Opening)
                    return;
                // Opened is set after the base has passed the channel on, so a failure the base
                // reports while doing so (OnDataChannelFailed) is still raised.
                base.OnDataChannelOpened(channel);
                if (_channelState == ChannelState.Opening)
                    _channelState = ChannelState.Opened;
            }
        }

        protected override void OnDataChannelOpening(IDataChannel dc)
        {
            lock (_channelStateSyncRoot)
            {
                if (_channelState != ChannelState.Opening)
                    return;
                base.OnDataChannelOpening(dc);
            }
        }

        protected DataChannelFactoryEx(DataChannelContext ctx)
            : base(ctx)
        {
            _name = GetType().Name;
        }

        public string Name { get { return _name; } set { _name = value; } }

        protected void LogMessage(string s)
        {
            _logger.LogMessage(MsrLogLevel.Verbose, Name + ": " + s);
        }

        protected void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLogLevel.Verbose, Name + ": " + f, a);
        }

        protected virtual bool OpenOnBackgroundThread { get { return false; } }

        /// <summary>
        /// Sealed so subclasses choose the thread only through OpenOnBackgroundThread.
        /// </summary>
        public sealed override void Open()
        {
            if (OpenOnBackgroundThread)
                ThreadPool.QueueUserWorkItem(DoOpen);
            else
                DoOpen(null);
        }

        void DoOpen(object unused)
        {
            try
            {
                OpenImpl();
            }
            catch (Exception ex)
            {
                LogMessage("Open() failed: {0}", ex);
                // An OpenImpl exception is reported as a failure, which is ignored if the channel
                // already opened.
                OnDataChannelFailed();
            }
        }
    }
}
