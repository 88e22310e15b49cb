// Stands in for the parts of LibUsbDotNet (and its MonoLibUsb layer) that MsrLib calls and the
// tree does not hold. There is no libusb here: the device list is empty and the notifier never
// reports a device.
using System;
using System.Collections;
using System.Collections.Generic;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
	internal interface IUsbInterface
	{
	}

	internal abstract class UsbDevice
	{
		public static UsbRegDeviceList AllDevices
		{
			get { return new UsbRegDeviceList(); }
		}
	}
}

namespace LibUsbDotNet.Main
{
	internal sealed class UsbSymbolicName
	{
	}

	internal abstract class UsbRegistry
	{
		public abstract int Vid { get; }
		public abstract int Pid { get; }
		public abstract string FullName { get; }
		public abstract string SymbolicName { get; }
		public abstract bool Open(out UsbDevice usbDevice);
	}

	internal sealed class UsbRegDeviceList : IEnumerable<UsbRegistry>
	{
		private readonly List<UsbRegistry> _devices = new List<UsbRegistry>();

		public int Count
		{
			get { return _devices.Count; }
		}

		public IEnumerator<UsbRegistry> GetEnumerator()
		{
			return _devices.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

namespace LibUsbDotNet.DeviceNotify
{
	internal sealed class DeviceNotifyEventArgs : EventArgs
	{
		public EventType EventType { get; set; }
		public DeviceType DeviceType { get; set; }
		public IUsbDeviceNotifyInfo Device { get; set; }
	}

	internal static class DeviceNotifier
	{
		public static IDeviceNotifier OpenDeviceNotifier()
		{
			return new SilentDeviceNotifier();
		}

		private sealed class SilentDeviceNotifier : IDeviceNotifier
		{
			public bool Enabled { get; set; }

			public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
		}
	}
}

namespace MonoLibUsb.Transfer
{
	/// <summary>
	/// A libusb transfer, by its native pointer.
	/// </summary>
	internal struct MonoUsbTransfer
	{
		public IntPtr Handle;
	}
}
