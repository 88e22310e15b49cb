using System.Collections.Generic;
using System.Threading;

namespace MsrLib
{
	/// <summary>
	/// A blocking queue whose readers can be released: after CancelWaiters, Dequeue still returns
	/// what is queued, then null. Its monitor is the queue itself, so callers may lock it too.
	/// </summary>
	internal sealed class CancelableQueue<T> where T : class
	{
		private readonly Queue<T> _items = new Queue<T>();
		private bool _canceled;

		public void Enqueue(T item)
		{
			lock (this)
			{
				_items.Enqueue(item);
				Monitor.Pulse(this);
			}
		}

		/// <summary>
		/// Waits for an item; null once canceled and empty.
		/// </summary>
		public T Dequeue()
		{
			return TryDequeue(Timeout.Infinite);
		}

		/// <summary>
		/// Waits up to timeout milliseconds for an item; null when none came or once canceled and
		/// empty.
		/// </summary>
		public T TryDequeue(int timeout)
		{
			lock (this)
			{
				while (_items.Count == 0)
				{
					if (_canceled || !Monitor.Wait(this, timeout))
						return null;
				}
				return _items.Dequeue();
			}
		}

		public void CancelWaiters()
		{
			lock (this)
			{
				_canceled = true;
				Monitor.PulseAll(this);
			}
		}
	}
}
