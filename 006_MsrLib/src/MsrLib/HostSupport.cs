/*
 * HostSupport keeps the kernel and an optional logger and offers logging helpers that do nothing
 * when the logger is null. DefaultHostSupport is a HostSupportInternal reached through its static
 * Factory. It takes no action after an authorization, a bad auth response or a key load, supplies
 * no MAC calculator and no Interac sequence number, and asks for a follow-up only when issuer
 * script results are present.
 */
using MsrLib.Logging;

namespace MsrLib
{
	internal abstract class HostSupport
	{
		private readonly IMsrLogger _logger;
		protected readonly MsrLibKernelImpl _kernel;

		internal HostSupport (MsrLibKernelImpl kernel, IMsrLogger logger)
		{
			_kernel = kernel;
			_logger = logger;
		}

		protected bool WillLog (MsrLogLevel level)
		{
			var loggerobj = _logger;
			return loggerobj == null ? false : loggerobj.WillLog (level);
		}

		protected void LogMessage (MsrLogLevel level, string format, params object[] args)
		{
			var loggerobj = _logger;
			if (loggerobj != null) {
				if (loggerobj.WillLog(level)) {
					loggerobj.LogMessage(level, format, args);
				}
			}
		}

		protected void LogMessage (MsrLogLevel level, string message)
		{
			var loggerobj = _logger;
			if (loggerobj != null) {
				if (loggerobj.WillLog(level)) {
					loggerobj.LogMessage(level, message);
				}
			}
		}
	}

	internal class DefaultHostSupport : HostSupportInternal
	{
		public static readonly HostSupportFactoryInternal Factory = new DefaultHostSupportFactory();

		private class DefaultHostSupportFactory : HostSupportFactoryInternal
		{
			/// <summary>
			/// The storage helper and device properties are accepted but not passed to the
			/// instance.
			/// </summary>
			public override HostSupportInternal CreateInstance (MsrLibKernelImpl kernel, Logging.IMsrLogger logger, LocalStorageHelper lsh, MsrLib.MsrDeviceProperties props)
			{
				return new DefaultHostSupport(kernel, logger);
			}
		}

		public override HostSupportAction AfterBadAuthResponse (PaymentState state, HostResponseData result)
		{
			return HostSupportAction.None;
		}

		public override HostSupportAction AfterAuthorize (PaymentState state, HostResponseData result)
		{
			return HostSupportAction.None;
		}

		public override void AfterKeyLoad (PaymentState state, HostResponseData hrd, bool isKeyExchange)
		{
		}

		public DefaultHostSupport (MsrLibKernelImpl kernel, IMsrLogger logger)
			: base (kernel, logger)
		{}

		public override MacCalculator MacCalculator { get { return null; } }

		/// <summary>
		/// A follow-up is required exactly when IssuerScriptResults is non-null.
		/// </summary>
		public override bool IsFollowupRequired (PaymentState state, MsrOperationEventFields f)
		{
			if (f.IssuerScriptResults != null) {
				return true;
			}

			return false;
		}

		public override string InteracSequenceNumber { get { return null; } }
	}
}
