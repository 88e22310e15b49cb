/*
 * Reports USB devices through libusb. FindDevices lists every registered device on demand, and a
 * background thread listens for arrival notifications and passes each new device interface to the
 * callback object. The constructor only prepares the thread; Start runs it, and Stop sets the kill
 * event and waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;

namespace MsrLib
{
	internal class LibUsbDeviceEnumerator : IMsrDeviceEnumerator
	{
		private IDeviceNotifier devNotifier;

		private IMsrDeviceEnumeratorCallbacks _callbacks;

		private Thread _bgThread;

		private ManualResetEvent _killEvent;

		public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
		{
			_callbacks = callbacks;
		}

		public LibUsbDeviceEnumerator()
		{
			_killEvent = new ManualResetEvent(initialState: false);
			Thread thread = (_bgThread = new Thread(WatcherThreadProc));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Name = "LibUsbDeviceWatcher";
			thread.IsBackground = true;
		}

		[STAThread]
		private void WatcherThreadProc()
		{
			// The notifier is created on the watcher thread and kept disabled while the handler is
			// attached, then enabled. It stays active until the kill event is set.
			devNotifier = DeviceNotifier.OpenDeviceNotifier();
			devNotifier.Enabled = false;
			devNotifier.OnDeviceNotify += onDevNotify;
			devNotifier.Enabled = true;
			_killEvent.WaitOne();
			devNotifier.Enabled = false;
		}

		protected virtual void onDevNotify(object sender, DeviceNotifyEventArgs e)
		{
			try
			{
				// Only arrivals of device interfaces are reported. Exceptions from wrapping the
				// device or from the callback are swallowed so they do not escape into the
				// notifier.
				if (e.EventType == EventType.DeviceArrival && e.DeviceType == DeviceType.DeviceInterface)
				{
					IMsrDeviceEnumeratorCallbacks callbacks = _callbacks;
					if (callbacks != null)
					{
						LibUsbDeviceNotifyWrapper dev = new LibUsbDeviceNotifyWrapper(e.Device);
						callbacks.DeviceAttached(new EnumeratedLibUsbDevice(dev));
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// A Thread can be started only once, so Start works once per instance.
		/// </summary>
		public void Start()
		{
			_killEvent.Reset();
			_bgThread.Start();
		}

		public void Stop()
		{
			_killEvent.Set();
			if (_bgThread.IsAlive)
			{
				_bgThread.Join();
			}
		}

		/// <summary>
		/// Ignores manuallyTriggered and wraps every registry entry, without filtering by vendor or
		/// product.
		/// </summary>
		public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
		{
			UsbRegDeviceList allDevices = UsbDevice.AllDevices;
			List<EnumeratedDevice> list = new List<EnumeratedDevice>(allDevices.Count);
			foreach (UsbRegistry item in allDevices)
			{
				LibUsbRegistryWrapper dev = new LibUsbRegistryWrapper(item);
				list.Add(new EnumeratedLibUsbDevice(dev));
			}
			return new EnumeratedDeviceCollection(list.ToArray());
		}

		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
