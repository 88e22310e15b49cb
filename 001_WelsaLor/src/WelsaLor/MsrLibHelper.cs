using System.Threading;

using MsrLib;

namespace WelsaLor
{
	/// <summary>
	/// Event is the chosen result event, or null if none arrived. Timeout is set only when Run
	/// reports a timeout.
	/// </summary>
	public class SingleEventOperationResult
	{
		public MsrOperationEventArgs Event;
		public bool Timeout;
	}

	public static class MsrLibHelper
	{
		/// <summary>
		/// Called from the cancellation registration. Exceptions are swallowed because they would
		/// otherwise surface from CancellationTokenSource.Cancel in the caller's thread.
		/// </summary>
		private static void AbortOperation(object state)
		{
			try
			{
				((IMsrOperation)state).Abort("Cancel requested");
			}
			catch { }
		}

		public static SingleEventOperationResult RunSingleEventOperation(this IMsrOperation op, CancellationToken cancelToken, int timeout)
		{
			// Disposing the registration when the method returns stops a later cancel from
			// aborting an operation that has already finished.
			using (CancellationTokenRegistration reg = cancelToken.Register(AbortOperation, op))
			{
				SingleEventOperationResult result = new SingleEventOperationResult();
				op.Event += (sender, e) =>
				{
					// we dont' want to stomp a transaction with an incomplete result, but typically the server sends back a 
					// PassThruIncompleteResult and also a PassThruError. The later (error) is typically what we want to show clients
					// in the UI, so we only set this once. (But not only for success, because UI needs to know the real error too.)
					if (result.Event == null || e.EventType != MsrEventType.PassThruIncompleteResult) result.Event = e;
				};
				// The handler is attached before Begin so that early events are not missed.
				op.Begin();
				MsrOperationRunResult rr = op.Run(null, timeout, true);
				if (rr == MsrOperationRunResult.Timeout)
				{
					result.Timeout = true;
				}
				return result;
			}
		}
	}
}
