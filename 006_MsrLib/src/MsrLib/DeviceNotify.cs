using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using MsrLib.Logging;

namespace MsrLib {
    // Possible parameters for RegisterDeviceNotification
    [Flags]
    internal enum DeviceNotifyFlags
    {
        /// <summary>
        /// WindowHandle is zero, so OR-ing it in changes nothing; a recipient counts as a window
        /// unless ServiceHandle is set.
        /// </summary>
        WindowHandle = 0,
        ServiceHandle = 1,

        /// <summary>
        /// AllInterface and AllHandleInterfaces share the value 4, so either name sets the same
        /// bit.
        /// </summary>
        AllInterface = 4,		// Notify for all device interfaces
        AllHandleInterfaces = 4,		// Notify for all handle interfaces

        NotifyForm = AllInterface | WindowHandle,
        NotifyService = AllHandleInterfaces | ServiceHandle,

        /// <summary>
        /// The mask keeps bits 4 and 1. CreateImpl applies it, so only those bits reach
        /// RegisterDeviceNotification; for example NotifyForm (4) stays 4.
        /// </summary>
        OptionsMask = (AllHandleInterfaces | ServiceHandle) // This is for usage consistency with the existing AllInterface member.
    }



    /// <summary>
    /// Detects device insertion/removal.
    /// </summary>
    internal class DeviceNotify : IDisposable
    {

        #region Imports


        // Stuff for all windows
        [DllImport("user32", EntryPoint = "RegisterDeviceNotificationW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "MsrLib.DevBroadcastMarshaler")]
            DevBroadcastHeader notificationFilter,
            DeviceNotifyFlags flags
        );

        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr hDevNotify);

        #endregion

        /// <summary>
        /// Stored in m.Result only when a handler cancels an event that allows cancelling.
        /// </summary>
        private const int BROADCAST_QUERY_DENY = 0x424D5144;  // Return this value to deny a query.

        private const int WM_DEVICECHANGE = 0x0219;
        private const int SERVICE_CONTROL_DEVICEVENT = 0x0000000B;

        private IntPtr hDevNotify = IntPtr.Zero;
        private DeviceNotifyWindow _hooked;


        #region Events

        /// <summary>
        /// Synchronized accessors lock the instance, so subscribing and unsubscribing from several
        /// threads cannot lose a handler.
        /// </summary>
        public event EventHandler Disposed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _onDisposed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _onDisposed -= value;
            }
        }

        private EventHandler _onDisposed;

        private void OnDisposed(EventArgs e)
        {
            // The delegate is copied to a local so an unsubscribe on another thread between the
            // null check and the call cannot leave a null to invoke.
            EventHandler h = _onDisposed;
            if (h != null)
                h(this, e);
        }

        public event DevBroadcastEventHandler EventReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _onEventReceived += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _onEventReceived -= value;
            }
        }

        private DevBroadcastEventHandler _onEventReceived;

        private void OnEventReceived(DevBroadcastEventArgs e)
        {
            DevBroadcastEventHandler h = _onEventReceived;
            if (h != null)
                h(this, e);
        }
        #endregion

        internal void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, WParam carries the event type and LParam points to the
                // broadcast header.
                DeviceEventType ev = (DeviceEventType)(int)m.WParam;
                DevBroadcastHeader header = (DevBroadcastHeader) new DevBroadcastMarshaler().MarshalNativeToManaged(m.LParam);
                DevBroadcastEventArgs args = new DevBroadcastEventArgs(ev, header);
                OnEventReceived(args);
                // A query is denied only when the event is cancellable and a handler set Cancel.
                // Cancel on any other event is ignored, and the message returns 1.
                if (args.CanCancel == true && args.Cancel == true)
                {
                    m.Result = (IntPtr)BROADCAST_QUERY_DENY;
                }
                else
                    m.Result = (IntPtr)1;
            }
        }

        /// <summary>
        /// Create a "hook" window.
        /// </summary>
        /// <remarks>
        /// A hooked window will NOT see the messages from the system.
        /// The returned DeviceNotify object will receive events (via its WndProc).
        /// 
        /// This factory method is meant to support tools like the IDE Designer.
        /// </remarks>
        public static DeviceNotify CreateNoWindow(DevBroadcastHeader notificationFilter, DeviceNotifyFlags devflags)
        {
            // An empty CreateParams makes a new window whose handle this object owns and destroys
            // on Dispose.
            CreateParams cp = new CreateParams();   // Let the new window assign its own handle to us.
            DeviceNotifyWindow dnw = new DeviceNotifyWindow(new DeviceNotify(), cp);
            return CreateImpl(dnw, notificationFilter, devflags);
        }

        /// <summary>
        /// Create and install a DeriveNotify on an existing Form or Window.
        /// </summary>
        /// <param name="window">
        /// The form to receive WM_DEVICECHANGE notifications.
        /// </param>
        /// <param name="notificationFilter">
        /// The type of notifications desired.
        /// </param>
        /// <param name="devflags">
        /// Flags controlling the notification.
        /// </param>
        /// <returns>
        /// The newly created DeviceNotify.
        /// </returns>
        public static DeviceNotify Create(IWin32Window window, DevBroadcastHeader notificationFilter, DeviceNotifyFlags devflags)
        {
            if (window == null)
                throw new ArgumentNullException("window");

            return Create(window.Handle, notificationFilter, devflags);
        }

        /// <summary>
        /// Create and install a DeviceNotify on an existing window handle.
        /// </summary>
        /// <param name="hwnd">
        /// The window handle to receive WM_DEVICECHANGE notifications.
        /// </param>
        /// <param name="notificationFilter">
        /// The type of notifications desired.
        /// </param>
        /// <param name="devflags">
        /// Flags controlling the notification.
        /// </param>
        /// <returns>
        /// The newly created DeviceNotify.
        /// </returns>
        public static DeviceNotify Create(IntPtr hwnd, DevBroadcastHeader notificationFilter, DeviceNotifyFlags devflags)
        {
            // A zero handle is rejected; the exception reports the parameter as "window".
            if (hwnd == IntPtr.Zero)
                throw new ArgumentNullException("window");

            return CreateImpl(new DeviceNotifyWindow(new DeviceNotify(), hwnd), notificationFilter, devflags);
        }


        /// <summary>
        /// Shared implementation of all the factory methods.
        /// </summary>
        /// <param name="dnw">
        /// The window to use for the hooking.
        /// </param>
        /// <param name="notificationFilter">
        /// The type of notifications desired.
        /// </param>
        /// <param name="devflags">
        /// Flags controlling the notification.
        /// </param>
        /// <returns>
        /// The device notify created.
        /// </returns>
        private static DeviceNotify CreateImpl(DeviceNotifyWindow dnw, DevBroadcastHeader notificationFilter, DeviceNotifyFlags devflags)
        {
            try
            {
                DeviceNotify dn = dnw.Owner;
                devflags &= DeviceNotifyFlags.OptionsMask;      // Mask off the options that are invalid or reserved.
                // If Init throws, dnw is still set, so the finally block disposes the window
                // instead of leaking the hook.
                dn.Init(dnw.Handle, notificationFilter, devflags);
                dn._hooked = dnw;
                // Clearing dnw passes ownership of the window to dn, so the finally block leaves
                // it alone.
                dnw = null;
                return dn;
            }
            finally
            {
                // If referenced not cleared because of an exception, release
                if (dnw != null)
                    dnw.Dispose();
            }
        }

        // Owning window that will be hooked via its WndProc or that will just receive WM_DEVICECHANGES.
        private class DeviceNotifyWindow : NativeWindow, IDisposable
        {
            private DeviceNotify _owner;
            private bool _ownsHandle;

            public DeviceNotify Owner
            {
                get
                {
                    return _owner;
                }
            }

            public bool OwnsHandle
            {
                get
                {
                    return _ownsHandle;
                }
            }

            /// <summary>
            /// Create hook window, create its handle.
            /// </summary>
            public DeviceNotifyWindow(DeviceNotify owner, CreateParams cp)
            {
                _owner = owner;
                // _ownsHandle decides whether Dispose destroys the window or only detaches from
                // it.
                _ownsHandle = true;
                CreateHandle(cp);
            }

            /// <summary>
            /// Given an existing window handle as an IHandle, create an instance
            /// of our window to manage it.
            /// </summary>
            /// <param name="owner">The window to manage.</param>
            public DeviceNotifyWindow(DeviceNotify owner, IntPtr hookWindow)
            {
                _owner = owner;
                // _ownsHandle stays false here, so Dispose only detaches and leaves the caller's
                // window alive.
                AssignHandle(hookWindow);
            }

            public void Dispose()
            {
                if (_ownsHandle)
                    DestroyHandle();
                else
                    ReleaseHandle();
            }

            protected override void WndProc(ref Message m)
            {
                // The window's own processing runs first, then the owner raises EventReceived and
                // sets m.Result.
                base.WndProc(ref m);
                _owner.WndProc(ref m);
            }


        }



        private DeviceNotify()
        {
        }

        protected void Init(IntPtr hRecipient, DevBroadcastHeader notificationFilter, DeviceNotifyFlags flags)
        {
            // Port, Volume and None filters skip registration. The window is still hooked, so any
            // WM_DEVICECHANGE it receives still reaches WndProc.
            if (notificationFilter.Type != DevBroadcastType.Port && notificationFilter.Type != DevBroadcastType.Volume && notificationFilter.Type != DevBroadcastType.None)
            {
                // Registering twice on one object throws instead of overwriting and losing the
                // first handle.
                if (hDevNotify != IntPtr.Zero)
                {
                    throw new InvalidOperationException("This DeviceNotify object has already been initialized");
                }

                hDevNotify = RegisterDeviceNotification(hRecipient, notificationFilter, flags);
                // A zero handle means failure; the last Win32 error becomes the thrown exception.
                if (hDevNotify == IntPtr.Zero)
                    throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            if (hDevNotify != IntPtr.Zero)
            {
                // Zeroing the handle after unregistering makes a second Dispose skip this step.
                UnregisterDeviceNotification(hDevNotify);
                hDevNotify = IntPtr.Zero;
            }

            if (_hooked != null)
            {
                _hooked.Dispose();
                _hooked = null;

                // Disposed is raised only when a hook window was released, so it fires at most
                // once.
                OnDisposed(EventArgs.Empty);
            }

        }

        #endregion

    }
}
