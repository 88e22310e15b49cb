/*
 * Opens data channels through a chain of stages, where each stage's channel is the input to the
 * next. A subclass implements Open and reports back through OnDataChannelOpening,
 * OnDataChannelOpened and OnDataChannelFailed. When NextFactory is set, OnDataChannelOpened asks
 * that metafactory for the next stage's factory, hands it the current event subscribers and opens
 * it. Callers therefore subscribe once on the first factory, and only the last stage raises
 * Opening and Opened.
 */
using System;
using System.Net.Sockets;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    public class DataChannelContext
    {
        public WelsaLorLogger Logger;
        public ConfigHelper Config;
        public String Host;
        public String Port;
    }

    public abstract class DataChannelFactory
    {
        private bool _canceled = false;
        protected readonly DataChannelContext _context;

        private DataChannelMetafactory _nextFactory;
        
        protected DataChannelFactory(DataChannelContext context) 
        {
            _context = context;
        }
        
        public event Action<IDataChannel> DataChannelOpening;
        public event Action<IDataChannel> DataChannelOpened;
        public event EventHandler DataChannelFailed;

        public virtual void Cancel()
        {
            _canceled = true;
        }

        protected virtual void OnDataChannelOpening(IDataChannel dc)
        {
            // Only the last stage of a chain reports Opening, so subscribers see the final channel
            // rather than every intermediate one.
            if (NextFactory != null) return;

            try
            {
                var p = DataChannelOpening;
                if (p != null)
                    p(dc);
            }
            catch { }
        }

        public bool Canceled
        {
            get
            {
                return _canceled;
            }
        }
        
        public DataChannelMetafactory NextFactory
        {
            get
            {
                return _nextFactory;
            }
            set
            {
                _nextFactory = value;
            }
        }
        public abstract void Open();

        protected virtual void OnDataChannelOpened(IDataChannel channel)
        {
            try
            {
                var nextMF = NextFactory;
                if (nextMF != null)
                {
                    var nextFactory = nextMF.CreateFactory(_context, channel);
                    // The handlers are copied as they are at this moment, so subscribers added to
                    // this factory later are not passed on to the next stage.
                    nextFactory.DataChannelFailed += DataChannelFailed;
                    nextFactory.DataChannelOpening += DataChannelOpening;
                    nextFactory.DataChannelOpened += DataChannelOpened;
                    nextFactory.Open();
                }
                else
                {
                    var p = DataChannelOpened;
                    if (p != null) p(channel);
                }
            }
            catch
            {
                try
                {
                    // Any exception, including one thrown by an Opened subscriber or by the next
                    // stage's Open, disposes this channel and reports a failure.
                    channel.Dispose();
                }
                catch { }

                OnDataChannelFailed();
            }
        }
        protected virtual void OnDataChannelFailed()
        {
            try
            {
                var handler = DataChannelFailed;
                if (handler != null) handler(this, EventArgs.Empty);
            }
            catch { }
        }
    }
}
