using System;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// What a driver asks of the payment host's rules: MACs, the Interac sequence number and what
	/// to do after an authorization or a key load. The virtual members do nothing by default.
	/// </summary>
	internal abstract class HostSupportInternal : HostSupport
	{
		protected HostSupportInternal (MsrLibKernelImpl kernel, IMsrLogger logger)
			: base (kernel, logger)
		{
		}

		public abstract HostSupportAction AfterBadAuthResponse (PaymentState state, HostResponseData result);

		public abstract HostSupportAction AfterAuthorize (PaymentState state, HostResponseData result);

		public abstract void AfterKeyLoad (PaymentState state, HostResponseData hrd, bool isKeyExchange);

		public abstract MacCalculator MacCalculator { get; }

		public abstract bool IsFollowupRequired (PaymentState state, MsrOperationEventFields f);

		public abstract string InteracSequenceNumber { get; }

		public virtual void BeforeKeyExchange (PaymentState state, MsrOperationEventFields f)
		{
		}

		public virtual void BeforeAuthorize (PaymentState state, MsrOperationEventFields f)
		{
		}

		public virtual object Ioctl (int code, object arg)
		{
			throw new NotSupportedException ("Unsupported host support IOCTL: 0x" + code.ToString ("X8"));
		}

		/// <summary>
		/// Null means the driver's own terminal id is used.
		/// </summary>
		public virtual string GetMacTerminalId ()
		{
			return null;
		}

		/// <summary>
		/// With no keys kept here, any key in the response counts as a change.
		/// </summary>
		public virtual bool AreKeysChanged (PaymentState state, HostResponseData result)
		{
			return result.MacKey != null || result.PinKey != null || result.FieldKey != null;
		}

		/// <summary>
		/// The factory for a configured host support class name, e.g. "GlobalNorth" gives
		/// GlobalNorthHostSupportFactory; null when there is no such factory.
		/// </summary>
		public static HostSupportFactoryInternal GetFactory (string className)
		{
			Type t = typeof (HostSupportInternal).Assembly.GetType ("MsrLib." + className.Trim () + "HostSupportFactory", false, true);
			if (t == null || !typeof (HostSupportFactoryInternal).IsAssignableFrom (t))
				return null;
			return (HostSupportFactoryInternal)Activator.CreateInstance (t);
		}
	}
}
