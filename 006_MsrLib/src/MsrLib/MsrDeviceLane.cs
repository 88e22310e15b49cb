using System;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// One lane (checkout point) of the kernel, holding at most one attached device. Hosts derive
	/// their own lanes from it through the kernel's LaneFactory.
	/// </summary>
	public class MsrDeviceLane
	{
		private readonly MsrLibKernelImpl _kernel;
		private readonly int _laneId;
		private IMsrLogger _logger;
		private bool _laneOpen;
		private bool? _autoAttachNewDevices;
		private MsrDeviceInstance _device;

		public MsrDeviceLane(MsrDeviceLaneCreateParams cp)
		{
			_kernel = cp.Kernel;
			_laneId = cp.LaneId;
			_logger = cp.LogTarget;
		}

		public int LaneId
		{
			get { return _laneId; }
		}

		/// <summary>
		/// The attached device, or null.
		/// </summary>
		public IMsrDeviceInstance Device
		{
			get { return _device; }
		}

		public IMsrLogger Logger
		{
			get { return _logger; }
			set { _logger = value; }
		}

		public IMsrLogger GetLogger()
		{
			return _logger;
		}

		/// <summary>
		/// A driver-specific command to the attached device.
		/// </summary>
		public object Ioctl(int code, object arg)
		{
			return Device.Ioctl(code, arg);
		}

		protected bool WillLog(MsrLogLevel level)
		{
			IMsrLogger logger = _logger;
			return logger != null && logger.WillLog(level);
		}

		protected void LogMessage(MsrLogLevel level, string message)
		{
			IMsrLogger logger = _logger;
			if (logger != null && logger.WillLog(level))
				logger.LogMessage(level, message);
		}

		protected void LogMessage(MsrLogLevel level, string format, params object[] args)
		{
			IMsrLogger logger = _logger;
			if (logger != null && logger.WillLog(level))
				logger.LogMessage(level, format, args);
		}

		public event EventHandler DeviceAttached;
		public event EventHandler DeviceRemoved;

		/// <summary>
		/// Null follows the kernel's AutoAttachNewDevices.
		/// </summary>
		public bool? AutoAttachNewDevices
		{
			get { return _autoAttachNewDevices; }
			set { _autoAttachNewDevices = value; }
		}

		/// <summary>
		/// Tells the attached device, and any device attached later, whether the lane is open.
		/// </summary>
		public void SetLaneOpen(bool open)
		{
			_laneOpen = open;
			MsrDeviceInstance device = _device;
			if (device != null)
				device.Driver.SetLaneOpen(open);
		}

		/// <summary>
		/// A lane takes a device only while it has none; an automatic attach also needs
		/// AutoAttachNewDevices.
		/// </summary>
		public bool CanAttachDevice(bool manual)
		{
			if (_device != null)
				return false;
			return manual || (_autoAttachNewDevices ?? _kernel.AutoAttachNewDevices);
		}

		/// <summary>
		/// Gives the driver its logger, local storage and host support, initializes it and makes
		/// it this lane's device. False when the lane already has one.
		/// </summary>
		internal bool AttachToDevice(IMsrDeviceDriver driver, MsrDeviceProperties props)
		{
			if (_device != null)
				return false;

			driver.LogTarget = _logger;
			LocalStorageHelper lsh = new LocalStorageHelper(_kernel.LocalStorageService, this, props.ConfigKey);
			driver.LocalStorageHelper = lsh;
			HostSupportFactoryInternal hsf = _kernel.HostSupportFactoryInternal ?? DefaultHostSupport.Factory;
			driver.HostSupport = hsf.CreateInstance(_kernel, _logger, lsh, props);

			MsrDeviceInstance device = new MsrDeviceInstance(this, driver, props);
			driver.DeviceAttaching(device);
			driver.Initialize(_laneOpen);
			_device = device;
			driver.DeviceRemoved += Driver_DeviceRemoved;
			driver.DeviceAttached();

			LogMessage(MsrLogLevel.Verbose, "Lane {0}: device attached: {1}", _laneId, driver.DevicePath);
			RaiseEvent(DeviceAttached);
			return true;
		}

		private void Driver_DeviceRemoved(object sender, EventArgs e)
		{
			DetachDevice();
		}

		/// <summary>
		/// Drops the attached device: the driver is told and disposed, the device instance's
		/// AfterDisconnect callbacks run and DeviceRemoved is raised.
		/// </summary>
		public void DetachDevice()
		{
			MsrDeviceInstance device;
			lock (this)
			{
				device = _device;
				if (device == null)
					return;
				_device = null;
			}
			IMsrDeviceDriver driver = device.Driver;
			driver.DeviceRemoved -= Driver_DeviceRemoved;
			try
			{
				driver.DeviceDetached();
			}
			finally
			{
				driver.Dispose();
				device.SetDisconnected();
			}
			LogMessage(MsrLogLevel.Verbose, "Lane {0}: device removed", _laneId);
			RaiseEvent(DeviceRemoved);
		}

		private void RaiseEvent(EventHandler eh)
		{
			if (eh != null)
				eh(this, EventArgs.Empty);
		}
	}
}
