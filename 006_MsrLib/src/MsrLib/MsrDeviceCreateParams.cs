/*
 * Carries the values handed over when a device object is created: the kernel, the enumerated
 * device, a logger, and whether the device has just been attached. Device and DeviceProperties
 * read through DeviceInfo, so DeviceInfo must be set before either of them is used.
 */
using MsrLib.Logging;

namespace MsrLib
{
	public sealed class MsrDeviceCreateParams
	{
		private EnumeratedDevice _dev;

		private IMsrLogger _logger;

		private bool _isNewlyAttached;

		private MsrLibKernelImpl _kernel;

		public MsrLibKernelImpl Kernel
		{
			get
			{
				return _kernel;
			}
			set
			{
				_kernel = value;
			}
		}

		public EnumeratedDevice DeviceInfo
		{
			get
			{
				return _dev;
			}
			set
			{
				_dev = value;
			}
		}

		public object Device
		{
			get
			{
				return _dev.DeviceObject;
			}
		}

		public MsrDeviceProperties DeviceProperties
		{
			get
			{
				return _dev.Properties;
			}
		}

		public IMsrLogger Logger
		{
			get
			{
				return _logger;
			}
			set
			{
				_logger = value;
			}
		}

		public bool IsNewlyAttached
		{
			get
			{
				return _isNewlyAttached;
			}
			set
			{
				_isNewlyAttached = value;
			}
		}
	}
}
