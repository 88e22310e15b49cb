using System;

namespace MsrLib {
	internal class CardReadEventCallbacks : MsrEventInternalCallbacks, ICardReadEventCallbacks {
		/// <summary>
		/// Record new payment options that are set while in the middle of a transaction
		/// </summary>
		private PaymentOptions _newPaymentOptions;
		public object UserData;
		public PaymentOptions NewPaymentOptions {
			get {
				return _newPaymentOptions;
			}
		}

		public CardReadEventCallbacks(IMsrOperation ownerOperation, MsrLib.Logging.IMsrLogger logger)
			:
			base(ownerOperation, logger, true) {
		}

		/// <summary>
		/// Update the payment options (with txn keys) of the current call.  This
		/// field is final upon specifying.
		/// </summary>
		/// <remarks>
		/// It is an error condition to specify this while outside the upcall
		/// </remarks>
		/// <exception cref="InvalidOperationException">Attempt to perform this action outside of an upcall</exception>
		public void UpdatePaymentOptions(PaymentOptions options) {
			MsrEventState oldState;
			// The state check and the move to Complete happen under SyncRoot, so only one call can
			// succeed; any later call finds Complete and throws.
			lock (SyncRoot) {
				oldState = EventState;
				if (oldState == MsrEventState.Interrupted || oldState == MsrEventState.InProgress) {
					// Simply record the new payment options to use, for the upcall.
					_newPaymentOptions = options;
					_eventState = MsrEventState.Complete;
					// Raised while still holding SyncRoot, with the state that was replaced.
					TryRaiseEventComplete(null, oldState);
				} else {
					throw new InvalidOperationException("UpdatePaymentOptions() called on invalid event state " + EventState);
				}
			}
		}
	}
}
