using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MsrLib;
using USB.HID.Interop;
using System.IO;
using System.ComponentModel;

namespace USB.HID
{
	/// <summary>
	/// Represents USB HID device.
	/// </summary>
	/// <remarks>
	/// <para>USB HID class is a driver class for processing devices conforming to HID 
	/// specification. HID class implements <see cref="IDisposable"/> interface.</para>
	/// </remarks>
	internal class HidDevice : IDisposable
	{
		private const int ERROR_INVALID_FUNCTION = 1;
		private const int ERROR_DEVICE_NOT_CONNECTED = 1167;

		private DeviceStream _ds;
		private HidDevAttributes _vendprod;
		private bool _haveCaps;
		private bool _loaded;
		private HidPreparsedData _preparsed;
		private HidDevCapabilities _devcaps;

		/// <summary>
		/// Returns GUID that is used on 
		/// Microsoft Windows platform to identify HID devices.
		/// </summary>
		public static Guid HidGuid
		{
			get { return HidDll.HidD_GetHidGuid(); }
		}

		/// <summary>
		/// Tries to open HID device.
		/// </summary>
		/// <param name="device">A device to open.</param>
		/// <param name="accessMode">Access mode required to open device.</param>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="DeviceIOException" />
		/// <returns>Returns opened HID device.</returns>
		public static HidDevice Open(SetupDeviceInstaller.DeviceInfo device, HidDeviceAccess accessMode)
		{
			// Only the first HID interface is used; a device exposing none throws
			// InvalidOperationException.
			SetupDeviceInstaller.DeviceInterface[] interfaces = device.GetInterfaces(HidGuid);
			if (interfaces.Length == 0) {
				throw new InvalidOperationException("The passed device does not expose a HID interface");
			}
			return Open(interfaces[0], accessMode);
		}

		/// <summary>
		/// Tries to open HID device.
		/// </summary>
		/// <param name="deviceInterface">A device state to open.</param>
		/// <param name="accessMode">Access mode required to open device.</param>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="DeviceIOException" />
		/// <returns>Returns opened HID device.</returns>
		public static HidDevice Open(SetupDeviceInstaller.DeviceInterface deviceInterface, HidDeviceAccess accessMode)
		{
			if (deviceInterface.Paths.Length == 0) {
				throw new InvalidOperationException("The passed device instance does not have any paths to access it from userspace!");
			}
			// Only the first path is opened. FileShare.ReadWrite lets other handles to the device
			// stay open alongside this one. The cast keeps the numeric value, so HidDeviceAccess
			// members must match FileAccess values.
			return new HidDevice(deviceInterface.Paths[0], (FileAccess) accessMode, FileShare.ReadWrite, true);
		}

		/// <summary>
		/// Tries to open HID device.
		/// </summary>
		/// <param name="path">Device path.</param>
		/// <param name="accessMode">FileAccess required to open device.</param>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="DeviceIOException" />
		/// <returns>Returns opened HID device.</returns>
		public static HidDevice Open(string path, HidDeviceAccess accessMode)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			return new HidDevice(path, (FileAccess) accessMode, FileShare.ReadWrite, true);
		}

		/// <summary>
		/// Find all attached HID devices with a given vendor and product IDs.
		/// </summary>
		/// <param name="VendorId">The vendor ID to check for.</param>
		/// <param name="ProductId">The product ID to check for.</param>
		/// <returns>An array of HIDDevices. Caller should release all of them.</returns>
		public static HidDevice[] FindDevices(ushort VendorId, ushort ProductId) {
			return FindDevices(new SimpleHidDeviceFilter(VendorId, ProductId), Guid.Empty, HidDeviceAccess.ReadWrite);
		}

		///<summary>Creates a filter interface for use by FindDevices.</summary>
		///<param name="vendorId">the USB Vendor ID</param>
		///<param name="productId">the USB product ID</param>
		public static IHidDeviceFilter CreateMatchFunction(int vendorId, int productId) {
			return new SimpleHidDeviceFilter(vendorId, productId);
		}

		public static readonly Guid GUID_DEVINTERFACE_KEYBOARD = new Guid("{884b96c3-56ef-11d1-bc8c-00a0c91405dd}");

		///<summary>
		///Find all attached HID devices with matching the given criteria,
		///The filter function is passed the handle, vendor ID, and product ID,
		///and should return true if the device should be included.
		///</summary>
		/// <param name="deviceFilter">A function to test for device acceptability</param>
		/// <param name="classGuid">System class of devices to enumerate</param>
		/// <param name="accessMode">Required access mode for device</param>
		/// <returns>An array of HIDDevices. Caller should close them all.</returns>
		public static HidDevice[] FindDevices(IHidDeviceFilter deviceFilter, Guid classGuid, HidDeviceAccess accessMode) {
			var devices = new List<HidDevice>();
			// Guid.Empty selects the HID interface class; the same GUID is used both to enumerate
			// devices and to pick each device's interface.
			Guid detectionGuid = (classGuid == Guid.Empty) ? HidGuid : classGuid;
			var list = SetupDeviceInstaller.DeviceInfoSet.GetClassDevices(detectionGuid, null, IntPtr.Zero, SetupDeviceInstaller.GetClassDevsFlags.Present | SetupDeviceInstaller.GetClassDevsFlags.DeviceInterface);
			// Each device is handled in its own try, so a failing device is skipped without ending
			// the enumeration.
			foreach (var info in list) {
				HidDevice hidDevice = null;
				try {
					// Check whether this is a HID device
					var intfs = info.GetInterfaces(detectionGuid);
					if (intfs.Length > 0) {
						var intf = intfs[0];
						// First filter pass runs on setup information before opening, so rejected
						// devices are never opened.
						if (deviceFilter != null && !deviceFilter.IsDeviceAcceptable(info, intf)) {
							continue;
						}
						string devicePath = intf.Paths[0];
						DeviceStream ds;
						// Devices that cannot be opened with the requested access are skipped
						// silently.
						if (!DeviceStream.TryCreateDeviceStream(devicePath, (FileAccess) accessMode, FileShare.ReadWrite, true /* for backward-compatibilty */, out ds)) {
							continue;
						}
						hidDevice = new HidDevice(ds);
						// Second filter pass needs the opened device, e.g. to read vendor and
						// product IDs; rejected devices are closed here.
						if (deviceFilter == null || deviceFilter.IsDeviceAcceptable(hidDevice)) {
							devices.Add(hidDevice);
						} else {
							hidDevice.Dispose();
						}
						// Cleared once the device is either listed or disposed, so the catch below
						// never disposes a device the caller will receive.
						hidDevice = null;
					}
				} catch {
					if (hidDevice != null) {
						hidDevice.Dispose();
					}
				}
            }
            // The caller owns every returned device and must dispose it; an empty array means none
            // matched or none could be opened.
            return devices.ToArray();
        }

		/// <summary>
		/// Utility class that simply filters devices by Vendor ID and product ID.
		/// </summary>
		private class SimpleHidDeviceFilter : IHidDeviceFilter
		{
			private readonly ushort vendorId;
			private readonly ushort productId;
			/// <summary>
			/// The casts keep only the low 16 bits, e.g. 0x10001 becomes 1.
			/// </summary>
			public SimpleHidDeviceFilter(int vendorId, int productId)
			{
				this.vendorId = (ushort)vendorId;
				this.productId = (ushort)productId;
			}

			/// <summary>
			/// Vendor and product IDs are known only once the device is open, so this pass accepts
			/// everything.
			/// </summary>
			public bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo, SetupDeviceInstaller.DeviceInterface deviceInterface) {
				return true;
			}

			public bool IsDeviceAcceptable(HidDevice device)
			{
				HidDevAttributes attrs = device.VendorAndProduct;
				return attrs.VendorId == vendorId && attrs.ProductId == productId;
			}
		}

		/// <summary>
		/// Disposes all device (or streams) in list
		/// </summary>
		/// <remarks>
		/// This is helper method to reduce cleanup code on application exit
		/// or in the other scenarios.
		/// All exceptions are swallowed in this method and not reported elswhere.
		/// </remarks>
		public static void DisposeDevices(IEnumerable<HidDevice> deviceList)
		{
			// A null list is a no-op, null entries are skipped, and one failing Dispose does not
			// stop the rest.
			if (deviceList == null) {
				return;
			}
			foreach (HidDevice device in deviceList)
			{
				try {
					if (device != null) {
						device.Dispose();
					}
				} catch {
					// ignore
				}
			}
		}

		/// <summary>
		/// Retreives name of HID vendor.
		/// </summary>
		public string GetManufacturerName()
		{
			return HidDll.HidD_GetManufacturerString(this);
		}

		/// <summary>
		/// Retreives product name of HID device from manufacturer.
		/// </summary>
		public string GetProductName()
		{
			return HidDll.HidD_GetProductString(this);
		}

		/// <summary>
		/// Retreives serial number of HID device.
		/// </summary>
		public string GetSerialNumber()
		{
			return HidDll.HidD_GetSerialNumberString(this);
		}

		public string Path
		{
			get {
				return _ds.Path;
			}
		}

		/// <summary>
		/// Raised when device is removed from HID stack.
		/// </summary>
		public event HidDeviceRemovedHandler DeviceRemoved;

		/// <summary>
		/// "this" device has been removed due to USB pnp events.
		/// </summary>
		public void OnDeviceRemoved() {
			// Copied to a local so a handler removed on another thread between the check and the
			// call cannot cause a null invocation.
			HidDeviceRemovedHandler deviceRemoved = DeviceRemoved;
			if (deviceRemoved != null)
				deviceRemoved(this, System.EventArgs.Empty);
		}

		public DeviceStream Stream {
			get { return _ds; }
		}

		/// <summary>
		/// Returns device handle when required, null otherwise
		/// </summary>
		private IntPtr DeviceHandle
		{
			get { return _ds.Handle; }
		}

		/// <summary>
		/// Tries to load preparsed data an all data associated with it
		/// </summary>
		///
		public HidPreparsedData PreparsedData
		{
			get
			{
				// Loaded on first access; load() rechecks under the lock, so concurrent callers
				// parse only once.
				if (_preparsed == null) {
					load();
				}
				return _preparsed;
			}
		}

		/// <summary>
		/// Returns vendor and product of this device.
		/// </summary>
		public HidDevAttributes VendorAndProduct
		{
			get
			{
				return _vendprod;
			}
		}

		/// <summary>
		/// Initializes instance of HID device.
		/// </summary>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="DeviceIOException" />
		public HidDevice(string path, FileAccess access, FileShare share, bool async) : this(new DeviceStream(path, access, share, async))
		{
		}

		/// <summary>
		/// Initializes instance of HID device.
		/// </summary>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="DeviceIOException" />
		public HidDevice(DeviceStream ds)
		{
			_ds = ds;
			// From here the stream belongs to this device. On any failure it is disposed here,
			// since the caller gets no instance to dispose.
			try {
				// check entrance criterion
				bool success = HidDll.HidD_GetAttributes(_ds.Handle, out _vendprod);
				if (!success) {
					int error = Marshal.GetLastWin32Error();
					// ERROR_INVALID_FUNCTION is tolerated: the device is kept with default
					// attributes instead of failing.
					if (error != ERROR_INVALID_FUNCTION) {
						throw new HidDeviceException("HidD_GetAttributes failed", new Win32Exception(error));
					} else {
						_vendprod = new HidDevAttributes();
					}
				}
			} catch {
				_ds.Dispose();
				throw;
			}
        }

		private void load()
		{
			lock (this) {
				if (!_loaded) {
					IntPtr preparsedPtr;
					bool success = HidDll.HidD_GetPreparsedData(DeviceHandle, out preparsedPtr);
					if (!success) {
						// _loaded stays false on failure, so a later access retries the call.
						throw new HidDeviceException("HidD_GetPreparsedData failed!", new Win32Exception());
					} else {
						_preparsed = new HidPreparsedData(preparsedPtr);
						_loaded = true;
					}
				}
			}
		}

#region Capabilities

		/// <summary>
		/// Gets device capabilities
		/// </summary>
		public HidDevCapabilities Capabilities
		{
			get {
				// Same monitor as load(); reentering it from this thread through PreparsedData is
				// allowed. Capabilities are cached only after a successful parse.
				lock (this) {
					if (!_haveCaps) {
						HidPStatus result = HidDll.HidP_GetCaps(PreparsedData, out _devcaps);
						if (result != HidPStatus.Success) {
							throw new HidParserException(result);
						}
						_haveCaps = true;
					}
                    return _devcaps;
                }
			}
		}
#endregion

#region IDisposable

		public void Dispose()
		{
			lock (this) {
				DoDispose();
			}
		}

		private void DoDispose()
		{
			// Dropping handlers first means OnDeviceRemoved reaches no subscriber after disposal,
			// and the device stops referencing them.
			DeviceRemoved = null;
			_ds.Dispose();
		}

#endregion IDisposable

#region Reading input

		/// <summary>
		/// Synchronously reads input data from device.
		/// </summary>
		public int ReadInput(byte[] buffer, int offset, int count)
		{
			return _ds.Read(buffer, offset, count);
		}

		/// <summary>
		/// Initiate an Asynchronous read from the device stream.
		/// </summary>
		/// <remarks>
		/// <para>The <see cref="EndRead"/> method should be called when the asynchronous read operation completes.</para>
		/// <para>Once the Asynchronous read operation has been Initiated, <b>DO NOT</b> use this stream object
		/// to perform any operations other than an <see cref="EndRead"/> or <see cref="Dispose"/>.</para>
		/// </remarks>
		public IAsyncResult BeginRead(byte[] array, int offset, int numBytes, AsyncCallback userCallback, Object stateObject)
		{
		   return _ds.BeginRead( array, offset, numBytes, userCallback, stateObject);
		}

		/// <summary>
		/// Synchronously writes output data to device.
		/// </summary>
		public int WriteOutput(byte[] buffer, int offset, int count)
		{
			_ds.Write(buffer, offset, count);
			// Reports the requested count; no count is taken from the stream.
			return count;
		}

		/// <summary>
		///  Wait for a pending asynchronous read to complete.
		/// </summary>
		/// <remarks>
		/// Should only be called once per each call to <see cref="BeginRead"/>.
		/// </remarks>
		/// <exception cref="InvalidOperationException"/>
		public int EndRead(IAsyncResult asyncResult)
		{
			return _ds.EndRead(asyncResult);
		}

#endregion

		/// <summary>
		/// Implicitly converts HIDDevice to handle.
		/// </summary>
		public static implicit operator IntPtr(HidDevice dev)
		{
			// Lets the device be passed where a handle is expected, as in the HidDll calls above.
			// A null device throws NullReferenceException.
			return dev.DeviceHandle;
		}
		
		public byte[] GetFeatureReport(byte reportId)
		{
			// Allocate a new buffer, store the report id, and request the report.
			byte[] reportData = new byte[Capabilities.FeatureReportByteLength];

			// Byte 0 carries the report id. The buffer is sized from Capabilities, which loads
			// preparsed data on first use.
			reportData[0] = reportId;
			int nBytesRead;

			// Returns null on failure. Otherwise the result keeps nBytesRead + 1 bytes: with a
			// 9-byte buffer and 5 bytes read, a new 6-byte array; with 8 read, the buffer itself.
			if (!GetFeatureReport(reportData, out nBytesRead)) {
				// Failure
				return null;
			}
			// Success!
			if (nBytesRead + 1 != reportData.Length) {
				// Need to trim the result.
				byte[] report = new byte[nBytesRead + 1];
				System.Array.Copy(reportData, 0, report, 0, nBytesRead + 1);
				return report;
			}
			return reportData;
		}

        private const int IOCTL_HID_GET_FEATURE = 721298;
        
		public bool GetFeatureReport(byte[] buffer, out int nBytesRead)
		{
			// The whole buffer, report id in byte 0 included, is the output buffer; no input
			// buffer is sent.
			return _ds.IoControl(IOCTL_HID_GET_FEATURE, null, 0, 0, buffer, 0, buffer.Length, out nBytesRead);
		}

		public bool FlushQueue() {
			return HidDll.HidD_FlushQueue(DeviceHandle);
		}

		public bool SetFeatureReport(byte[] buffer) {
			return HidDll.HidD_SetFeature(DeviceHandle, buffer);
		}

		/// <summary>
		/// unchecked is required because 0x8007048F exceeds int.MaxValue, so as an int it is
		/// negative. Its low 16 bits, 0x048F, equal ERROR_DEVICE_NOT_CONNECTED (1167).
		/// </summary>
		public const int HR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
	}
}
