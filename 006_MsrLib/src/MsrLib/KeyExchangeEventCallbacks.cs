using System;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// Callbacks of a key-exchange event. The POS answers with the host's keys through LoadKeys,
	/// which follows the same state rules as an auth response: the keys are handed on only once the
	/// event is Complete, and a plain Complete() aborts the operation.
	/// </summary>
	internal class KeyExchangeEventCallbacks : AuthorizeEventCallbacks, IKeyExchangeEventCallbacks
	{
		public KeyExchangeEventCallbacks (IMsrOperation ownerOperation, IMsrLogger logger, LoadKeysCallback loadKeysCallback) : base(ownerOperation, logger, new ProcessAuthResponseCallback(loadKeysCallback))
		{
		}

		public void LoadKeys (HostResponseData hrd)
		{
			ProcessAuthResponse (hrd);
		}
	}
}
