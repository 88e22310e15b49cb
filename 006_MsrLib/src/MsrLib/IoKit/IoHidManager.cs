/*
 * Owns an IOKit HID manager that matches every HID device and reports arrivals from a dedicated
 * background thread running a CoreFoundation run loop. The constructor blocks until that thread
 * has scheduled the manager and registered the matching callback. DeviceArrived is raised on that
 * thread. Dispose stops the loop, joins the thread and releases the handle, while the thread
 * closes the manager on its way out.
 */
using System;
using System.Runtime.CompilerServices;
using MsrLib.IoKit;
using MsrLib;
using System.Threading;

namespace MsrLib.IoKit
{
	internal sealed class IoHidManager : IDisposable
	{
		private IOHIDManagerRef _handle;

		public IOHIDManagerRef Handle { get { return _handle; } }

		public IoHidManager() : this(IOHIDManagerOptions.kIOHIDManagerOptionNone) { }

		public IoHidManager (IOHIDManagerOptions options)
		{
			_handle = IOHIDManagerRef.IOHIDManagerCreate (IntPtr.Zero, options);
			if (_handle == null || _handle.IsInvalid) {
				throw new Exception ("Unable to create IOHIDManager instance!");
			}

			_eventThreadReady = new ManualResetEvent (false);
			Thread t = new Thread (EventThreadProc);
			t.IsBackground = true;
			t.Name = "IoHidManager RunLoop Thread";
			_eventThread = t;
			t.Start ();
			// Waiting here means the run loop field is set and the callback registered before the
			// constructor returns; the event is set in a finally block, so a failed setup still
			// releases this wait.
			_eventThreadReady.WaitOne ();
		}

		public void Dispose ()
		{
			// The exchange lets only the first Dispose call stop the thread and release the
			// handle; later calls see null and do nothing.
			CFRunLoopRef cfRunLoop = Interlocked.Exchange (ref _eventThreadRunLoop, null);
			if (cfRunLoop != null) {
				// Stop is ignored while the loop is not yet running, so it is repeated until the
				// event thread has left its run loop and exited.
				do {
					cfRunLoop.Stop ();
				} while (!_eventThread.Join (1));
				_handle.Dispose ();
			}
		}

		private ManualResetEvent _eventThreadReady;

		/// <summary>
		/// Held in a field so the delegate handed to native code stays reachable for the manager's
		/// lifetime.
		/// </summary>
		private IOHIDDeviceCallback _deviceMatchedDelegate;

		public event EventHandler<IoKitDeviceArrivalEventArgs> DeviceArrived;

		private void OnDeviceArrived (IoKitDeviceArrivalEventArgs e)
		{
			EventHandler<IoKitDeviceArrivalEventArgs> h = DeviceArrived;
			if (h != null) {
				h (this, e);
			}
		}

		private void DeviceMatched (IntPtr context, int result, IntPtr sender, IntPtr device)
		{
			IOHIDDeviceRef iohDevice = new IOHIDDeviceRef (device, false);
			IoKitHidDeviceInfo info = new IoKitHidDeviceInfo (iohDevice);

			OnDeviceArrived (new IoKitDeviceArrivalEventArgs (info));
		}

		private static IoKitHidDeviceInfo WrapDeviceHandle (IntPtr p)
		{
			return new IoKitHidDeviceInfo (new IOHIDDeviceRef (p, false));
		}

		public IoKitHidDeviceInfo[] GetCurrentDevices ()
		{
			using (CFSetRef s = _handle.GetDeviceList ()) {
				return s.ToArray (WrapDeviceHandle);
			}
		}

		private Thread _eventThread;

		private void EventThreadProc ()
		{
			try {
				try {
					_eventThreadRunLoop = CFRunLoopRef.Current;
					// A null matching dictionary matches all devices.
					_handle.SetDeviceMatching (IntPtr.Zero);
					_handle.ScheduleWithRunLoop (_eventThreadRunLoop, CoreFoundationLibrary.kCFRunLoopDefaultMode);

					_deviceMatchedDelegate = DeviceMatched;
					_handle.RegisterDeviceMatchingCallback (_deviceMatchedDelegate, IntPtr.Zero);
				} finally {
					_eventThreadReady.Set ();
				}

				CFRunLoopRef.RunCurrent ();

				_handle.RegisterDeviceMatchingCallback (null, IntPtr.Zero);
			} finally {
				_handle.CloseManager ();
			}
		}

		private CFRunLoopRef _eventThreadRunLoop;
	}
}
