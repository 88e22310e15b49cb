using System;
using System.Text;
using System.Collections;
using System.Globalization;
using USB.HID;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
    /// <summary>
    /// Snapshot of one reader event, built only through Create. Apart from Interrupt, every field
    /// is readonly after construction.
    /// </summary>
    [Serializable]
    [Obsolete]
    internal sealed class MsrInputEventArgs : EventArgs
    {

        #region Private Members

        private readonly string _magicCookie;
        private readonly OldMsrEventType _eventType;
        private readonly string _msrType;
        private readonly SecretString _track1;
        private readonly SecretString _track2;
        private readonly string _track3;
        private readonly string _track1Masked;
        private readonly string _track2Masked;
        private readonly bool _encrypted;
        private readonly string _encryptionMode;
        private readonly int? _track1PlaintextLength;
        private readonly int? _track2PlaintextLength;
        private readonly string _track1Encrypted;
        private readonly string _track2Encrypted;
        private readonly string _trackBothEncrypted;
        private readonly string _ksn;
        private readonly string _entryMode;
        private readonly string _avsZip;
        private readonly string _avsStreet;
        private readonly ChipData _chipData;
		private readonly decimal? _cashBackAmount;
		private readonly decimal? _tipAmount;
        private readonly string _msrDeviceId;
        private readonly byte[] _heartbeatData;
        private readonly string _pinBlock;
        private readonly string _pinKsn;
        private readonly bool _chipMode;
		private readonly bool _isInformational;
		private readonly string _errorMessage;
		private readonly PaymentCancelReason _paymentCancelReason;
		private readonly FallbackMode _fallbackReason;
		private readonly PaymentState _state;
		private readonly string _mac;
		private readonly string _posSeqNum;
		private readonly AccountType _accountType;
		private readonly string _issuerScriptResults;
		private readonly bool _followupRequired;
		private readonly string _hostControlData;
		private readonly decimal? _transactionAmount;
		private readonly string _cardType;
        private readonly ISigCapData _sigCapData;
		/// <summary>
		/// This is the same Hashtable instance as in the source fields object, not a copy. Entries
		/// added through either one are visible through both.
		/// </summary>
		public readonly Hashtable ExtraData;
        public readonly MsrEventInternalCallbacks EventCallbacks;
        #endregion

        // Interrupt is mutable, so it lives here rather than in the event fields.
        private bool _interrupt;
        public bool Interrupt
        {
            get { return _interrupt; }
            set { _interrupt = value; }
        }

        public static MsrInputEventArgs Create(MsrInputEventFields f)
        {
            return new MsrInputEventArgs(f);
        }

        /// <summary>
        /// Each field is assigned by reference. HeartbeatData, ChipData and EventCallbacks stay
        /// shared with the fields object.
        /// </summary>
        private MsrInputEventArgs(MsrInputEventFields f)
        {
            // 0. General
            if (f == null)
            {
                throw new ArgumentNullException("f");
            }
            ExtraData = f.ExtraData;
            _sigCapData = f.SigCapData;
            // 1. Get all the easy copies out of the way
            _magicCookie = f.MagicCookie;
            _eventType = f.EventType;
            _msrType = f.MsrType;
            _ksn = f.Ksn;
            _track1 = f.Track1;
            _track2 = f.Track2;
            _track3 = f.Track3;
            _track1Masked = f.Track1Masked;
            _track2Masked = f.Track2Masked;
            _encrypted = f.Encrypted;
            _encryptionMode = f.EncryptionMode;
            _track1PlaintextLength = f.Track1PlaintextLength;
            _track2PlaintextLength = f.Track2PlaintextLength;
            _track1Encrypted = f.Track1Encrypted;
            _track2Encrypted = f.Track2Encrypted;
            _trackBothEncrypted = f.TrackBothEncrypted;
            _avsStreet = f.AvsStreet;
            _avsZip = f.AvsZip;
            _entryMode = f.EntryMode;
            _pinKsn = f.PinKsn;
            _pinBlock = f.PinBlock;
            _transactionAmount = f.TransactionAmount;
            _chipData = f.ChipData;
            _cardType = f.CardType;
            _cashBackAmount = f.CashBackAmount;
            _heartbeatData = f.HeartbeatData;
            _msrDeviceId = f.MsrDeviceId;
            _isInformational = f.IsInformational;
            _errorMessage = f.ErrorMessage;
            _tipAmount = f.TipAmount;
            _paymentCancelReason = f.PaymentCancelReason;
            _fallbackReason = f.FallbackReason;
            _state = f.State;
            _chipMode = f.ChipMode;
            _posSeqNum = f.PosSeqNum;
            _mac = f.Mac;
            _accountType = f.AccountType;
            _issuerScriptResults = f.IssuerScriptResults;
            _followupRequired = f.FollowupRequired;
            _hostControlData = f.HostControlData;
            EventCallbacks = f.EventCallbacks;
        }

        /// <summary>
        /// BrandNotPresent maps to "B", Technical to "T", and NoFallback to null. Any other member
        /// throws, so a new FallbackMode value needs a case here.
        /// </summary>
        private static string MapFallbackMode(FallbackMode mode)
        {
            switch (mode)
            {
                case FallbackMode.BrandNotPresent:
                    return "B";
                case FallbackMode.Technical:
                    return "T";
                case FallbackMode.NoFallback:
                    return null;
                default:
                    throw new Exception("No mapping for fallback mode " + mode);
            }
        }

        /// <summary>
        /// True if this is a "card present" notification
        /// </summary>
        public bool IsInformational
        {
            get { return _isInformational; }
        }

        /// <summary>
        /// Event type (swipe, syserr, etc)
        /// </summary>
        public OldMsrEventType EventType
        {
            get { return _eventType; }
        }

        /// <summary>
        /// Reason for a MsrEventType.PaymentCancelled event
        /// </summary>
        public PaymentCancelReason PaymentCancelReason
        {
            get { return _paymentCancelReason; }
        }

        /// <summary>
        /// Entry mode string.  This is really a 12-char string.
        /// </summary>
        public string EntryMode
        {
            get { return _entryMode; }
        }

        #region Non-secure field getters

        /// <summary>
        /// Get the entry mode, a 12-character string
        /// </summary>
        public string GetEntryModeString()
        {
            // don't mess with this result!
            return _entryMode;
        }

        /// <summary>
        /// Get the ZIP code
        /// </summary>
        public string AvsZip
        {
            get { return _avsZip; }
        }

        /// <summary>
        /// Get the street address string.  
        /// </summary>
        public string AvsStreet
        {
            get { return _avsStreet; }
        }

        /// <summary>
        /// Original magic cookie
        /// </summary>
        public string MagicCookie
        {
            get { return _magicCookie; }
        }

        /// <summary>
        /// MSR type
        /// </summary>
        public string MsrType
        {
            get { return _msrType; }
        }

        /// <summary>
        /// SecretString-based access to track1.
        /// Returns null if there is no track 1
        /// </summary>
        public SecretString Track1
        {
            get { return _track1; }
        }

		/// <summary>
		/// SecretString-based access to track2.
		/// Returns null if there is no track 2
		/// </summary>
		public SecretString Track2
		{
			get { return _track2; }
		}

		/// <summary>
		/// Track 3
		/// </summary>
		public string Track3
		{
			get { return _track3; }
		}

        /// <summary>
        /// Retrieve track1 as a string.
        /// </summary>
        public string GetTrack1String()
        {
            return _track1 != null ? _track1.ToNativeString() : null;
        }

        /// <summary>
        /// Retrieve track2 as a string
        /// </summary>
        public string GetTrack2String()
        {
            return _track2 != null ? _track2.ToNativeString() : null;
        }

        /// <summary>
        /// Track 1, 'X'ed out.
        /// </summary>
        public string Track1Masked
        {
            get { return _track1Masked; }
        }

        /// <summary>
        /// Track 2, 'X'ed out.
        /// </summary>
        public string Track2Masked
        {
            get { return _track2Masked; }
        }

        /// <summary>
        /// True if the track data is encrypted
        /// </summary>
        public bool Encrypted
        {
            get { return _encrypted; }
        }

        /// <summary>
        /// Encryption mode.
        /// </summary>
        public string EncryptionMode
        {
            get { return _encryptionMode; }
        }

        /// <summary>
        /// Helper to return the EncryptionMode (but as a string)
        /// </summary>
        public string GetEncryptionModeString()
        {
            return _encryptionMode;
        }

        /// <summary>
        /// Track1 plaintext length
        /// </summary>
        public int? Track1PlaintextLength
        {
            get { return _track1PlaintextLength; }
        }
        public string GetTrack1PlaintextLengthString()
        {
            // Uses invariant culture so the result is plain digits, for example 37 becomes "37" in
            // any culture. A null length gives null.
            return Track1PlaintextLength != null ? Track1PlaintextLength.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Track2 length
        /// </summary>
        public int? Track2PlaintextLength
        {
            get { return _track2PlaintextLength; }
        }
        public string GetTrack2PlaintextLengthString()
        {
            return Track2PlaintextLength != null ? Track2PlaintextLength.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Encrypted track 1 data.
        /// </summary>
        public string Track1Encrypted
        {
            get { return _track1Encrypted; }
        }

        public string Track2Encrypted
        {
            get { return _track2Encrypted; }
        }

        public string TrackBothEncrypted
        {
            get { return _trackBothEncrypted; }
        }

        /// <summary>
        /// Card KSN
        /// </summary>
        public string Ksn
        {
            get { return _ksn; }
        }

        /// <summary>
        /// PIN KSN
        /// </summary>
        public string PinKsn
        {
            get { return _pinKsn; }
        }

        /// <summary>
        /// PIN block
        /// </summary>
        public string PinBlock
        {
            get { return _pinBlock; }
        }

        /// <summary>
        /// Previously given cashback amount
        /// </summary>
        public decimal? CashBackAmount
        {
            get { return _cashBackAmount; }
        }

		/// <summary>
		/// Previously given tip amount
		/// </summary>
		public decimal? TipAmount
		{
			get { return _tipAmount; }
		}

	    /// <summary>
	    /// Previously given transaction amount
	    /// </summary>
	    public decimal? TransactionAmount
	    {
		    get { return _transactionAmount; }
	    }

        /// <summary>
        /// Chip EMV data
        /// </summary>
        public ChipData ChipData
        {
            get
            {
                return _chipData;
            }
        }
        /// <summary>
        /// Chip EMV data serialized with only the tags meant for the gateway,
        /// base64-coded.
        /// </summary>
        public string GetChipDataString()
        {
            // Null chip data gives null, not an empty base64 string.
            if (_chipData == null)
		        return null;
            // Only elements that pass ChipTags.ShouldSendToFreeway are serialized. All other tags
            // are left out before base64 encoding.
            var bytes = _chipData.Serialize(ShouldSendToFreeway);
            return Convert.ToBase64String(bytes);
        }

        private static bool ShouldSendToFreeway(ChipDataElement cde)
        {
            return ChipTags.ShouldSendToFreeway(cde.TagId);
        }

        /// <summary>
        /// Card type, e.g. UnionPay
        /// </summary>
        public string CardType
        {
            get { return _cardType; }
        }

        /// <summary>
        /// Signature capture data if any
        /// </summary>
        public ISigCapData SigCapData
        {
            get { return _sigCapData; }
        }

        /// <summary>
        /// If this event came from a heartbeat, this is the device
        /// identifier.
        /// </summary>
        public string MsrDeviceId
        {
            get { return _msrDeviceId; }
        }

        /// <summary>
        /// If this event came from a heartbeat, this will be the MSR device data
        /// </summary>
        public byte[] MsrDeviceData
        {
            get { return _heartbeatData; }
        }

        /// <summary>
        /// String version of heartbeat data (base64-coded)
        /// </summary>
        public string GetMsrDeviceDataString()
        {
            // Both null and empty heartbeat data give null, so callers never get "" here.
            if (_heartbeatData == null || _heartbeatData.Length == 0)
                return null;
            return Convert.ToBase64String(_heartbeatData);
        }

        /// <summary>
        /// ChipMode means the PIN (if any) was entered on an external pinpad
        /// </summary>
        public bool ChipMode
        {
            get { return _chipMode; }
        }

        /// <summary>
        /// Error message, if eventType = SYSERR
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// Make a string having the fallback mode that the user swipe
        /// should have been done in.  Null if no fallback is required.
        /// </summary>
        public string GetFallbackReasonString()
        {
            // Throws for any FallbackMode other than the three mapped in MapFallbackMode.
            return MapFallbackMode(FallbackReason);
        }

        /// <summary>
        /// Alias of GetFallbackReasonString, so it throws for the same unmapped modes.
        /// </summary>
        [Obsolete]
        public string FallbackCode
        {
            get { return GetFallbackReasonString(); }
        }

        /// <summary>
        /// Reason given to fall back
        /// </summary>
        public FallbackMode FallbackReason
        {
            get { return _fallbackReason; }
        }

        /// <summary>
        /// Get the payment state
        /// </summary>
        public PaymentState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Get MAC (message authentication code), if any
        /// </summary>
        public string Mac
        {
            get { return _mac; }
        }

        /// <summary>
        /// POS sequence number from the MSR
        /// </summary>
        public string PosSeqNum
        {
            get { return _posSeqNum; }
        }

        /// <summary>
        /// Return account type given by user
        /// </summary>
        public AccountType AccountType
        {
            get { return _accountType; }
        }
        /// <summary>
        /// Unspecified gives null, Savings gives "S" and Checking gives "C". Any other member falls
        /// back to its enum name.
        /// </summary>
        public string GetAccountTypeString()
        {
            switch (_accountType)
            {
                case AccountType.Unspecified: return null;
                case AccountType.Savings: return "S";
                case AccountType.Checking: return "C";
                default: return _accountType.ToString();
            }
        }

        /// <summary>
        /// EMV data gotten from host
        /// </summary>
        public string IssuerScriptResults
        {
            get { return _issuerScriptResults; }
        }

        /// <summary>
        /// Return true if follow-up is required after this 
        /// </summary>
        public bool FollowupRequired
        {
            get { return _followupRequired; }
        }

		/// <summary>
		/// Host Control Profile or HCGC value
		/// </summary>
		public string HostControlData
		{
			get { return _hostControlData; }
		}

        /// <summary>
        /// Get the card number with 6 prefix digits and 4 suffix digits
        /// </summary>
        public string GetMaskedPan64()
        {
            // For a 16-character PAN this keeps 6 leading and 4 trailing characters, with 6 'X' in
            // between.
            return GetMaskedPan('X', 6, 4);
        }

        /// <summary>
        /// Get the last 4
        /// </summary>
        public string GetMaskedPanLast4()
        {
            // With no prefix, every character except the last four is masked. A 16-character PAN
            // gives 12 'X' followed by 4 characters.
            return GetMaskedPan('X', 0, 4);
        }

        /// <summary>
        /// Get a pan with N prefix digits and M postfix digits, with
        /// the remainder 'masked' with a mask character.
        /// </summary>
        public string GetMaskedPan(char maskChar, int prelen, int postlen)
        {
            // No payment state means no PAN to mask, so the result is null.
            if (_state == null)
                return null;
            // The clear PAN takes priority, and PANMasked is used only when PAN is null. Example:
            // "1234567890123456" with 6 and 4 gives "123456XXXXXX3456".
            SecretString raw = _state.PAN;
            if (raw != null)
            {
                // Too short to mask; return as is
                if ((raw.Length) < (prelen + postlen))
                    return raw.ToNativeString();
                StringBuilder sb = new StringBuilder(raw.Length);
                // Do prefix
                if (prelen > 0)
                    sb.Append(raw.Substring(0, prelen));
                // Do mask
                sb.Append(maskChar, raw.Length - (prelen + postlen));
                // Do suffix
                if (postlen > 0)
                    sb.Append(raw.Substring(raw.Length - postlen, postlen));
                return sb.ToString();
            }
            // The already-masked PAN is masked again over the middle with maskChar. Characters in
            // the kept prefix and suffix stay as PANMasked has them.
            string ss = _state.PANMasked;
            if (ss != null)
            {
                if ((ss.Length) < (prelen + postlen))
                    return ss;
                StringBuilder sb = new StringBuilder(ss.Length);
                // Do prefix
                if (prelen > 0)
                    sb.Append(ss.Substring(0, prelen));
                // Do mask
                sb.Append(maskChar, ss.Length - (prelen + postlen));
                // Do suffix
                if (postlen > 0)
                    sb.Append(ss.Substring(ss.Length - postlen, postlen));
                return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Get language code
        /// </summary>
        public string Language
        {
            // Null when there is no payment state.
            get { return _state != null ? _state.Language : null; }
        }
        #endregion
    }
}
