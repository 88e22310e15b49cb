using System;
using System.Globalization;
using System.Text;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
   /// <summary>
   /// Information about an asynchronous event from the MSR device, which is sent
   /// to the caller because an completed card swipe. 
   /// </summary>
   [SerializableAttribute]
   public class MsrEventArgs : EventArgs
   {
      private readonly string _magicCookie;
      private readonly string _merchantId;
      private readonly string _terminalId;
      private readonly MsrEventType _eventType;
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
      private readonly string _trackKsn;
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
      private readonly string _errorMessage;
      private readonly FallbackMode _fallbackReason;
      private readonly string _mac;
      private readonly string _posSeqNum;
      private readonly AccountType _accountType;
      private readonly string _issuerScriptResults;
      private readonly bool _followupRequired;
      private readonly string _hostControlData;
      private readonly MsrDeviceKeys _key;
      private readonly string _inputData;
      private readonly bool? _signatureRequired;
      private readonly string _nameOnCard;
      private readonly string _panMasked;
      private readonly bool? _pinVerified;
      private readonly decimal? _transactionAmount;
      private readonly string _cardType;
      private readonly ISigCapData _sigCapData;

      /// <summary>
      /// Immutable snapshot of one device event. Every field is copied once from MsrEventFields at
      /// construction.
      /// </summary>
      internal static MsrEventArgs Create(MsrEventFields f)
      {
         return new MsrEventArgs(f);
      }

      internal MsrEventArgs(MsrEventFields f)
      {
         if (f == null)
            throw new ArgumentNullException("f");

         _merchantId = f.MerchantId;
         _terminalId = f.TerminalId;

         _sigCapData = f.SigCapData;

         _magicCookie = f.MagicCookie;
         _eventType = f.EventType;
         _msrType = f.MsrType;
         _trackKsn = f.TrackKsn;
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
         _errorMessage = f.ErrorMessage;
         _tipAmount = f.TipAmount;
         _fallbackReason = f.FallbackReason;
         _chipMode = f.ChipMode;
         _posSeqNum = f.PosSeqNum;
         _mac = f.Mac;
         _accountType = f.AccountType;
         _issuerScriptResults = f.IssuerScriptResults;
         _followupRequired = f.FollowupRequired;
         _hostControlData = f.HostControlData;
         _key = f.Key;
         _inputData = f.InputData;
         _signatureRequired = f.SignatureRequired;
         _nameOnCard = f.NameOnCard;
         _panMasked = f.PanMasked;
         _pinVerified = f.PinVerified;

         // Extract the name (track1) and the PAN (track2) here
         if (_nameOnCard == null)
         {
            if (Track1 != null)
            {
               _nameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(Track1);
            }
            else if (Track1Masked != null)
            {
               _nameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(Track1Masked);
            }
            else if (ChipData != null)
            {
               _nameOnCard = ChipData.GetPrintableValue(ChipTags.CardholderName);
            }
         }

         if (_panMasked == null)
         {
            // Requires '=' after at least one character, so a track with no separator or an empty
            // PAN gets no masked PAN.
            if (Track2 != null && Track2.IndexOf('=') > 0)
            {
               // Keeps the first 6 and last 4 PAN digits, with '0' as the stored mask character;
               // GetMaskedPan re-masks from this value.
               _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack2(Track2, '0', 6, 4);
            }
            else if (Track2Masked != null && Track2Masked.IndexOf('=') > 0)
            {
               _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack2(Track2Masked, '0', 6, 4);
            }
         }
      }

      /// <summary>
      /// FallbackMode values outside these three throw, so a new enum member needs a mapping here.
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
               throw new Exception("No mapping for fallback mode " + mode.ToString());
         }
      }

      /// <summary>
      /// Returns a <see cref="MsrEventType"/> indicating the status of the last scan
      /// or keypad input, assuming that it was not null and was a valid value.
      /// </summary>
      public MsrEventType EventType
      {
         get
         {
            return _eventType;
         }
      }

      /// <summary>
      /// Returns a string indicating the canonical Merchant ID 
      /// for which all of the data in this event object is valid.
      /// If <see cref="EventType"/> is equal to <see cref="MsrEventType.Configuring"/>
      /// then this property will return null.
      /// </summary>
      public string MerchantId
      {
         get
         {
            return _merchantId;
         }
      }

      /// <summary>
      /// Returns a string indicating the canonical Terminal ID 
      /// for which all of the data in this event object is valid.
      /// If <see cref="EventType"/> is equal to <see cref="MsrEventType.Configuring"/>
      /// then this property will return null.
      /// </summary>
      public string TerminalId
      {
         get
         {
            return _terminalId;
         }
      }

      /// <summary>
      /// Returns a string indicating the requested terminal entry mode. 
      /// </summary>
      public string EntryMode
      {
         get
         {
            return _entryMode;
         }
      }

      /// <summary>
      /// Deprecated. Use "EntryMode". 
      /// </summary>
      /// <returns></returns>
      public string GetEntryModeString()
      {
         return _entryMode;
      }

      /// <summary>
      /// Returns a string indicating the AVS ZIP code to be sent
      /// to FreeWAY for AVS.  The value in this property should be matched against
      /// the value expected at the time of the swipe.  This value can be
      /// zero-length to note that no data was collected.
      /// </summary>
      public string AvsZip
      {
         get
         {
            return _avsZip;
         }
      }

      /// <summary>
      /// Returns a string indicating the AVS street address to be sent
      /// to FreeWAY for AVS.  The value in this property should be matched against
      /// the value expected at the time of the swipe.  This value can be
      /// zero-length to note that no data was collected.
      /// </summary>
      public string AvsStreet
      {
         get
         {
            return _avsStreet;
         }
      }

      /// <summary>
      /// Returns a string indicating the magic cookie required by
      /// FreeWAY. This value MUST be sent as part of the Process1 and Process2
      /// transactions.
      /// </summary>
      public string MagicCookie
      {
         get
         {
            return _magicCookie;
         }
      }

      /// <summary>
      /// Returns a string indicating the type of device from which
      /// the last card reading was taken.   If the card data was not read
      /// from a device, will return null.
      /// </summary>
      public string MsrType
      {
         get { return _msrType; }
      }

      /// <summary>
      /// Returns a string indicating the name 
      /// on the card that was just read from the devices. If the card data
      /// was not read from a device, or the track 1 data did not indicate
      /// a name, will return null.
      /// </summary>
      public string NameOnCard
      {
         get
         {
            return _nameOnCard;
         }
      }

      /// <summary>
      /// Returns a masked and trunacted PAN from the card returned by the terminal, as configured by the merchant.  The
      /// parameters indicate the position at which you want to have the masking update start and stop, and the character
      /// to use for masking in the middle (eg, '*')
      /// </summary>
      /// <param name="first"></param>
      /// <param name="last"></param>
      /// <param name="maskChar"></param>
      /// <returns></returns>
      public string GetMaskedPan(int first, int last, char maskChar)
      {
         // Re-masks the stored masked PAN. For example, a 16-char PAN with first=6, last=4 and '*'
         // keeps 6 chars, adds 6 '*' and keeps the last 4. If first+last is at least the length,
         // the value comes back unchanged.
         string panMasked = _panMasked;

         if (string.IsNullOrEmpty(panMasked))
            return panMasked;

         if (panMasked.Length <= first + last)
            return panMasked;

         int f = first;
         int l = last;

         StringBuilder b = new StringBuilder(panMasked.Length);

         if (f > 0)
            b.Append(panMasked.Substring(0, f));

         b.Append(maskChar, panMasked.Length - (f + l));
         
         if (l > 0)
            b.Append(panMasked.Substring(panMasked.Length - l, l));

         return b.ToString();
      }

      /// <summary>
      /// Returns the entire track 1 as read from the device.
      /// </summary>
      public SecretString Track1
      {
         get
         {
            return _track1;
         }
      }

      /// <summary>
      /// Returns the entire block of track 2 data as read from the device. 
      /// </summary>
      public SecretString Track2
      {
         get
         {
            return _track2;
         }
      }

      /// <summary>
      /// Returns the entire block of track 3 data as read from the device. 
      /// </summary>
      public string Track3
      {
         get
         {
            return _track3;
         }
      }

      /// <summary>
      /// Returns the entire block of track 1 data as a <see cref="String"/>. 
      /// </summary>
      /// <returns></returns>
      public string GetTrack1String()
      {
        if (_track1 == null)
          return null;
        return _track1.ToNativeString();
      }

      /// <summary>
      /// Returns the entire block of track 2 data as a <see cref="String"/>. 
      /// </summary>
      /// <returns></returns>
      public string GetTrack2String()
      {
        if (_track2 == null)
          return null;
        return _track2.ToNativeString();
      }

      /// <summary>
      /// Returns the masked version of track 1.
      /// </summary>
      public string Track1Masked
      {
         get
         {
            return _track1Masked;
         }
      }

      /// <summary>
      /// Returns the masked version of track 2.
      /// </summary>
      public string Track2Masked
      {
         get
         {
            return _track2Masked;
         }
      }
 
      /// <summary>
      /// Returns true if the data returned in this object is encrypted.
      /// </summary>
      public bool Encrypted
      {
         get
         {
            return _encrypted;
         }
      }

      /// <summary>
      /// Returns a string indicating the encryption mode / format in which the data in this
      /// object is encrypted.
      /// </summary>
      public string EncryptionMode
      {
         get
         {
            return _encryptionMode;
         }
      }

      /// <summary>
      /// Deprecated. Use "EncryptionMode" instead. 
      /// </summary>
      /// <returns></returns>
      public string GetEncryptionModeString()
      {
         return _encryptionMode;
      }

      /// <summary>
      /// Returns the plaintext length of the encrypted Track1.
      /// </summary>
      public int? Track1PlaintextLength
      {
         get
         {
            return _track1PlaintextLength;
         }
      }

      /// <summary>
      /// Deprecated. Use "Track1PlaintextLength".
      /// </summary>
      /// <returns></returns>
      public string GetTrack1PlaintextLengthString()
      {
         if (! Track1PlaintextLength.HasValue)
            return null;

         return Track1PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Returns the plaintext length of the encrypted Track2.
      /// </summary>
      public int? Track2PlaintextLength
      {
         get
         {
            return _track2PlaintextLength;
         }
      }

      /// <summary>
      /// Deprecated. Use "Track2PlaintextLength".
      /// </summary>
      /// <returns></returns>
      public string GetTrack2PlaintextLengthString()
      {
         if (!Track2PlaintextLength.HasValue)
            return null;
         return Track2PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Returns the encrypted version of track 1, or null if it wasn't encrypted.
      /// </summary>
      public string Track1Encrypted
      {
         get
         {
            return _track1Encrypted;
         }
      }

      /// <summary>
      /// Returns the encrypted version of track 2, or null if it wasn't encrypted. 
      /// </summary>
      public string Track2Encrypted
      {
         get
         {
            return _track2Encrypted;
         }
      }

      /// <summary>
      /// Returns the encrypted version of track 1 and/or 2 (which will have an ETXChar
      /// between the two versions), or null if it wasn't encrypted. 
      /// </summary>
      public string TrackBothEncrypted
      {
         get
         {
            return _trackBothEncrypted;
         }
      }

      /// <summary>
      /// Returns the KSN used to encrypt the track data in this
      /// event. 
      /// </summary>
      public string TrackKsn
      {
         get
         {
            return _trackKsn;
         }
      }

      /// <summary>
      /// Returns the KSN of the encrypted pin block in this
      /// event. 
      /// </summary>
      public string PinKsn
      {
         get
         {
            return _pinKsn;
         }
      }

      /// <summary>
      /// Returns pin block in this event. 
      /// </summary>
      public string PinBlock
      {
         get
         {
            return _pinBlock;
         }
      }

      /// <summary>
      /// Returns the transaction's cash back amount
      /// </summary>
      public decimal? CashBackAmount
      {
         get
         {
            return _cashBackAmount;
         }
      }

      /// <summary>
      /// Returns the transaction's tip amount
      /// </summary>
      /// <returns></returns>
      public decimal? TipAmount
      {
         get
         {
            return _tipAmount;
         }
      }

      /// <summary>
      /// Returns the transaction amount
      /// </summary>
      public decimal? TransactionAmount
      {
         get
         {
            return _transactionAmount;
         }
      }

      /// <summary>
      /// Returns the CKE chip data object (or null).
      /// </summary>
      public ChipData ChipData
      {
         get
         {
            return _chipData;
         }
      }

      /// <summary>
      /// Returns a string (for filling in a CKE field) that is the
      /// complete <see cref="ChipData"/> object serialize, or null.
      /// </summary>
      public string GetChipDataString()
      {
         if (_chipData == null)
         {
            return null;
         }
         // Only chip elements whose tags pass ChipTags.ShouldSendToFreeway are serialized; the
         // result is Base64.
         byte[] bytes = _chipData.Serialize(ShouldSendToFreeway);

         return Convert.ToBase64String(bytes);
      }

      private static bool ShouldSendToFreeway(ChipDataElement cde)
      {
         return ChipTags.ShouldSendToFreeway(cde.TagId);
      }

      /// <summary>
      /// Returns the card type or null.
      /// </summary>
      public string CardType
      {
         get
         {
            return _cardType;
         }
      }

      /// <summary>
      /// Returns the sig cap data object (or null).
      /// </summary>
      public ISigCapData SigCapData
      {
         get
         {
            return _sigCapData;
         }
      }

      /// <summary>
      /// Returns the device ID, or null if not applicable or if not registered.
      /// </summary>
      public string MsrDeviceId
      {
         get
         {
            return _msrDeviceId;
         }
      }

      /// <summary>
      /// Returns the heartbeat data object (or null).
      /// </summary>
      public byte[] MsrDeviceData
      {
         get
         {
            return _heartbeatData;
         }
      }

      /// <summary>
      /// Returns a string (for filling in a CKE field) that is the
      /// complete <see cref="MsrDeviceData"/> object serialize, or null.
      /// </summary>
      public string GetMsrDeviceDataString()
      {
         // An empty array maps to null, the same as no heartbeat data.
         if (_heartbeatData == null || _heartbeatData.Length == 0)
         {
            return null;
         }

         return Convert.ToBase64String(_heartbeatData);
      }

      /// <summary>
      /// Returns a flag indicating whether this transaction was a card
      /// insert (true) or a magnetic swipe.
      /// </summary>
      public bool ChipMode
      {
         get
         {
            return _chipMode;
         }
      }

      public string ErrorMessage
      {
         get
         {
            return _errorMessage;
         }
      }

      [Obsolete("Use GetFallbackReasonString()")]
      public string FallbackCode
      {
         get
         {
            return GetFallbackReasonString();
         }
      }

      /// <summary>
      /// Gets the fallback code, or null if there is no fallback code, or null if
      /// MSR events for this Merchant/Terminal are not configured for chip-card events.
      /// </summary>
      /// <returns></returns>
      public string GetFallbackReasonString()
      {
         return MapFallbackMode(FallbackReason);
      }

      public FallbackMode FallbackReason
      {
         get
         {
            return _fallbackReason;
         }
      }

      public string Mac
      {
         get
         {
            return _mac;
         }
      }

      public string PosSeqNum
      {
         get
         {
            return _posSeqNum;
         }
      }

      public AccountType AccountType
      {
         get { return _accountType; }
      }

      /// <summary>
      /// Get the value for the account type to send to Freeway. This is a legacy method and returns
      /// a legacy version (a single-char string) instead of an enum value.
      /// </summary>
      /// <returns></returns>
      public string GetAccountTypeString()
      {
         // Unknown account types fall back to the enum name rather than a single character.
         switch (_accountType)
         {
            case AccountType.Unspecified:
               return null;
            case AccountType.Savings:
               return "S";
            case AccountType.Checking:
               return "C";
            default:
               return _accountType.ToString();
         }
      }

      public string IssuerScriptResults
      {
         get { return _issuerScriptResults; }
      }

      public bool FollowupRequired
      {
         get { return _followupRequired; }
      }

      public string HostControlData
      {
         get { return _hostControlData; }
      }

      public MsrDeviceKeys? Key
      {
         // None is surfaced as null so callers can test HasValue.
         get { return (_key != MsrDeviceKeys.None) ? _key : (MsrDeviceKeys?)null; }
      }

      public string InputData
      {
         get { return _inputData; }
      }

      public bool? SignatureRequired
      {
         get
         {
            return _signatureRequired;
         }
      }

      public bool? PinVerified
      {
         get { return _pinVerified; }
      }
   }
}
