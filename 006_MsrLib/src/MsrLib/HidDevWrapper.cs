/*
 * Adapts a HidDevice to the library's HID device interfaces, mostly by passing calls and
 * properties straight through. Reads are filtered: an IOException that carries one specific
 * HRESULT becomes a device-removed notification and a zero-byte result instead of an error.
 * DeviceRemoved handlers are kept in the wrapper, which subscribes to the underlying device only
 * while it has at least one handler and raises the event with itself as sender. Open returns this
 * same instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using USB.HID;

namespace MsrLib
{
	internal class HidDevWrapper : IHidDevice, IHidDeviceInfo, IHidDeviceCommon, IUsbDeviceInfo, IDisposable
	{
		private delegate int IntReturner();

		private HidDevice _dev;

		/// <summary>
		/// Set by Dispose. The synchronous read and the write check it before they touch the
		/// device.
		/// </summary>
		private bool _disposed;

		private EventHandler _removed;

		public HidDevice DeviceObject
		{
			get
			{
				return _dev;
			}
		}

		public HidDevWrapper(HidDevice dev)
		{
			if (dev == null)
			{
				throw new ArgumentNullException("_dev");
			}
			_dev = dev;
		}

		public void Dispose()
		{
			_disposed = true;
			_dev.Dispose();
		}

		/// <summary>
		/// Copies the delegate to a local first, so a handler removed on another thread between the
		/// null check and the call cannot cause a null invocation.
		/// </summary>
		private void OnDeviceRemoved(HidDevice sender, EventArgs e)
		{
			EventHandler removed = _removed;
			if (removed != null)
			{
				removed(this, e);
			}
		}

		/// <summary>
		/// The first handler also hooks the underlying device's event, and later handlers are only
		/// combined. Locking keeps the hook and the handler list in step when handlers are added or
		/// removed at the same time.
		/// </summary>
		private void AddDeviceRemovedHandler(EventHandler eh)
		{
			lock (this)
			{
				if (_removed == null)
				{
					_removed = eh;
					_dev.DeviceRemoved += OnDeviceRemoved;
				}
				else
				{
					_removed = (EventHandler)Delegate.Combine(_removed, eh);
				}
			}
		}

		private void RemoveDeviceRemovedHandler(EventHandler eh)
		{
			lock (this)
			{
				if (_removed == null)
				{
					return;
				}
				_removed = (EventHandler)Delegate.Remove(_removed, eh);
				// Unhooks once the last handler is gone.
				if (_removed == null)
				{
					_dev.DeviceRemoved -= OnDeviceRemoved;
				}
			}
		}

		public event EventHandler DeviceRemoved
		{
			add
			{
				AddDeviceRemovedHandler(value);
			}
			remove
			{
				RemoveDeviceRemovedHandler(value);
			}
		}

		public HidDevCapabilities Capabilities
		{
			get
			{
				return _dev.Capabilities;
			}
		}

		public int ReadInputReport(byte[] buffer, int offset, int count)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException("dev");
			}
			try
			{
				return _dev.ReadInput(buffer, offset, count);
			}
			catch (IOException ex)
			{
				int hRForException = Marshal.GetHRForException(ex);
				// For this HRESULT the device is reported as removed and the read ends with 0
				// bytes. Any other IOException is rethrown unchanged.
				if (hRForException == -2147023729)
				{
					_dev.OnDeviceRemoved();
					return 0;
				}
				throw;
			}
		}

		public IAsyncResult BeginReadInputReport(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _dev.BeginRead(buffer, offset, count, callback, state);
		}

		public int EndReadInputReport(IAsyncResult asyncResult)
		{
			try
			{
				return _dev.EndRead(asyncResult);
			}
			catch (ObjectDisposedException)
			{
				// A read still pending when the device is disposed ends as 0 bytes instead of
				// throwing.
				return 0;
			}
			catch (IOException ex)
			{
				int hRForException = Marshal.GetHRForException(ex);
				if (hRForException == -2147023729)
				{
					_dev.OnDeviceRemoved();
					return 0;
				}
				throw;
			}
		}

		public void WriteOutputReport(byte[] data, int offset, int count)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException("dev");
			}
			_dev.WriteOutput(data, offset, count);
		}

		public string DevicePath
		{
			get
			{
				return _dev.Path;
			}
		}

		public string GetManufacturerName()
		{
			return _dev.GetManufacturerName();
		}

		public string GetProductName()
		{
			return _dev.GetProductName();
		}

		public string GetSerialNumber()
		{
			return _dev.GetSerialNumber();
		}

		public int VendorId
		{
			get
			{
				return _dev.VendorAndProduct.VendorId;
			}
		}

		public int ProductId
		{
			get
			{
				return _dev.VendorAndProduct.ProductId;
			}
		}

		public int Revision
		{
			get
			{
				return _dev.VendorAndProduct.Revision;
			}
		}

		public int FeatureReportByteLength
		{
			get
			{
				return Capabilities.FeatureReportByteLength;
			}
		}

		public int OutputReportByteLength
		{
			get
			{
				return Capabilities.OutputReportByteLength;
			}
		}

		public int InputReportByteLength
		{
			get
			{
				return Capabilities.InputReportByteLength;
			}
		}

		public int Usage
		{
			get
			{
				return Capabilities.Usage;
			}
		}

		public int UsagePage
		{
			get
			{
				// The cast to ushort keeps only the low 16 bits, so the result lies between 0 and
				// 65535 and is never negative.
				return (ushort)Capabilities.UsagePage;
			}
		}

		public bool GetFeatureReport(byte[] buffer, out int nRead)
		{
			return _dev.GetFeatureReport(buffer, out nRead);
		}

		public bool SetFeatureReport(byte[] buffer)
		{
			return _dev.SetFeatureReport(buffer);
		}

		/// <summary>
		/// Puts the report ID in byte 0 of a buffer sized to the feature report length, and returns
		/// null when the read fails. One is added to the reported count before trimming: with a
		/// 9-byte buffer, a count of 8 returns the whole buffer, while a count of 4 returns a new
		/// 5-byte copy.
		/// </summary>
		public byte[] GetFeatureReport(byte reportId)
		{
			byte[] array = new byte[FeatureReportByteLength];
			array[0] = reportId;
			int nRead;
			if (!GetFeatureReport(array, out nRead))
			{
				return null;
			}
			nRead++;
			if (nRead == array.Length)
			{
				return array;
			}
			byte[] array2 = new byte[nRead];
			Array.Copy(array, array2, nRead);
			return array2;
		}

		public void FlushQueue()
		{
			_dev.FlushQueue();
		}

		public IHidDevice Open()
		{
			return this;
		}

		public override string ToString()
		{
			return string.Format("{0:x4}:{1:x4} ({2} {3})", VendorId, ProductId, GetManufacturerName(), GetProductName());
		}
	}
}
