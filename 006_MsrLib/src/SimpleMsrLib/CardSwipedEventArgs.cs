using System;

namespace SimpleMsrLib
{
    /// <summary>
    /// What a reader's input report parser finds in one swipe. Masked tracks are the reader's
    /// printable copies of the tracks it enciphered; clear tracks are set only for unencrypted reads.
    /// </summary>
    internal class CardSwipedEventFields
    {
        public ArraySegment<byte> RawData;
        public bool Encrypted;
        public EncryptionMode EncryptionMode;
        public bool IsManualInput;
        public string Track1, Track2, Track3;
        public string Track1Masked, Track2Masked, Track3Masked;
        public string Track1Encrypted, Track2Encrypted, Track3Encrypted, TrackBothEncrypted;
        public int Track1PlaintextLength, Track2PlaintextLength, Track3PlaintextLength;
        public string Ksn;
        public string AvsZip, AvsStreet;
    }

    /// <summary>
    /// Raised by HidCardReader for a card insert, swipe and removal; read-only view of the parsed fields.
    /// </summary>
    internal class CardSwipedEventArgs : EventArgs
    {
        private readonly CardSwipedEventFields _fields;

        public CardSwipedEventArgs(CardSwipedEventFields fields)
        {
            _fields = fields;
        }

        public ArraySegment<byte> RawData { get { return _fields.RawData; } }
        public bool Encrypted { get { return _fields.Encrypted; } }
        public EncryptionMode EncryptionMode { get { return _fields.EncryptionMode; } }
        public bool IsManualInput { get { return _fields.IsManualInput; } }
        public string Track1 { get { return _fields.Track1; } }
        public string Track2 { get { return _fields.Track2; } }
        public string Track3 { get { return _fields.Track3; } }
        public string Track1Masked { get { return _fields.Track1Masked; } }
        public string Track2Masked { get { return _fields.Track2Masked; } }
        public string Track1Encrypted { get { return _fields.Track1Encrypted; } }
        public string Track2Encrypted { get { return _fields.Track2Encrypted; } }
        public string TrackBothEncrypted { get { return _fields.TrackBothEncrypted; } }
        public int Track1PlaintextLength { get { return _fields.Track1PlaintextLength; } }
        public int Track2PlaintextLength { get { return _fields.Track2PlaintextLength; } }
        public string Ksn { get { return _fields.Ksn; } }
        public string AvsZip { get { return _fields.AvsZip; } }
        public string AvsStreet { get { return _fields.AvsStreet; } }
    }
}
