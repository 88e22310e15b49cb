using MsrLib.Logging;
namespace MsrLib
{
	/// <summary>
	/// Creation parameters for one lane. Kernel and lane id are fixed at construction, while the
	/// log target can be replaced later.
	/// </summary>
	public class MsrDeviceLaneCreateParams
	{
		private readonly int _laneId;
		private readonly MsrLibKernelImpl _kernel;
		private IMsrLogger _logTarget;
		internal MsrDeviceLaneCreateParams(MsrLibKernelImpl kernel, int laneId, IMsrLogger logTarget)
		{
			_kernel = kernel;
			_laneId = laneId;
			_logTarget = logTarget;
		}

		internal MsrLibKernelImpl Kernel
		{
			get { return _kernel; }
		}

		/// <summary>
		/// Lane identifier assigned when we started counting them
		/// </summary>
		public int LaneId
		{
			get { return _laneId; }
		}

		/// <summary>
		/// Target to which all log messages will be written
		/// </summary>
		/// <remarks>
		/// The log target can be changed after the instance has been constructed.
		/// This is a provision to provide more-verbose logging in support cases
		/// using a custom implementation of <see cref="IMsrLogger"/> .
		/// </remarks>
		public IMsrLogger LogTarget
		{
			get { return _logTarget; }
			// No locking here, so code that already holds the old logger keeps using it until it
			// reads LogTarget again.
			set { _logTarget = value; }
		}
	}
}
