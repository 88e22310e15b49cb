/*
 * Shared enums, interfaces and a delegate for the service: offline modes, decision and error
 * codes, batch states, payment option bits, and contracts for duplicate tracking, database steps,
 * a WCF HTTP endpoint, replay and message parsing. Some enums are plain sequences and others carry
 * explicit codes or bit values, so check which kind applies before combining or casting values.
 */
using WelsaLor.Utilities;
using System.ServiceModel;
using System.ServiceModel.Web;

using OperaServiceLibrary.OpiAdapter;


using OpCodes   = OperaServiceLibrary.NordaRex.PosMessageType;
using OErrCodes = OperaServiceLibrary.ErrorCode;

namespace OperaServiceLibrary
{
    enum OfflineMode
    {
        Online,
        ForceOffline,
        RealOffline,
        BothOffline
    }

    enum DecisionCode
    {
        TemporaryFailureWithFreeway = 4,
        TemporaryFailureLocally = 12
    }

    public enum DCCState
    {
        Unknown = 0,
        Accepted = 1,
        Declined = 2,
        Error = 3,
        NotSupported = 4
    };

    /// <summary>
    /// Not marked [Flags]; Batched is 0x09, which shares its low bit with NewAuthorization, so test
    /// it by equality rather than with a bit mask.
    /// </summary>
    public enum BatchedStatus
    {
        NewAuthorization = 0x01,
        Reauthorized = 0x02,
        Voided = 0x04,
        Batched = 0x09,
        Authonly = 0x10,
        Success = 0x20,
    }

    public enum ErrorCode
    {
        TimeoutReversal = 3000,
        TimeoutReversalFailure = 3001,
        NoWorkstationIdSpecified = 3002,
        WorkstationIDUnknown = 3003,
        UnsupportedOperaMessage = 3004,
        TransactionIdNotFound = 3005,
        DatabaseAccessFailure = 3006,
        IncrementalAuthorizationNotAllowedOnThisCard = 3007,
        InternalError = 3008,
        WppClientCommError = 3009,
        InvalidPOSRequest = 3010,
        OperaConnectionLost = 3011,
        GenericError = 3012,
        RealTimeDataFeedError = 3013,
        TokenDecryptionFailure = 3014,
        MultipleWPPClientRequests = 3015,
        InvoiceServiceCommError = 3016,
        InvoiceServiceSumError = 3017,
        CancelFailure = 3018,
        RequestIdNotFound = 3019,
        BadlyFormattedRequest = 3020,
        OfflineAccept = 3021,
        OfflineDecline = 3022,
        OfflineVoiceAuth = 3023,
        ForceOffline = 3024,
        FreewayFailure = 3025,
        OfflineProcessingError = 3026,
        RequestNotAllowedOffline = 3027,
        SignatureRequest = 3028,
        ClosedClientConnection = 3029,
        LaneTimeout = 3030,
        NoSuccessfulFreewayCommunication = 3031,
        POSiTouchIDNotFound = 3032,
        /// <summary>
        /// One past the highest code: TimeoutReversal 3000 through POSiTouchIDNotFound 3032 is 33
        /// codes, the value of NumErrors.
        /// </summary>
        LastError = 3033,
        NumErrors = 33,

        /// <summary>
        /// These lie outside the 3000 range, so they are not counted in NumErrors.
        /// </summary>
        Approved = 100,
        Referral = 201
    };

    /// <summary>
    /// Bit values: Sale 0x0003 is Authorize | Capture, and RequestMode 0x0107 combines Authorize,
    /// Capture, RegisterAuth and ISLRefund.
    /// </summary>
    enum PayOptions
    {
        Authorize = 0x0001,
        Capture = 0x0002,
        Sale = 0x0003,
        AuthorizeCapture = Sale,
        RegisterAuth = 0x0004,
        OpenTabAuthorize = RegisterAuth,
        RequestMode = 0x0107,
        RequestTip = 0x0008,
        AcceptPartial = 0x0010,
        AcceptBalance = 0x0020,
        VoidRequest = 0x0040,
        HasDiscounts = 0x0080,
        ISLRefund = 0x0100,
        WaitExtraTime = 0x0800,
        ReAuth = 0x1000,
        OfflinePost = 0x2000,
    }

    interface IDupChecker
    {
        /// <summary>
        /// CheckDup takes the same key arguments as TrackDups and returns a response, where
        /// TrackDups records one.
        /// </summary>
        void TrackDups(string storeID, string rvc, string tranTime, string tranDate, string[] hash, WelsaLor.POSResponse response);
        WelsaLor.POSResponse CheckDup(string storeID, string rvc, string tranTime, string tranDate, string[] hash);
    }

    interface IDatabase
    {
        /// <summary>
        /// Each step takes and returns a RequestStateInfo; keep using the returned object, which
        /// need not be the one passed in.
        /// </summary>
        RequestStateInfo AccessDatabaseBefore(RequestStateInfo rsi );
        RequestStateInfo WriteDatabaseAfter(RequestStateInfo rsi );
        RequestStateInfo GetDatabaseInfo(RequestStateInfo rsi);
        RequestStateInfo OfflineAdd(RequestStateInfo rsi);
    }

    /// <summary>
    /// Under WCF's web defaults, Get answers HTTP GET with value read from the query string, and
    /// Post answers HTTP POST.
    /// </summary>
    [ServiceContract]
    public interface IOperaService
    {
        [OperationContract]
        [WebGet]
        string Get(string value);

        [OperationContract]
        [WebInvoke(Method = "POST")]
        string Post(string value);
    }

    public interface ISafControl
    {
        void ReplayNow();
    }

    /// <summary>
    /// Builds a Request from the split fields of one message, writing to the given LogEntry.
    /// </summary>
    delegate Request ParseMessage( string[] messageInfo, LogEntry log );
}
