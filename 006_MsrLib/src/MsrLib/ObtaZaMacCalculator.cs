using System;

namespace MsrLib
{
	/// <summary>
	/// MAC blocks for the ObtaZa (Canada) host. The code holds no layout for this host's blocks,
	/// so each request says so rather than sending a wrong MAC.
	/// </summary>
	internal class ObtaZaMacCalculator : MacCalculator
	{
		private readonly HostSupportInternal _hostSupport;

		public ObtaZaMacCalculator (HostSupportInternal hostSupport)
		{
			_hostSupport = hostSupport;
		}

		public override byte[] GetTransactionRequestMacBlock (PaymentState state)
		{
			throw new NotSupportedException ("No transaction request MAC block layout for " + _hostSupport.GetType ().Name);
		}

		public override byte[] GetTransactionResponseMacBlock (PaymentState state)
		{
			throw new NotSupportedException ("No transaction response MAC block layout for " + _hostSupport.GetType ().Name);
		}

		public override byte[] GetKeyLoadResponseMacBlock (PaymentState state)
		{
			throw new NotSupportedException ("No key load response MAC block layout for " + _hostSupport.GetType ().Name);
		}
	}
}
