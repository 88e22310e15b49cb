namespace ZalroNo
{
    /// <summary>
    /// The transaction enums that ConfigObject, Message and the CPX driver name as TxnObject.X.
    /// </summary>
    internal class TxnObject
    {
        /// <summary>
        /// The value indexes Message's EN/FR resource tables, so English is 0 and French 1.
        /// </summary>
        public enum Language
        {
            English = 0,
            French = 1
        }

        public enum TxnClass
        {
            Credit,
            Debit
        }

        public enum CardBrand
        {
            Unknown,
            Visa,
            MasterCard,
            Amex,
            Discover,
            Interac
        }

        public enum KeyManagement
        {
            MasterSession,
            Dukpt
        }

        public enum DeviceConnectionType
        {
            Serial,
            Usb,
            Ethernet
        }

        public enum ContactlessSupportType
        {
            None,
            PINPad
        }
    }

    internal class TraceEventArgs : System.EventArgs
    {
        public string TraceText;
    }

    internal class UpdatedTagsEventArgs : System.EventArgs
    {
    }
}
