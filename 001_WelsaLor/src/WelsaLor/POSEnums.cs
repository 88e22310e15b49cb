using System;
using WelsaLor.Meta;

namespace WelsaLor {

    /// <summary>Constants for names of POS Requests and Responses with no implied functionality.</summary>
    [Serializable()]
    public enum POSRequestType {
        /// <summary>Heartbeat method based on Status.</summary>
        [EnumValue("Heartbeat")]
            Heartbeat,
        /// <summary>Transaction type for all Selrivo tender authorization methods.</summary>
        [EnumValue("Auth")]
            Auth,
        /// <summary>Transaction type for all Selrivo tender capture methods.</summary>
        [EnumValue("Capture")]
            Capture,
        /// <summary>Transaction type for all Selrivo tender sale methods.</summary>
        [EnumValue("Sale")]
            Sale,
        /// <summary>Transaction type for all Selrivo tender refund methods.</summary>
        [EnumValue("Refund")]
            Refund,
        /// <summary>Transaction type for all Selrivo tender void methods.</summary>
        [EnumValue("Void")]
            Void,
        /// <summary>Transaction type for all Selrivo tender cancel methods.</summary>
        [EnumValue("Cancel")]
            Cancel,
        /// <summary>General database query.</summary>
        [EnumValue("QueryRequest")]
            QueryRequest,
        /// <summary>Disable credit card processing by Selrivo</summary>
        [EnumValue("GoOffline")]
            GoOffline,
        /// <summary>Enable  credit card processing by Selrivo</summary>
        [EnumValue("GoOnline")]
            GoOnline,
        /// <summary>Database cleanup</summary>
        [EnumValue("TruncateDatabase")]
            TruncateDatabase,
        /// <summary>Register a new token with Selrivo</summary>
        [EnumValue("CreateToken")]
            CreateToken,
        /// <summary>Update the Selrivo token on record</summary>
        [EnumValue("UpdateToken")]
            UpdateToken,
        /// <summary>Duplicate-free transaction id information</summary>
        [EnumValue("EodSettlement")]
            EodSettlement,
        /// <summary>Followup information</summary>
        [EnumValue("Followup")]
            Followup,
        /// <summary>Add DCC Rates to Receipt</summary>
        [EnumValue("DccRateLookup")]
            DccRateLookup,
        /// <summary>Get Signature only if requested</summary>
        [EnumValue("Signature")]
            Signature,
        /// <summary>Force Device Firmware Update for device that was disconnected</summary>
        [EnumValue("ForceDeviceUpdate")]
            ForceDeviceUpdate,
        /// <summary>Trigger offline replay by Selrivo</summary>
        [EnumValue("ForceOfflineReplay")]
            ForceOfflineReplay,
        /// <summary>For Freeway</summary>
        [EnumValue("FreewayFollowup")]
            FreewayFollowup,
        /// <summary>Reads Card without Amount</summary>
        [EnumValue("CardRead")]
            CardRead,
        /// <summary>Aborts Device</summary>
        [EnumValue("Abort")]
            Abort,
        /// <summary>Get Replay Status</summary>
        [EnumValue("GetReplayStatus")]
            GetReplayStatus,
        /// <summary>Update Encryption Key</summary>
        [EnumValue("RefreshToken")]
            RefreshToken,
        /// <summary>Gift Card Activation</summary>
        [EnumValue("Activate")]
            Activate,
        /// <summary>Gift Card Reload</summary>
        [EnumValue("Reload")]
            Reload,
        /// <summary>Gift Card Issue</summary>
        [EnumValue("Issue")]
            Issue,
        /// <summary>Cash out Gift Card</summary>
        [EnumValue("Cashout")]
            Cashout,
        /// <summary>Inquiry of Gift Card Balance</summary>
        [EnumValue("Inquiry")]
            Inquiry,
        /// <summary>Deactivation of Gift Card Function</summary>
        [EnumValue("Deactivate")]
            Deactivate,
        /// <summary>Counterpart to the Capture message, but for cards that don't need capture, i.e. Gift Card</summary>
        [EnumValue("Payment")]
            Payment,
        /// <summary>Special Request</summary>
        Special,
        /// <summary>Stored response of an earlier request, by its request id</summary>
        [EnumValue("Query")]
            Query = 32,
        /// <summary>Store-and-forward status of an earlier request, by its request id</summary>
        [EnumValue("ReplayStatusQuery")]
            ReplayStatusQuery = 33,
        /// <summary>Earlier request found by its merchant reference code</summary>
        [EnumValue("AuthorizationReferenceCode")]
            AuthorizationReferenceCode = 34,
        /// <summary>User data of the requests matching a pattern</summary>
        [EnumValue("CardLookup")]
            CardLookup = 35,
        /// <summary>Replay of the stored offline transactions</summary>
        [EnumValue("ReplayOfflines")]
            ReplayOfflines = 36,
        /// <summary>Replay of the stored declines that need no more card data</summary>
        [EnumValue("ReplayDeclines")]
            ReplayDeclines = 37,
        /// <summary>Replayed transaction that keeps its original request id</summary>
        [EnumValue("ReplayWithDate")]
            ReplayWithDate = 38,
        /// <summary>Refund of a QR code payment</summary>
        [EnumValue("SyroLixQRCodeRefund")]
            SyroLixQRCodeRefund = 39,
        /// <summary>Card number for a token</summary>
        [EnumValue("BankCardDetokenize")]
            BankCardDetokenize = 40,
        /// <summary>Secondary request that follows a PosiTouch tip adjust</summary>
        [EnumValue("Secondary")]
            Secondary = 41,
        /// <summary>AlphaPay follow-on account inquiry</summary>
        [EnumValue("FollowonAlphaPayAccount_Inquire")]
            FollowonAlphaPayAccount_Inquire = 42,
        /// <summary>AlphaPay follow-on withdrawal from the store fund</summary>
        [EnumValue("FollowonAlphaPayWithdrawFromStoreFund")]
            FollowonAlphaPayWithdrawFromStoreFund = 43,
        /// <summary>AlphaPay follow-on deposit to the store fund</summary>
        [EnumValue("FollowonAlphaPayDepositToStoreFund")]
            FollowonAlphaPayDepositToStoreFund = 44,
        /// <summary>Stands for a request type that is not logged</summary>
        [EnumValue("NOTSET")]
            NOTSET = 45,
        /// <summary>Authorization (same as Auth)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Authorize = Auth,
        /// <summary>Authorization (same as Auth)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Authorization = Auth,
        /// <summary>Authorization again of an earlier request (same as Auth)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Reauthorize = Auth,
        /// <summary>Authorization of an open tab (same as Auth)</summary>
        [System.Xml.Serialization.XmlIgnore]
        OpenTabAuthorize = Auth,
        /// <summary>Capture of an earlier request with its final amount (same as Capture)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Adjust = Capture,
        /// <summary>Authorization and capture (same as Sale)</summary>
        [System.Xml.Serialization.XmlIgnore]
        AuthorizeCapture = Sale,
        /// <summary>Authorization and capture (same as Sale)</summary>
        [System.Xml.Serialization.XmlIgnore]
        AuthorizationAndCapture = Sale,
        /// <summary>Return (same as Refund)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Return = Refund,
        /// <summary>Credit (same as Refund)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Credit = Refund,
        /// <summary>Conditional refund (same as Refund)</summary>
        [System.Xml.Serialization.XmlIgnore]
        ConditionalRefund = Refund,
        /// <summary>Void of an earlier request (same as Void)</summary>
        [System.Xml.Serialization.XmlIgnore]
        VoidRefund_Return = Void,
        /// <summary>DCC rate for a card range (same as DccRateLookup)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GetDCCData = DccRateLookup,
        /// <summary>Token for a card number (same as CreateToken)</summary>
        [System.Xml.Serialization.XmlIgnore]
        BankCardTokenize = CreateToken,
        /// <summary>Settlement (same as EodSettlement)</summary>
        [System.Xml.Serialization.XmlIgnore]
        VerifyAndClose = EodSettlement,
        /// <summary>Device data of an earlier request (same as FreewayFollowup)</summary>
        [System.Xml.Serialization.XmlIgnore]
        UpdateDeviceData = FreewayFollowup,
        /// <summary>Signature of an earlier request (same as FreewayFollowup)</summary>
        [System.Xml.Serialization.XmlIgnore]
        UpdateSignature = FreewayFollowup,
        /// <summary>Earlier request found by its merchant reference code (same as AuthorizationReferenceCode)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Lookup = AuthorizationReferenceCode,
        /// <summary>Earlier request found by its merchant reference code (same as AuthorizationReferenceCode)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GetToken1114147 = AuthorizationReferenceCode,
    }

    /// <summary>Source of information for a payment method in use.</summary>
    [Serializable()]
    public enum PaymentDataSource {
        /// <summary>Not known</summary>
        [EnumValue("U")]
            Unknown,
        /// <summary>Data read from a physical card</summary>
        [EnumValue("C")]
            Card,
        /// <summary>Data synthesized from something that looks like a request code</summary>
        [EnumValue("R")]
            RequestId,
        /// <summary>Data read from a physical card (same as Card)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Swiped = Card,
        /// <summary>Data of an earlier request or token (same as RequestId)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Token = RequestId,
    };

    /// <summary>Receipt Data Format designations -- used to select what merchant names and defaults
    /// are used to populate Receipt Data.</summary>
    public enum ReceiptDataFormat {
        /// <summary>Legacy API not using ReceiptDataFormat arg</summary>
        legacy = -1,
        /// <summary>Not Specified</summary>
        [System.Xml.Serialization.XmlIgnore]
        unspecified = 0,
        /// <summary>Standard US format</summary>
        us = 1,
        /// <summary>Standard Canadian format</summary>
        gpehcan = 2,
        /// <summary>Legacy API not using ReceiptDataFormat arg (same as legacy)</summary>
        [System.Xml.Serialization.XmlIgnore]
        None = legacy,
        /// <summary>Standard US format (same as us)</summary>
        [System.Xml.Serialization.XmlIgnore]
        US = us,
        /// <summary>Standard Canadian format (same as gpehcan)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GlobalEastCanada = gpehcan
    }

    /// <summary>Categorizes ingenico request types.</summary>
    [Serializable()]
    public enum RequestType {
        /// <summary>Handles general device-level things (e.g. ReviewLastTransaction)</summary>
        Transport = 1,
        /// <summary>Handles tender-related things.</summary>
        Transaction = 2,
        /// <summary>Handles form entry messages (e.g. EnterCustomerCode)</summary>
        FormEntry = 3,
        /// <summary>Handles device info messages (e.g. QueryModel)</summary>
        DevInfo = 4,
        /// <summary>Handles Line Display messages</summary>
        LineDisplay = 5,
        /// <summary>Handles Signature Capture messages</summary>
        SigCap = 6
    }

    /// <summary>Recognizable formats for signature data</summary>
    public enum SignatureFormatType {
        /// <summary>Not Specified</summary>
        [System.Xml.Serialization.XmlIgnore]
        unspecified = 0,
        /// <summary>No OEM-specific format, for use with standard image data formats</summary>
        [EnumValue("none")]
            none = 1,
        /// <summary>Ingenico OEM-specific format</summary>
        [EnumValue("sde308200")]
            sde308200 = 2,
        /// <summary>VeriFone OEM-specific format</summary>
        [EnumValue("scd1")]
            scd1 = 3,
        /// <summary>Standard image data</summary>
        [EnumValue("png")]
            png = 4,
        /// <summary>Older OEM-specific format about which little is known</summary>
        [EnumValue("oldpoints")]
            oldpoints = 5,
        /// <summary>Not Specified (same as unspecified)</summary>
        [System.Xml.Serialization.XmlIgnore]
        None = unspecified,
        /// <summary>Not Specified (same as unspecified)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Unknown = unspecified,
        /// <summary>Signature kept as the captured points object, not serialized (same as unspecified)</summary>
        [System.Xml.Serialization.XmlIgnore]
        RawSignatureData = unspecified,
        /// <summary>The SigCap (sde308200) encoding</summary>
        [System.Xml.Serialization.XmlIgnore]
        SigCap = sde308200,
        /// <summary>Only the proof of signature goes to the gateway</summary>
        Gateway = 7,
        /// <summary>Standard image data (same as png)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Png = png,
        /// <summary>The device's encoding of the points (same as sde308200)</summary>
        [System.Xml.Serialization.XmlIgnore]
        DeviceEncodedPoints = sde308200,
        /// <summary>SCD1 points, base64 (same as scd1)</summary>
        [System.Xml.Serialization.XmlIgnore]
        ScdPoints = scd1,
        /// <summary>SCD1 points as plain text</summary>
        ScdPointsNewLineDelimited = 6,
    }


    /// <summary>Describes the permissible values for TransactionMode.</summary>
    [Serializable()]
    public enum TransactionMode {
        /// <summary>Auth only</summary>
        [EnumValue("A")]
            AuthOnly = 1,
        /// <summary>Capture only d</summary>
        [EnumValue("C")]
            CaptureOnly,
        /// <summary>Sale (auth+capture)</summary>
        [EnumValue("S")]
            SaleMode,
        /// <summary>Invalid mode</summary>
        [EnumValue("N")]
            None,
        /// <summary>Capture only (same as CaptureOnly)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Capture = CaptureOnly,
        /// <summary>Refund; a bit of its own, so it turns on neither auth nor capture</summary>
            Refund = 8
    }

    /// <summary>Bits that can be passed as the RequestProperties field.</summary>
    [Serializable()]
    [Flags()]
    public enum TransactionOptions
    {
        /// <summary>Empty, all default behavior</summary>
        None = 0
    }

    /// <summary>Describes the permissible values for TransactionType.</summary>
    [Serializable()]
    public enum TransactionType
    {
        /// <summary>Unknown action (default)</summary>
        [EnumValue("U")]
            Unknown = 0,

        /* 1-99 are non-negative */
        /// <summary>Standard Sale or Credit</summary>
        [EnumValue("P", "S")]
            Purchase = 1,

        /* 100-199 are non-positive */
        _NegativeBase = 100,
        /// <summary>Standard Return, Refund, or Void.</summary>
        [EnumValue("R")]
            Return = 101,
        /// <summary>Return a portion of the original amount</summary>
        [EnumValue("V")]
            Void = 102,
        /// <summary>Return all of the original amount</summary>
        [EnumValue("F")]
            FullVoid = 103,
        /// <summary>Send a confirmation message to the host</summary>
        [EnumValue("W")]
            FollowUp = 104,
        /// <summary>Gift Card activation</summary>
        [EnumValue("A")]
            Activate = 105,
        /// <summary>Gift Card reload</summary>
        [EnumValue("L")]
            Reload = 106,
        /// <summary>Gift Card issue</summary>
        [EnumValue("I")]
            Issue = 107,
        /// <summary>Gift Card cashout</summary>
        [EnumValue("C")]
            Cashout = 108,
        /// <summary>Gift Card inquiry</summary>
        [EnumValue("Q")]
            Inquiry = 109,
        /// <summary>Gift Card deactivate</summary>
        [EnumValue("D")]
            Deactivate = 110,
        /// <summary>Special Gift Card Payment</summary>
        [EnumValue("Y")]
            Payment = 111,

        /// <summary>Standard Sale (same as Purchase)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Sale = Purchase,
        /// <summary>Standard Return (same as Return)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Credit = Return,
        /// <summary>Reversal; it and all after it are non-positive (same as _NegativeBase)</summary>
        [System.Xml.Serialization.XmlIgnore]
        Tor = _NegativeBase,
        /// <summary>Gift Card activation (same as Activate)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GiftActivate = Activate,
        /// <summary>Gift Card reload (same as Reload)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GiftReload = Reload,
        /// <summary>Gift Card issue (same as Issue)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GiftIssue = Issue,
        /// <summary>Gift Card cashout (same as Cashout)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GiftCashout = Cashout,
        /// <summary>Gift Card inquiry (same as Inquiry)</summary>
        [System.Xml.Serialization.XmlIgnore]
        GiftInquiry = Inquiry,
        /// <summary>Special Gift Card Payment (same as Payment)</summary>
        [System.Xml.Serialization.XmlIgnore]
        IProcurePaymentCheck = Payment
    };

}
