/*
 * Mutable bags of event data. The creator sets the public fields, then MsrEventArgs copies them
 * into read-only fields, deriving NameOnCard and PanMasked when they are left null.
 * MsrOperationEventFields adds operation status and the callbacks object that
 * MsrOperationEventArgs exposes on non-preview events.
 */
using MsrLib.Logging;
using System;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
   [Serializable]
   class MsrEventFields
   {
      // public mutable fields
      public string MagicCookie;
      public string MerchantId;
      public string TerminalId;

      public MsrEventType EventType;

      public SecretString Track1;
      public SecretString Track2;
      public string Track3;
      public string Track1Masked;
      public string Track2Masked;
      public string Track3Masked;
      public bool Encrypted;
      public string EncryptionMode;
      public int? Track1PlaintextLength;
      public int? Track2PlaintextLength;
      public string Track1Encrypted;
      public string Track2Encrypted;
      public string TrackBothEncrypted;
      public string TrackKsn;

      public string MsrType;

      public string EntryMode;

      public string AvsZip;
      public string AvsStreet;

      public string PinKsn;
      public string PinBlock;

      public decimal? TransactionAmount;
      public ChipData ChipData;
      public string CardType;
      public ISigCapData SigCapData;
      public decimal? CashBackAmount;
      public string MsrDeviceId;
      public byte[] HeartbeatData;
      public bool ChipMode;

      public string ErrorMessage;

      public decimal? TipAmount;
      public FallbackMode FallbackReason;
      public string Mac;
      public string PosSeqNum;
      public AccountType AccountType;
      public string IssuerScriptResults;
      public bool FollowupRequired;
      public string HostControlData;
      /// <summary>
      /// MsrDeviceKeys.None is reported by MsrEventArgs as a null Key.
      /// </summary>
      public MsrDeviceKeys Key;
      public string InputData;
      public bool? SignatureRequired;
      public bool? PinVerified;

      /// <summary>
      /// When left null, MsrEventArgs derives these. The name comes from Track1, Track1Masked or
      /// the chip cardholder name, in that order. The PAN comes from a Track2 with '=' after its
      /// first character, keeping six leading and four trailing digits.
      /// </summary>
      public string NameOnCard;
      public string PanMasked;
   }

   class MsrOperationEventFields : MsrEventFields
   {
      public MsrOperationType OperationType;
      public bool OperationComplete;
      /// <summary>
      /// Unspecified makes MsrOperationEventArgs.Result return null, read as still in progress.
      /// </summary>
      public MsrOperationResult Result = MsrOperationResult.Unspecified;
      public string ReversalReasonCode;
      public MsrEventNotificationType NotificationType;
      /// <summary>
      /// GetEventCallbacks hands this out only when the event is not a preview, so preview
      /// receivers cannot complete, abort or interrupt.
      /// </summary>
      public MsrEventInternalCallbacks EventCallbacks;
   }
}
