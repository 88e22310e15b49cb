using System;
using WelsaLor.Utilities;

namespace Atlas.Utilities
{
   /// <summary>
   /// Runs posted events one at a time, in posting order, on the thread pool. When the handler
   /// throws, the failure handler is told and dispatching stops until the next event is posted.
   /// </summary>
   public class EventQueue<T> : SerializedWorkQueue<T>
   {
      readonly Action<T> _dispatch;
      readonly Action<T, Exception, EventQueue<T>> _failed;

      public EventQueue(Action<T> dispatch, Action<T, Exception, EventQueue<T>> failed)
      {
         this._dispatch = dispatch;
         this._failed = failed;
      }

      public void PostEvent(T item)
      {
         this.QueueWorkItem(item);
      }

      protected override void ProcessWorkItem(T item)
      {
         this._dispatch(item);
      }

      protected override void WorkItemFailed(T item, Exception ex)
      {
         this._failed(item, ex, this);
      }
   }
}
