/*
 * Processes queued items one at a time, in queue order, on a thread-pool thread, while subclasses
 * supply the work and the failure handling.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MiscUtils
{
  public abstract class SerializedWorkQueue<T>
  {
    private Queue<T> _queue = new Queue<T>();
    /// <summary>
    /// Set when a dispatch loop is scheduled, and cleared when the loop finds the queue empty or
    /// stops after a failure.
    /// </summary>
    bool _threadRunning = false;

    public void QueueWorkItem(T item)
    {
      lock (_queue)
      {
        _queue.Enqueue(item);
        _StartDispatcher();
      }
    }

    private void _StartDispatcher()
    {
      if (!_threadRunning)
      {
        _InvokeDispatcher();
        _threadRunning = true;
      }
    }

    protected void RestartDispatcher()
    {
      lock (_queue)
      {
        _StartDispatcher();
      }
    }

    private void _InvokeDispatcher()
    {
      ThreadPool.QueueUserWorkItem(DispatchEvents);
    }

    /// <summary>
    /// Dequeues under the lock but processes outside it, so producers can keep queuing. After a
    /// failure the loop ends, and any remaining items wait until QueueWorkItem or RestartDispatcher
    /// starts a new loop.
    /// </summary>
    private void DispatchEvents(object unused)
    {
      while (true)
      {
        T item;
        lock (_queue)
        {
          if (_queue.Count == 0)
          {
            _threadRunning = false;
            return;
          }
          item = _queue.Dequeue();
        }

        try
        {
          ProcessWorkItem(item);
        }
        catch (Exception ex)
        {
          WorkItemFailed(item, ex);
          break;
        }
      }
      _threadRunning = false;
    }


    protected abstract void ProcessWorkItem(T item);

    protected abstract void WorkItemFailed(T item, Exception ex);
  }
}
