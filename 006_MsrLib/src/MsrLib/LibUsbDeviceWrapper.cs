/*
 * Gives two libusb device sources one shape: the notification record from a device arrival and the
 * registry entry from enumeration. Each subclass passes Open and its identifiers through to the
 * object it wraps. Dispose does nothing in either subclass, because neither holds a resource of
 * its own.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;

namespace MsrLib
{
	internal abstract class LibUsbDeviceWrapper : IUsbDeviceInfo, IDisposable
	{
		public abstract void Dispose();

		public abstract string DevicePath { get; }

		public abstract bool Open(out UsbDevice device);

		public abstract int VendorId { get; }

		public abstract int ProductId { get; }
	}
	internal class LibUsbDeviceNotifyWrapper : LibUsbDeviceWrapper
	{
		private readonly IUsbDeviceNotifyInfo device;

		public LibUsbDeviceNotifyWrapper(IUsbDeviceNotifyInfo device)
		{
			if (device == null)
			{
				throw new ArgumentNullException("device");
			}
			this.device = device;
		}

		public override void Dispose()
		{
		}

		public override bool Open(out UsbDevice device)
		{
			return this.device.Open(out device);
		}

		public override int ProductId
		{
			get
			{
				return device.IdProduct;
			}
		}

		public override int VendorId
		{
			get
			{
				return device.IdVendor;
			}
		}

		public override string ToString()
		{
			return string.Format("{0:x4}:{1:x4}", VendorId, ProductId);
		}

		/// <summary>
		/// Uses the notification's device name as the path.
		/// </summary>
		public override string DevicePath
		{
			get
			{
				return device.Name;
			}
		}
	}
	internal class LibUsbRegistryWrapper : LibUsbDeviceWrapper
	{
		private readonly UsbRegistry reg;

		public LibUsbRegistryWrapper(UsbRegistry registry)
		{
			if (registry == null)
			{
				throw new ArgumentNullException("registry");
			}
			reg = registry;
		}

		public override void Dispose()
		{
		}

		public override bool Open(out UsbDevice device)
		{
			return reg.Open(out device);
		}

		public override int VendorId
		{
			get
			{
				return reg.Vid;
			}
		}

		public override int ProductId
		{
			get
			{
				return reg.Pid;
			}
		}

		/// <summary>
		/// Formats the IDs as four hex digits each; for example, vendor 1234 and product 255 give
		/// 04d2:00ff, followed by the full name.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0:x4}:{1:x4} ({2})", reg.Vid, reg.Pid, reg.FullName);
		}

		/// <summary>
		/// Uses the registry entry's symbolic name as the path.
		/// </summary>
		public override string DevicePath
		{
			get
			{
				return reg.SymbolicName;
			}
		}
	}
}
