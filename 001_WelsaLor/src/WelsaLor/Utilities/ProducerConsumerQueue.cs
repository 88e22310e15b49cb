/*
 * Runs each queued item through the derived class's ProcessWorkItem on one dedicated consumer
 * thread, which the constructor starts at highest priority. Producers add items to theQueue while
 * holding its lock and then pulse it. The consumer moves everything waiting into myQueue in one
 * step and processes that batch outside the lock, so producers are not blocked while items run.
 * PrepareForShutdown, which Dispose also runs, sets terminating, wakes the consumer and joins it.
 */
using System.Collections.Generic;
using System.Threading;

namespace WelsaLor.Utilities
{

  // A consumer-producer queue (wait,pulse) similar to what is in the
  // help text for the Monitor type.
  public abstract class ProducerConsumerQueue<T> : System.IDisposable
  {
    private Thread consumer;

    private Queue<T> theQueue = new Queue<T>();
    private Queue<T> myQueue = new Queue<T>();
    private bool terminating = false;

    protected abstract void ProcessWorkItem(T item);

    public int maxQueueDepth { get; set; }

    public ProducerConsumerQueue()
    {
      consumer = new Thread(EntryPoint);
      consumer.Priority = ThreadPriority.Highest;
      consumer.Start();
      maxQueueDepth = -1;
    }

    virtual public void PrepareForShutdown()
    {
      if (consumer != null)
      {
        lock (theQueue)
        {
          terminating = true;
          Monitor.Pulse(theQueue);
        }
        consumer.Join();
        consumer = null;
      }
    }
    public void Dispose()
    {
      PrepareForShutdown();
    }

    public void QueueWorkItem(T item)
    {
      // Slows the producer by one second when the consumer's current batch holds more than
      // maxQueueDepth items; the default of -1 turns this off.
      if (maxQueueDepth >= 0 && myQueue.Count > maxQueueDepth)
        Thread.Sleep(1000);

      lock (theQueue)
      {
        // Once shutdown has begun, the item runs at once on the calling thread while the lock is
        // still held.
        if (terminating)
        {
          ProcessWorkItem(item);
          return;
        }
        theQueue.Enqueue(item);
        Monitor.Pulse(theQueue);
      }
    }

    private void EntryPoint()
    {
      // The batch taken once terminating is set is the last, so nothing queued before shutdown is lost.
      bool last = false;
      while (!last)
      {
        lock (theQueue)
        {
          while (theQueue.Count == 0 && !terminating)
            Monitor.Wait(theQueue);
          while (theQueue.Count > 0)
            myQueue.Enqueue(theQueue.Dequeue());
          last = terminating;
        }
        while (myQueue.Count > 0)
          ProcessWorkItem(myQueue.Dequeue());
      }
    }
  }
}
