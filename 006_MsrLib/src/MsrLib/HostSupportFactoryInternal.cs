using System;
using System.Diagnostics.CodeAnalysis;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// This class is not intended to be implemented directly
	/// by our customers but must be public for use by a border layer
	/// through our public API.
	/// </summary>
	[SuppressMessage ("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
	public abstract class HostSupportFactoryInternal : IDisposable
	{
		/// <summary>
		/// Called once per host support instance; the factory receives the kernel, logger, local
		/// storage and device properties to pass along.
		/// </summary>
		public abstract HostSupportInternal CreateInstance (MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props);

		public virtual void Dispose()
		{
		}
	}
}
