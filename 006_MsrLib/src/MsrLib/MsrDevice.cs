using System;
using System.ComponentModel;
using System.Linq;

namespace MsrLib
{
    public delegate MsrDeviceLane MsrDeviceLaneFactory(MsrDeviceLaneCreateParams createParams);

    /// <summary>
    /// Several names here also exist in MsrEventType with different numbers, e.g. Authorize is 257
    /// here and 513 there. Converting between the two needs a name mapping, not a cast.
    /// </summary>
    internal enum OldMsrEventType
    {
        Reset = 1,
        HeartbeatNeeded = 2,
        DeviceRemoved = 3,

        // EMV Events
        Authorize = 257,
        ChipBegin = 258,

        InternalError = 259,
        PaymentComplete = 261,
        PaymentCancel = 262,

        // PAN Read events
        ReadOK = 513,
        ReadBad = 515,
        ReadFail = 516,
        ReadButton = 517,
        ReadCancel = 518,
        ReadUnknown = 519,

        ReadCryptFail = 520,

        SignatureData = 769,

        KeysRequired = 1025,
    }

    public enum MsrEventNotificationType
    {
        OneWay = 1,
        ResponseRequired = 2,
        Informational = 3,
        Completion = 4,
    }

    public enum MsrEventState
    {
        /// <summary>
        /// Interrupted is the only negative state. NotHandled = 0 is what a default-initialized
        /// value reads as.
        /// </summary>
        Interrupted = -1,
        NotHandled = 0,
        Pending = NotHandled,
        Active = NotHandled,
        InProgress = NotHandled,
        Complete = 1,		// MSR event was fully handled by this client.  No further results needed.  
        Aborted = 2         // MSR event was fully handled, and MSR operation was aborted by client.
    }

    /// <summary>
    /// UserInput and FormButton open the 0x501..0x51f block, 1281 and 1282.
    /// </summary>
    public enum MsrEventType
    {
        UnsolicitedRead = 2,
        KeysRequired = 3,

        DeviceIdle = 258,
        DeviceRemoved = 259,
        OperationFailed = 260,
        KeyPressed = 2305,

        Authorize = 513,
        KeyExchange = 514,

        PaymentComplete = 517,
        SignatureData = 769,           // 0x301

        CardRead = 1025,

        // User input 0x501..0x51f
        UserInput = 1281,
        FormButton = 1282,            // 0x502
        KeyExchangeFailed = 1538,

        PaymentCardRead = CardRead,
        ProcessChip = Authorize,
        RequestKeyExchange = KeyExchange,
        SigCap = SignatureData,
        UserInterfaceMenuInput = 1283,
        UserInterfaceUserCancelled = 1284,
        PaymentEnded = DeviceIdle,
        FinalSWCA = PaymentComplete,
        FinalSWCD = OperationFailed,
        PassThruIncompleteResult = 1542,
    }

    /// <summary>
    /// The trailing numbers in the comments depend on UnknownError = 1 and on declaration order.
    /// Adding or moving a member renumbers every result after it. Success gets 0 implicitly.
    /// </summary>
    public enum MsrOperationResult
    {
	    Success,
        /// <summary>
        /// Unspecified is hidden from the designer and editor lists but can still be assigned. It
        /// is the only negative result.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        Unspecified = -1,
        UnknownError = 1, 	// 1
        ChipDecline,    	// 2
        CardBlocked,    	// 3
        AppBlocked,     	// 4
        UserTimeout,    	// 5
        DeviceTimeout,  	// 6
        UserCancel,         // 7
        CardRemoved,        // 8
        ChipProblem,        // 9
        MacMismatch,        // 10
        DeviceError,        // 11
        DriverError,        // 12
        DeviceRemoved,      // 13
        PinEncryptionError, // 14
        SredEncryptionError,// 15
        ReadError,          // 16
        Aborted,            // 17
        HostOffline,        // 18
        HostDecline,        // 19
        BadRequest,         // 20
        InvalidForm,        // 21
        DeviceBusy,         // 22
        InvalidPrompt,      // 23
        InvalidFormat,      // 24
        Busy,
        Cancel,
        CinEntryCancel,
        CinEntryTimeout,
        CollectionMissingData,
        CollectionTimeout,
        ConfirmNo,
        Decline,
        DevUnknown,
        Error,
        InsufficientData,
        InternalError,
        InvalidData,
        NoPower,
        NotSupported,
        NothingFound,
        Timeout,
        TransactionAborted,
        UnrecognizedCard,
        UnsupportedCard,
        UnsupportedChipCard,
        UnsupportedManualCard,
        BadReadPleaseReswipe,
        BankCommunicationError,
        BankError,
        CardInserted,
        CardNotSupported,
        ChipCardDecline,
        ChipTransactionDeclined,
        DataCaptureFailure,
        DeviceInaccessible,
        EndNotifiedButBadResult,
        NotCompleted,
        NotFound,
        PrematureCardRemoval,
        ProtocolError,
        UnknownCard,
        UserCanceled,
        ReadCancelled,
        APPROVED,
        DECLINED,
        TRANSACT_NOT_COMPLETED,
    }

    /// <summary>
    /// MSR Operation status 
    /// </summary>
    public enum MsrOperationRunResult
    {
        Complete = 0,
        EventProcessed = 1,
        CancelSignaled = 2,
        Timeout = 3,
    }

    /// <summary>
    /// </summary>
    /// <param name="message">Abort reason</param>
    internal delegate void OperationAbortCallback( string message );

    internal enum PaymentCancelReason
    {
        /// <summary>
        /// The unknown
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// The user cancel
        /// </summary>
        UserCancel = 1,
        /// <summary>
        /// The timeout
        /// </summary>
        Timeout = 2,
        /// <summary>
        /// The chip declined
        /// </summary>
        ChipDeclined = 3,
        /// <summary>
        /// The card removed
        /// </summary>
        CardRemoved = 4,
        /// <summary>
        /// The card blocked
        /// </summary>
        CardBlocked = 5,
        /// <summary>
        /// The application blocked
        /// </summary>
        AppBlocked = 6,
        /// <summary>
        /// The chip problem
        /// </summary>
        ChipProblem = 7,
        /// <summary>
        /// The mac mismatch
        /// </summary>
        MacMismatch = 8,
        /// <summary>
        /// The unknown
        /// </summary>
        Unknown = 9

    }

    internal enum MsrOperationStatus
    { 
        InProgress,
        Success,
        Failure
    }

    public enum MsrOperationType
    {
        None = 0,
        Payment = 1,
        KeyExchange = 2,
        SigCap = 3,
        CardRead = 4,
        UserInput = 5,
    }



    internal delegate void ProcessAuthResponseCallback( HostResponseData hrd );

    /// <summary>
    /// The type is serializable, so changing a numeric value alters how stored values read back.
    /// Return is 20, not 1.
    /// </summary>
    [Serializable]
    [Obsolete]
    public enum MsrTransactionMode
    {
        Purchase = 0,
        Return = 20,
    }

    [Serializable]
    public enum PaymentMode
    {
        /// <summary>
        /// Unspecified
        /// </summary>
        Unspecified,
        /// <summary>
        /// Purchase
        /// </summary>
        Purchase,
        /// <summary>
        /// Return
        /// </summary>
        Return,
        None,
        Unknown,
        TestCard,
        Refund,
        Sale,
        // The lane's and the authorize processor's names for the drivers' two directions: money
        // goes to the card (Return) or leaves it (Purchase).
        CreditOnly = Return,
        CreditOrDebit = Purchase,
        Credit = Return,
        Debit = Purchase,
    }
    
    /// <summary>
    /// These strings are the setting keys themselves. Changing a value stops existing configuration
    /// entries from matching.
    /// </summary>
    public static class MsrLibKernelSettings
    {
        /// <summary>
        /// Determines whether the Human Interface Device (HID) Enumerator is enabled
        /// </summary>
        public const string EnableHidEnumerator = "msrlib.enumerators.hid.enable";

        /// <summary>
        /// Shall libusb enumerator be enabled.
        /// </summary>
        public const string EnableLibUsbEnumerator = "msrlib.enumerators.libusb.enable";
    }

    public enum UserInputMode
    {
        Unspecified = 0,
        None = Unspecified,
        Undefined = Unspecified,

        CustomForm = 1,
        Numeric = 2,
        Alphanumeric = 3,
        SingleKey = 4,
        TermsAndConditions = 5,
        Immediate = 6,
        Keypad = Numeric,
    }

    public enum UserInputFormat
    {
        Default = 0,
        Custom = 1,
        Freeform = 2,
        Currency = 3,
    }

    public enum UserInputPrompt
    {
        Unspecified = 0,
        None = Unspecified,
        Custom = 1,
        Tip = 2,
        Cashback = 3,
    }

    /// <summary>
    /// Numbering is split into ranges, so a field's value shows its kind. Values below 65536 follow
    /// the hex tags given in the comments, e.g. PAN = 90 = 0x5a and Language = 24365 = 0x5f2d.
    /// App-defined fields run from 0x20000 (131072) to 196608, and registered fields run from
    /// 196608 to 262144.
    /// </summary>
    public enum PaymentStateField
    {
        _Reserved = 0,
        /// <summary>
        /// Each member after this takes the previous value plus one: OriginalPaymentAmount is 65537
        /// and CashBackTransaction is 65558. Inserting or reordering a member here shifts every
        /// later value.
        /// </summary>
        _NonEmvStart = _Reserved + 65536,  // start of non-emv stuff
        OriginalPaymentAmount,
        CardEntryMode,
        FallbackReason,

        MacValue,
        MacKey,
        PinKey,
        FieldKey,

        HostControlData,
        InteracSequenceNumber,
        PaymentMode,

        ApprovedAmount,
        InteracMode,

        KeysChanged,

        FreewayCardType,
        AccountType,

        CardTypeFlags,
        AuthorizationStatus,
        HostAuthorizationStatus,
        NewKeysPending,
        OnlinePin,
        QuickChipProcessing,
        CashBackTransaction,

        /// <summary>
        /// These explicit values fall inside the AppDefined range (131072..196607), away from the
        /// auto-numbered block.
        /// </summary>
        TACDefault = 171789, 
        TACDenial = 171790,
        TACOnline = 171791,

        Track2Masked = 196695,
        PANMasked = 196698,

        Track2SredMac = 262231,
        PanSredMac = 262234,

        // EMV stuff starts here
        FinalPaymentAmount = 40706,
        IsoResponseCode = 138,             // 8a
        MerchantId = 40726,
        TerminalId = 40732,
        
        ApprovalCode = 137,           // 89	

        Track2 = 87,                   // 0x57 swiped track2

        PAN = 90,                    // 0x5a

        UnpredictableNumber = 40759,
        Language = 24365,                        // 0x5f2d

        /// <summary>
        /// Both ranges are 0x10000 wide, so RegisteredStart equals AppDefinedMax and the two ranges
        /// touch but do not overlap.
        /// </summary>
        AppDefined = 0x20000,
        AppDefinedMax = AppDefined + 0x10000,

        RegisteredStart = AppDefinedMax,                // start of field range reserved for add'l firmware fields
        RegisteredMax = RegisteredStart + 0x10000,      // beyond registered range, idata is arbitrary string data 
    }


    /// <summary>
    /// Data received from a payment terminal.
    /// </summary>
    internal delegate bool StreamDataProcessor( byte[] buffer, int offset, int count );

    /// <summary>
    /// A delegate for setting change notification
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="newValue">The new value.</param>
    public delegate void SettingChangedCallback( Atom key, object newValue );
}
