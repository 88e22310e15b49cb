/*
 * Runs queued items one at a time, in order, on thread-pool threads. At most one dispatcher loop
 * is started at a time, tracked by _threadRunning under the _queue lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelsaLor.Utilities
{
  public abstract class SerializedWorkQueue<T>
  {
    Queue<T> _queue = new Queue<T>();
    bool _threadRunning;

    protected abstract void ProcessWorkItem(T item);
    protected abstract void WorkItemFailed(T item, Exception ex);

    public void QueueWorkItem(T item)
    {
      lock (_queue)
      {
        _queue.Enqueue(item);
        _StartDispatcher();
      }
    }

    void _StartDispatcher()
    {
      if (!_threadRunning)
      {
        _InvokeDispatcher();
        // Setting the flag after queuing the dispatcher works because the dispatcher must take the
        // same lock before it can clear the flag.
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


    void _InvokeDispatcher()
    {
      ThreadPool.QueueUserWorkItem(DispatchEvents);
    }

    void DispatchEvents(object unused)
    {
      while (true)
      {
        T workItem;
        lock (_queue)
        {
          if (_queue.Count == 0)
          {
            _threadRunning = false;
            return;
          }
          workItem = _queue.Dequeue();
        }
        try
        {
          ProcessWorkItem(workItem);
        }
        catch (Exception ex)
        {
          // After a failure the loop stops, and any later items stay queued until the next
          // QueueWorkItem or RestartDispatcher starts a new dispatcher.
          this.WorkItemFailed(workItem, ex);
          break;
        }
      }
      _threadRunning = false;
    }

  }

}
