/*
 * Tracks one event's lifecycle as a lock-guarded state machine. From Pending, Complete moves to
 * Complete, Interrupt to Interrupted and Abort to Aborted; from Interrupted, Complete or Abort may
 * follow. Each move to Complete or Aborted raises EventComplete and then PostEventComplete while
 * SyncRoot is still held. An abort first calls the operation's RequestAbort, unless it is a race
 * abort. If completion processing throws, the state is rolled back, an abort is attempted and the
 * exception is rethrown.
 */
using System;
using MsrLib.Logging;
using System.Runtime.CompilerServices;

namespace MsrLib
{
   internal class MsrEventInternalCallbacks : IMsrEventCallbacks
   {
      protected readonly IMsrLogger _logger;
      /// <summary>
      /// In this class it is written only under SyncRoot; the rollback in TryRaiseEventComplete
      /// runs inside a locked caller.
      /// </summary>
      protected MsrEventState _eventState;

      protected void RaiseEventComplete()
      {
         OnEventComplete();
         OnPostEventComplete();
      }

      protected virtual void OnEventComplete()
      {
         // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between the
         // check and the call.
         Action<MsrEventInternalCallbacks> h = _eventComplete;
         if (h != null)
         {
            h(this);
         }
      }

      protected virtual void OnPostEventComplete()
      {
         Action<MsrEventInternalCallbacks> h = _postEventComplete;
         if (h != null)
         {
            h(this);
         }
      }

      private readonly bool _canInterrupt;
      /// <summary>
      /// Set by every DoAbort call, even one that finds the state already Aborted. Complete reads
      /// it to return quietly after a race abort instead of throwing.
      /// </summary>
      private bool _raceAborted;

      /// <summary>
      /// AbortCallback is wired to RequestAbort only when an operation is given; otherwise it stays
      /// unset until assigned through the property.
      /// </summary>
      public MsrEventInternalCallbacks(IMsrOperation operation, IMsrLogger logger, bool canInterrupt)
      {
         if (operation != null)
         {
            AbortCallback = operation.RequestAbort;
         }
         _canInterrupt = canInterrupt;
         _logger = logger;
      }

      private OperationAbortCallback _abortCallback;
      public OperationAbortCallback AbortCallback
      {
         get
         {
            return _abortCallback;
         }

         set
         {
            _abortCallback = value;
         }
      }

      /// <summary>
      /// A race abort skips the operation callback; only a normal abort asks the operation to stop.
      /// </summary>
      protected virtual void AbortOperation(string message, bool raceAbort)
      {
         if (!raceAbort)
         {
            AbortCallback(message);
         }
      }

      /// <summary>
      /// Acts only on Pending and leaves Interrupted or finished events alone, whereas Abort also
      /// accepts Interrupted and throws on other states.
      /// </summary>
      public virtual void DefaultAbort(string message)
      {
         lock (SyncRoot)
         {
            switch (EventState)
            {
               case MsrEventState.Pending:
                  Abort(message);
                  break;
               default:
                  break;
            }
         }
      }

      /// <summary>
      /// Same Pending-only rule for completion, so a second call, or a call after an abort, is
      /// ignored rather than thrown.
      /// </summary>
      public void DefaultComplete()
      {
         lock (SyncRoot)
         {
            switch (EventState)
            {
               case MsrEventState.Pending:
                  Complete();
                  break;
               default:
                  break;
            }
         }
      }

      private Action<MsrEventInternalCallbacks> _eventComplete;
      public event Action<MsrEventInternalCallbacks> EventComplete
      {
         // Synchronized accessors lock on the instance itself, not on SyncRoot, so subscribing
         // does not wait for a running transition.
         [MethodImpl(MethodImplOptions.Synchronized)]
         add
         {
            _eventComplete += value;
         }
         [MethodImpl(MethodImplOptions.Synchronized)]
         remove
         {
            _eventComplete -= value;
         }
      }

      private Action<MsrEventInternalCallbacks> _postEventComplete;
      public event Action<MsrEventInternalCallbacks> PostEventComplete
      {
         [MethodImpl(MethodImplOptions.Synchronized)]
         add
         {
            _postEventComplete += value;
         }
         [MethodImpl(MethodImplOptions.Synchronized)]
         remove
         {
            _postEventComplete -= value;
         }
      }

      private readonly object _syncRoot = new object();
      public object SyncRoot
      {
         get { return _syncRoot; }
      }
      public bool CanInterrupt
      {
         get { return _canInterrupt; }
      }
      public MsrEventState EventState
      {
         get { return _eventState; }
      }

      /// <summary>
      /// A parameterless delegate; inside this class, Action means this type, not System.Action.
      /// </summary>
      protected delegate void Action();

      /// <summary>
      /// Runs the optional action and then raises completion. If either throws, the state goes back
      /// to rollbackState so that Abort sees a valid source state. Unless the failure came from an
      /// abort, the library then aborts; the original exception is rethrown.
      /// </summary>
      protected void TryRaiseEventComplete(Action a, MsrEventState rollbackState)
      {
         try
         {
            if (a != null)
            {
               a();
            }
            RaiseEventComplete();
         }
         catch (Exception ex)
         {
            _logger.LogMessage(
               MsrLogLevel.Error,
               "Unhandled exception doing event-complete processing: {0}",
               ex);
            MsrEventState failedState = _eventState;
            // Example: Complete from Pending sets Complete and a handler throws. failedState is
            // Complete and the state returns to Pending, so the Abort below moves Pending to
            // Aborted, calls the operation abort and raises the events again.
            _eventState = rollbackState;
            if (failedState == MsrEventState.Aborted)
            {
               throw;
            }
            try
            {
               // Monitor locks are re-entrant, so this nested Abort can take SyncRoot although the
               // caller already holds it.
               Abort("Internal library error");
            }
            catch (Exception inner)
            {
               _logger.LogMessage(
                  MsrLogLevel.Critical,
                  "*** CRITICAL *** Double fault while doing event-complete processing: {0}",
                  inner);
               
               // drop anyway
               // at this point, there's not much else we can do
            }
            throw;
         }
      }

      public virtual void Complete()
      {
         lock (SyncRoot)
         {
            if (EventState == MsrEventState.Complete)
            {
               return;
            }
            MsrEventState oldState = EventState;
            switch (oldState)
            {
               case MsrEventState.Interrupted:
               case MsrEventState.Pending:
                  // Set before raising, so handlers already see Complete; TryRaiseEventComplete
                  // restores oldState if they throw.
                  _eventState = MsrEventState.Complete;
                  TryRaiseEventComplete(null, oldState);
                  return;
            }
            // After a race abort a late Complete is dropped; after a normal abort it throws.
            if (_raceAborted)
            {
               return;
            }
            throw new InvalidOperationException("Complete() called on invalid event state " + EventState.ToString());
         }
      }

      public virtual void Interrupt()
      {
         // Checked before locking, so a non-interruptible event throws even when its state would
         // allow the change.
         if (!CanInterrupt)
         {
            throw new NotSupportedException("This event cannot be used to interrupt the process flow.");
         }
         lock (SyncRoot)
         {
            if (_eventState == MsrEventState.Interrupted)
            {
               return;
            }
            switch (_eventState)
            {
               case MsrEventState.Pending:
                  // Interrupt raises no events; the event still needs Complete or Abort to finish.
                  _eventState = MsrEventState.Interrupted;
                  break;
               default:
                  throw new InvalidOperationException("Interrupt() called on invalid event state " + EventState.ToString());
            }
         }
      }

      public void Abort(string message)
      {
         DoAbort("Abort", message, false);
      }

      private void DoAbort(
         string method,
         string message,
         bool raceAbort)
      {
         Action operationAbort = null;
         lock (SyncRoot)
         {
            _raceAborted = raceAbort;
            if (EventState == MsrEventState.Aborted)
            {
               return;
            }
            MsrEventState oldState = EventState;
            switch (oldState)
            {
               case MsrEventState.Interrupted:
               case MsrEventState.Pending:
                  {
                     _eventState = MsrEventState.Aborted;
                     if (operationAbort == null)
                     {
                        // The closure captures message and raceAbort and runs inside
                        // TryRaiseEventComplete before the handlers, so the operation is told to
                        // abort before EventComplete fires.
                        operationAbort = delegate{ AbortOperation(message, raceAbort); };
                     }
                     TryRaiseEventComplete(operationAbort, oldState);
                     return;
                  }
            }
            // method names the public entry point in the message, e.g. "RaceAborted() called on
            // invalid event state Complete".
            throw new InvalidOperationException(
               method + "() called on invalid event state " + EventState.ToString());
         }
      }

      /// <summary>
      /// Reaches Aborted without calling the operation's abort and leaves _raceAborted set, so a
      /// later Complete is ignored.
      /// </summary>
      public virtual void RaceAborted()
      {
         DoAbort("RaceAborted", "pre-existing abort", true);
      }

   }
}
