using System;
using System.Diagnostics;
using MsrLib;
using MsrLib.Logging;

namespace MsrLib
{
	internal class AuthorizeEventCallbacks : MsrEventInternalCallbacks, IAuthorizeEventCallbacks
	{
		private HostResponseData _hrd;
		private ProcessAuthResponseCallback _cb;

		public AuthorizeEventCallbacks (IMsrOperation ownerOperation, IMsrLogger logger, ProcessAuthResponseCallback processAuthResponseCallback) : base(ownerOperation, logger, true)
		{
			_cb = processAuthResponseCallback;
		}

		/// <summary>
		/// The auth response is processed only after the event reaches Complete, so an aborted
		/// event never forwards a host response.
		/// </summary>
		protected override void OnEventComplete ()
		{
			base.OnEventComplete ();
			if (this.EventState == MsrEventState.Complete) {
				this.DoProcessAuthResponse (_hrd);
			}
		}

		protected virtual void DoProcessAuthResponse (HostResponseData hrd)
		{
			Debug.Assert (_cb != null);

			_cb (hrd);
		}

		/// <summary>
		/// A plain Complete without a host response is treated as a POS error and aborts the
		/// payment.
		/// </summary>
		public override void Complete ()
		{
			_logger.LogMessage(MsrLogLevel.Warning, "Complete() called on IAuthorizeEventCallbacks object, aborting payment operation");
			this.Abort ("POS did not properly respond to Authorize event");
		}

		public HostResponseData HostResponseData { get { return _hrd; } }

		public void ProcessAuthResponse (HostResponseData hrd)
		{
			lock (SyncRoot) {
				MsrEventState evState = EventState;

				// The response is accepted only while the event is Active or Interrupted; any
				// other state throws.
				switch (evState) {
				case MsrEventState.Interrupted:
				case MsrEventState.Active:
					// NOTE! it is CRUCIAL that we do NOT change the PaymentState at all
					// in this method. Due to the very specific timing of this method can be called,
					// we are guaranteed that the calling thread is the only one that
					// currently valid to do anything with the state, so it is safe to mutate it.

					_hrd = hrd;

					// NOTE! by calling this first we can greatly simply the logic in our message
					// event handler, whereas we know FOR SURE that the POS has responded.
					_eventState = MsrEventState.Complete;
					// The state is set to Complete before raising completion, so OnEventComplete
					// sees Complete and forwards _hrd.
					TryRaiseEventComplete(null, evState);
					break;

				default:
					throw new InvalidOperationException(
						"ProcessAuthResponse() called on invalid event state " + EventState.ToString()
					);
				}
			}
		}
	}
}
