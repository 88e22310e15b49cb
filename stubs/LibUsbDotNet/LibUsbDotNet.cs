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

		public abstract UsbRegistry UsbRegistryInfo { get; }
		public abstract string DevicePath { get; }
		public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);
		public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
		public abstract bool Close();
	}

	internal abstract class UsbEndpointBase
	{
		public abstract UsbEndpointInfo EndpointInfo { get; }
		public abstract bool Flush();
	}

	internal abstract class UsbEndpointReader : UsbEndpointBase
	{
		public abstract ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength);
	}

	internal abstract class UsbEndpointWriter : UsbEndpointBase
	{
		public abstract ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength);
	}
}

namespace LibUsbDotNet.Main
{
	internal enum ErrorCode
	{
		None = 0,
		IoTimedOut = -7,
		DeviceNotFound = -4
	}

	internal sealed class UsbEndpointInfo
	{
		public UsbEndpointDescriptor Descriptor { get; set; }
	}

	internal sealed class UsbEndpointDescriptor
	{
		public short MaxPacketSize { get; set; }
	}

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
