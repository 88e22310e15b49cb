/*
 * Mutable bag of public fields that a producer fills in and passes to MsrInputEventArgs.Create,
 * whose constructor copies most of them into read-only fields of the event.
 */
using System;
using System.Runtime.CompilerServices;
using USB.HID;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
    [Serializable]
    [Obsolete("Use MsrEventFields or MsrOperationEventFields instead")]
    internal class MsrInputEventFields
    {
        public string MagicCookie;
        public OldMsrEventType EventType;
        public ArraySegment<byte> RawData;
        /// <summary>
        /// Tracks 1 and 2 are held as SecretString; MsrInputEventArgs exposes their plain text only
        /// through GetTrack1String and GetTrack2String, which return null when the track is unset.
        /// </summary>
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
        public int? Track3PlaintextLength;
        public string Track1Encrypted;
        public string Track2Encrypted;
        public string Track3Encrypted;
        public string TrackBothEncrypted;
        public string Ksn;
        public string MsrType;
		public string EntryMode;
        public string AvsZip;
        public string AvsStreet;
        public string PinKsn;
        public string PinBlock;
        public decimal? TransactionAmount;
        public ChipData ChipData;
        public string CardType;
        public bool ChipTried;
        public ISigCapData SigCapData;
        public decimal? CashBackAmount;
        public string MsrDeviceId;
        public byte[] HeartbeatData;
        public bool ChipMode;
        public bool IsInformational;
        public string ErrorMessage;
        public decimal? TipAmount;
		public PaymentCancelReason PaymentCancelReason;
        public FallbackMode FallbackReason;
		/// <summary>
		/// Supplies the PAN and language for MsrInputEventArgs; when it is null, GetMaskedPan and
		/// Language return null.
		/// </summary>
		public PaymentState State;
        public string Mac;
		public string PosSeqNum;
		public AccountType AccountType;
		public string IssuerScriptResults;
		public bool FollowupRequired;
        public string HostControlData;
		public MsrEventInternalCallbacks EventCallbacks;
        /// <summary>
        /// Created here so ExtraData is not null by default; the event args keep a reference to
        /// this same Hashtable, so later changes to it show through the event.
        /// </summary>
        public System.Collections.Hashtable ExtraData = new System.Collections.Hashtable();
    }
}
