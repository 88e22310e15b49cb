using System;

namespace MsrLib
{
   /// <summary>
   /// Information about an asynchronous event from the MSR device, or
   /// the server API, which is sent to the caller because expected data
   /// has arrived or has timed out or has been overridden because of a new operation. 
   /// </summary>
   [Serializable]
   public class MsrOperationEventArgs : MsrEventArgs
   {
      /// <summary>
      /// Operation-level event data layered on MsrEventArgs, plus the callbacks that complete,
      /// interrupt or abort the event.
      /// </summary>
      private readonly MsrOperationType _operationType;
      private readonly bool _operationComplete;
      private readonly MsrOperationResult _result;
      private readonly MsrEventNotificationType _notificationType;
      private readonly string _reversalReasonCode;
      private readonly MsrEventInternalCallbacks _callbacks;

      internal MsrOperationEventArgs(
          MsrOperationEventFields f,
          bool isPreview) :
          base(f)
      {
         _operationType = f.OperationType;
         _operationComplete = f.OperationComplete;
         _result = f.Result;
         _reversalReasonCode = f.ReversalReasonCode;
         _notificationType = f.NotificationType;
         // So that the previews cannot call Complete(), Abort(), or Interrupt()
         if (! isPreview)
         {
            _callbacks = f.EventCallbacks;
         }
      }

      internal static MsrOperationEventArgs CreatePreview(
          MsrOperationEventFields f)
      {
         return new MsrOperationEventArgs(
             f,
             true);
      }

      internal static MsrOperationEventArgs Create(
          MsrOperationEventFields f)
      {
         return new MsrOperationEventArgs(
             f,
             false);
      }

      /// <summary>
      /// Returns an <see cref="MsrOperationType"/> value indicating the last value
      /// requested in a call to <see cref="MsrLane.RequestOperation"/>.
      /// </summary>
      public MsrOperationType OperationType
      {
         get
         {
            return _operationType;
         }
      }

      /// <summary>
      /// Returns true if the request for operation is complete.  Returns false
      /// if there are interim data to be collected.
      /// </summary>
      public bool OperationComplete
      {
         get 
         {
            return _operationComplete;
         }
      }

      /// <summary>
      /// Returns the result code of the current
      /// operation being processed by the MSR device or server API.
      /// If null is returned, then the operation is still in-progress.
      /// </summary>
      public MsrOperationResult? Result
      {
         get
         {
            // Unspecified is the default for MsrOperationEventFields.Result and means the
            // operation is still in progress.
            return (_result != MsrOperationResult.Unspecified) ? _result : (MsrOperationResult?)null;
         }
      }

      /// <summary>
      /// Returns a <see cref="String"/> value indicating the reason code required by
      /// FreeWAY when a reversal is reqested.  If no reversal is
      /// requested, than this value will return a null value.
      /// </summary>
      public string GetReversalReasonCodeString()
      {
         return _reversalReasonCode;
      }

      /// <summary>
      /// Returns a <see cref="Boolean"/> value indicating if the backend database requires a reversal
      /// of the process.
      /// </summary>
      public bool ReversalRequired
      {
          get
          {
              // Any non-null reason code, even an empty string, counts as a reversal request.
              return _reversalReasonCode != null;
          }
      }

      /// <summary>
      /// Returns an <see cref="MsrEventNotificationType"/> indicating whether this event is a status update or is the last event of the operation.
      /// </summary>
      public MsrEventNotificationType NotificationType
      {
         get
         {
            return _notificationType;
         }
      }

      public IMsrEventCallbacks GetEventCallbacks()
      {
         return _callbacks;
      }
   }
}
