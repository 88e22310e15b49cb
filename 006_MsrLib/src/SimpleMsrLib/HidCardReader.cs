using System;
using System.IO;
using MsrLib;
using MsrLib.SigCap;
using MsrLib.Logging;
using MsrLib.Magtek;

namespace SimpleMsrLib
{
    /// <summary>
    /// Abstract base class for HID card readers.
    /// Factory methods (e.g. MagtekReader.Create) 
    /// return concrete subclasses of this type.
    /// </summary>
    abstract class HidCardReader : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; HidDevice returns null afterwards.
        /// </summary>
        protected IHidDevice dev = null;

        protected TextWriter _debugWriter;

        protected SimpleMsrDevice _owner = null;

        public abstract String GetSerialNumber();

        public SimpleMsrDevice Owner
        {
            get
            {
                return _owner;
            }

            set
            {
                _owner = value;
            }
        }

        protected MsrLib.Logging.IMsrLogger GetLogTarget()
        {
            // Logging is a silent no-op until an owner is assigned, and also when the owner has no
            // log target.
            if (Owner == null) return null;
            return Owner.LogTarget;
        }
        protected void LogMessage(MsrLib.Logging.MsrLogLevel logLevel, string message)
        {
            var lt = GetLogTarget();
            if (lt != null) lt.LogMessage(logLevel, message);
        }
        protected void LogMessage(MsrLib.Logging.MsrLogLevel logLevel, string format, params object[] args)
        {
            var lt = GetLogTarget();
            if (lt != null) lt.LogMessage(logLevel, format, args);
        }

        /// <summary>
        /// Returns a TextWriter to write debug data to. Always non-null --
        /// if the debug writer is not set, the special value
        /// TextWriter.Null is returned.
        /// </summary>
        protected TextWriter DebugWriter
        {
            get
            {
                return _debugWriter ?? TextWriter.Null;
            }
        }

        /// <summary>
        /// True if the debug writer is set (and then DebugWriter
        /// will return a valid TextWriter). False if the debug
        /// writer is not set.
        /// </summary>
        protected bool HasDebugWriter
        {
            get
            {
                return !(_debugWriter == null);
            }
        }

        public static bool IsAcceptableCardReader(IHidDeviceCommon dev)
        {
            return IsAcceptableCardReader(dev, HidCardReaderMode.HID);
        }

        /// <summary>
        /// A device is accepted if either the Magtek or the IDTech check recognises it in the given
        /// mode; the order only matters when both would match.
        /// </summary>
        public static bool IsAcceptableCardReader(IHidDeviceCommon dev, HidCardReaderMode mode)
        {
            if (MagtekReader.IsKnownReader(dev, mode))
            {
                return true;
            }
            if (IDTechSecureMag.IsKnownReader(dev, mode))
            {
                return true;
            }
            return false;
        }

        public IHidDevice HidDevice
        {
            get
            {
                return dev;
            }
        }

        public HidCardReader(IHidDevice dev, TextWriter debugWriter)
        {
            // Checked before anything is stored so a failed construction leaves no partial state.
            if (dev == null)
                throw new ArgumentNullException("dev");

            _debugWriter = debugWriter;

            this.dev = dev;
            // The subscription is never removed here, so the device may keep this reader alive
            // until the device is disposed.
            this.dev.DeviceRemoved += new EventHandler(dev_DeviceRemoved);
        }

        void dev_DeviceRemoved(object sender, EventArgs e)
        {
            OnReaderRemoved(EventArgs.Empty);
        }

        #region Events

        public event EventHandler<CardSwipedEventArgs> CardRemoved;
        public event EventHandler<CardSwipedEventArgs> CardInserted;
        public event EventHandler<CardSwipedEventArgs> CardSwiped;

        public event EventHandler ReaderRemoved;

        protected virtual void OnCardInserted(CardSwipedEventArgs e)
        {
            // Copying the delegate first avoids a null call if the last handler unsubscribes
            // between the check and the invoke.
            var tmp = CardInserted;
            if (tmp != null) tmp(this, e);
        }

        protected virtual void OnCardRemoved(CardSwipedEventArgs e)
        {
            var tmp = CardRemoved;
            if (tmp != null) tmp(this, e);
        }

        protected virtual void OnCardSwiped(CardSwipedEventArgs e)
        {
            var tmp = CardSwiped;
            if (tmp != null) tmp(this, e);
        }

        #endregion // Events

        #region IDisposable Members

        /// <summary>
        /// Releases the underlying HID device and any
        /// other owned resources.
        /// </summary>
        public virtual void Dispose()
        {
            // Guarded so repeated Dispose calls are harmless.
            if (dev != null)
            {
                dev.Dispose();
                dev = null;
            }
        }

        #endregion

        /// <summary>
        /// Guards ReaderRemoved so it fires at most once even if removal is reported more than
        /// once.
        /// </summary>
        private bool _raisedRemoveEvent = false;
        private bool _wasRemoved = false;

        /// <summary>
        /// True if the object has already raised the reader-removed
        /// event (i.e. OnReaderRemoved has already been called)
        /// </summary>
        protected bool RaisedRemoveEvent
        {
            get { return _raisedRemoveEvent; }
        }

        /// <summary>
        /// True iff OnReaderRemoved was called by the device removed
        /// event handler instead of the HID layer itself having
        /// triggered the disconnect event.
        /// </summary>
        public bool ReaderWasRemoved
        {
            get { return _wasRemoved; }
            protected set { _wasRemoved = value; }
        }

        /// <summary>
        /// Raises the ReaderRemoved event if not already raised.
        /// </summary>
        /// <param name="e">ignored</param>
        protected virtual void OnReaderRemoved(EventArgs e)
        {
            // Once set, the flag never clears, so a reader that is removed and then reattached
            // will not raise the event again on this instance.
            if (!_raisedRemoveEvent)
            {
                _raisedRemoveEvent = true;
                var tmp = ReaderRemoved;
                if (tmp != null) tmp(this, e);
            }
        }
    }
}
