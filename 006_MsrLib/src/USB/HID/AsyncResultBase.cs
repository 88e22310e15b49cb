using System;
using System.Threading;

namespace USB.HID
{
	/// <summary>
	/// An IAsyncResult that a derived class completes with SetCompleted: the wait handle is
	/// signalled, then the callback runs.
	/// </summary>
	internal abstract class AsyncResultBase : IAsyncResult
	{
		private readonly AsyncCallback _callback;
		private readonly object _state;
		private volatile bool _completed;
		private bool _completedSynchronously;
		protected EventWaitHandle waitHandle;

		protected AsyncResultBase(AsyncCallback callback, object state)
		{
			_callback = callback;
			_state = state;
		}

		public object AsyncState
		{
			get { return _state; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				lock (this)
				{
					if (waitHandle == null)
						waitHandle = new ManualResetEvent(_completed);
					return waitHandle;
				}
			}
		}

		public bool CompletedSynchronously
		{
			get { return _completedSynchronously; }
		}

		public bool IsCompleted
		{
			get { return _completed; }
		}

		protected void SetCompleted(bool completedSynchronously)
		{
			lock (this)
			{
				_completedSynchronously = completedSynchronously;
				_completed = true;
				if (waitHandle != null)
					waitHandle.Set();
			}
			if (_callback != null)
				_callback(this);
		}
	}
}
