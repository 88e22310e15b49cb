/*
 * Holds one host response as a serializable bag of settable properties: decision and codes,
 * amounts, key strings, display lines and two binary payloads. Nothing here validates or links the
 * fields; each property only reads or writes its own field. The binary payloads can also be set
 * from base64 text through SetChipData and SetMsrControlReply, where null or empty input clears
 * the field instead of decoding it.
 */
using System;
using OperaServiceLibrary.SyroLix;

namespace MsrLib {
    /// <summary>
    /// Binary serialization copies every field below, including the MAC, PIN and field key strings,
    /// so they travel with any serialized copy.
    /// </summary>
    [Serializable]
    public class HostResponseData {
        string _magicCookie;
        string _decision;
        string _reasonCode;
        string _processorResponseCode;
        string _message;
        string _approvalCode;
        /// <summary>
        /// Until set, this holds default(DateTime), which is DateTime.MinValue.
        /// </summary>
        DateTime _transactionDateTime;
        decimal _approvedAmount;
        ChipData _chipData;
        byte[] _msrControlReply;
        /// <summary>
        /// Stays false unless a caller sets it.
        /// </summary>
        bool _offline;
        string _mac;
        string _macKey;
        string _pinKey; // for PIN
        string _fieldKey; // for field decryption
        string _hostControlData;
        bool _suppressSignaturePrompt;
        string[] _displayLines;

        public bool Offline {
            get { return _offline; }
            set { _offline = value; }
        }

        public string MagicCookie {
            get { return _magicCookie; }
            set { _magicCookie = value; }
        }

        public string Decision {
            get { return _decision; }
            set { _decision = value; }
        }

        public string ReasonCode {
            get { return _reasonCode; }
            set { _reasonCode = value; }
        }

        public string ProcessorResponseCode {
            get { return _processorResponseCode; }
            set { _processorResponseCode = value; }
        }

        public string Message {
            get { return _message; }
            set { _message = value; }
        }

        public string ApprovalCode {
            get { return _approvalCode; }
            set { _approvalCode = value; }
        }

        public DateTime TransactionDateTime {
            get { return _transactionDateTime; }
            set { _transactionDateTime = value; }
        }

        public decimal ApprovedAmount {
            get { return _approvedAmount; }
            set { _approvedAmount = value; }
        }

        public ChipData ChipData {
            get { return _chipData; }
            set { _chipData = value; }
        }

        public byte[] MsrControlReply {
            get { return _msrControlReply; }
            set { _msrControlReply = value; }
        }

        public string Mac {
            get { return _mac; }
            set { _mac = value; }
        }

        /// <summary>
        /// String representation of mac key
        /// </summary>
        public string MacKey {
            get { return _macKey; }
            set { _macKey = value; }
        }

        /// <summary>
        /// String representation of PIN key.
        /// 
        /// The PIN key is the DUKPT PIN key returned in the KSN.
        /// </summary>
        public string PinKey {
            get { return _pinKey; }
            set { _pinKey = value; }
        }

        /// <summary>
        /// String representation of field key.
        /// 
        /// The field key is the key used by the magtek device to encrypt non-PIN fields
        /// such as the Track1/2 data.
        /// </summary>
        public string FieldKey {
            get { return _fieldKey; }
            set { _fieldKey = value; }
        }

        public string HostControlData {
            get { return _hostControlData; }
            set { _hostControlData = value; }
        }

        /// <summary>
        /// Null or empty input clears ChipData rather than throwing; other input must be valid
        /// base64, or Convert.FromBase64String throws FormatException and the old value stays.
        /// </summary>
        public void SetChipData(string s) {
            if (string.IsNullOrEmpty(s)) {
                _chipData = null;
                return;
            }
            // The decoded bytes go to the ChipData constructor, so the chip data is rebuilt on
            // each call and never merged with the previous value.
            _chipData = new ChipData(Convert.FromBase64String(s));
        }

        /// <summary>
        /// Same rule as SetChipData: null or empty clears the reply, and invalid base64 throws
        /// before the field changes.
        /// </summary>
        public void SetMsrControlReply(string s) {
            if (string.IsNullOrEmpty(s)) {
                _msrControlReply = null;
                return;
            }
            _msrControlReply = Convert.FromBase64String(s);
        }

        public bool SuppressSignaturePrompt {
            get { return _suppressSignaturePrompt; }
            set { _suppressSignaturePrompt = value; }
        }

        /// <summary>
        /// The property name differs from its backing field _displayLines; the array is stored and
        /// returned as the same reference.
        /// </summary>
        public string[] NewDisplayLines {
            get { return _displayLines; }
            set { _displayLines = value; }
        }
    }
}
