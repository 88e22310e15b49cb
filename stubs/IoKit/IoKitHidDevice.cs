// Stands in for the macOS IOKit proxy assembly's opened HID device (MsrLibIoKitProxy.IoKitHidDevice):
// reports go through IOHIDDeviceRef; input reports, which need a run loop, are not provided.
using System;
using System.IO;
using MsrLib;
using MsrLib.IoKit;

namespace MsrLibIoKitProxy
{
	internal class IoKitHidDevice : IoKitHidDeviceCommon, IHidDevice
	{
		public IoKitHidDevice (IOHIDDeviceRef dev) : base (dev) { }

		public event EventHandler DeviceRemoved;

		public int ReadInputReport (byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException ("Input reports are not provided");
		}

		public IAsyncResult BeginReadInputReport (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			throw new NotSupportedException ("Input reports are not provided");
		}

		public int EndReadInputReport (IAsyncResult asyncResult)
		{
			throw new NotSupportedException ("Input reports are not provided");
		}

		public void WriteOutputReport (byte[] data, int offset, int count)
		{
			int rc = _dev.SetReport (IOHIDReportType.kIOHIDReportTypeOutput, data, offset, count);
			if (rc != 0)
				throw new IOException ("IOHIDDeviceSetReport failed: " + rc);
		}

		public byte[] GetFeatureReport (byte reportId)
		{
			byte[] buffer = new byte[FeatureReportByteLength];
			buffer[0] = reportId;
			int nRead;
			return GetFeatureReport (buffer, out nRead) ? buffer : null;
		}

		public bool GetFeatureReport (byte[] buffer, out int nRead)
		{
			nRead = buffer.Length - 1;
			return _dev.GetReport (IOHIDReportType.kIOHIDReportTypeFeature, buffer, 0, ref nRead) == 0;
		}

		public bool SetFeatureReport (byte[] buffer)
		{
			return _dev.SetReport (IOHIDReportType.kIOHIDReportTypeFeature, buffer, 0, buffer.Length) == 0;
		}

		public void FlushQueue ()
		{
		}

		public void Dispose ()
		{
			_dev.Dispose ();
		}
	}
}
