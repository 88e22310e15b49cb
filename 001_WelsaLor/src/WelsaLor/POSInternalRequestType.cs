using WelsaLor;
using System;
using System.Linq;

namespace WelsaLor
{
    /// <summary>Defines internal request types for the POS.</summary>
    public enum POSInternalRequestType
    {
        /// <summary>Heartbeat method based on Status.</summary>
        Heartbeat = (int)POSRequestType.Heartbeat | SpecialRequest,
        /// <summary>Transaction type for all Selrivo tender authorization methods.</summary>
        Auth = (int)POSRequestType.Auth | AuthRequest,
        /// <summary>Transaction type for all Selrivo tender capture methods.</summary>
        Capture = (int)POSRequestType.Capture | CaptureRequest | AlwayAcceptOffline,
        /// <summary>Transaction type for all Selrivo tender sale methods.</summary>
        Sale = (int)POSRequestType.Sale
            | AuthRequest
            | CaptureRequest
            | RequiresInitialRequestFields,
        /// <summary>Transaction type for all Selrivo tender refund methods.</summary>
        Refund = (int)POSRequestType.Refund
            | RefundRequest
            | AlwayAcceptOffline,
        /// <summary>Transaction type for all Selrivo tender void methods.</summary>
        Void = (int)POSRequestType.Void | RefundRequest | AlwayAcceptOffline,
        /// <summary>Transaction type for all Selrivo tender cancel methods.</summary>
        Cancel = (int)POSRequestType.Cancel | RefundRequest | SpecialRequest,
        /// <summary>General database query.</summary>
        QueryRequest = (int)POSRequestType.QueryRequest | SpecialRequest,
        /// <summary>Disable credit card processing by Selrivo</summary>
        GoOffline = (int)POSRequestType.GoOffline | SpecialRequest,
        /// <summary>Enable  credit card processing by Selrivo</summary>
        GoOnline = (int)POSRequestType.GoOnline | SpecialRequest,
        /// <summary>Database cleanup</summary>
        TruncateDatabase = (int)POSRequestType.TruncateDatabase | DatabaseRequest,
        /// <summary>Register a new token with Selrivo</summary>
        CreateToken = (int)POSRequestType.CreateToken | SpecialRequest | RequiresTokenType | RequiresInitialRequestFields | NotAllowedOffline,
        /// <summary>Update the Selrivo token on record</summary>
        UpdateToken = (int)POSRequestType.UpdateToken | SpecialRequest | RequiresCardNumber | NotAllowedOffline,
        /// <summary>Followup information</summary>
        Followup = (int)POSRequestType.Followup | SpecialRequest | RequiresRid | RequiresInitialRequestFields,
        /// <summary>Add DCC Rates to Receipt</summary>
        DccRateLookup = (int)POSRequestType.DccRateLookup | SpecialRequest | RequiresInitialRequestFields,
        /// <summary>Get Signature only if requested</summary>
        Signature = (int)POSRequestType.Signature | SpecialRequest,
        /// <summary>Force Device Firmware Update for device that was disconnected</summary>
        ForceDeviceUpdate = (int)POSRequestType.ForceDeviceUpdate | SpecialRequest,
        /// <summary>Special</summary>
        Special = (int)POSRequestType.Special | SpecialRequest,
        /// <summary>Send EOD</summary>
        EodSettlement = 32 | SpecialRequest,
        /// <summary>Add Currency Information (e.g. Conversion Information) to Receipt for Download</summary>
        GetDcc = 33 | SpecialRequest,
        /// <summary>Request Details from MerchantDatabase  by TransID</summary>
        GetRequestInfoByTransactionId = 34 | DatabaseRequest,
        /// <summary>Request Details from MerchantDatabase by referenced Transaction ID</summary>
        GetRequestInfoByMerchantReferenceCode = 35 | DatabaseRequest,
        /// <summary>Request Details from MerchantDatabase by RequestID</summary>
        GetRequestInfoByRequestId = 36 | DatabaseRequest,
        /// <summary>Request Details from MerchantDatabase by RequestID</summary>
        GetTransactionInfoByRequestId = 37 | DatabaseRequest,
        /// <summary>Request AddTransactionToDatabase</summary>
        AddRequestToDatabase = 38 | DatabaseRequest, // no RequiresRid because may use merchantReferenceCode
        /// <summary>Query MerchantDatabase given sql statement without request ID</summary>
        GetAllMatchingUserData = 39 | DatabaseRequest,
        /// <summary>Trigger offline replay by Selrivo</summary>
        ReplayOffline = 40 | SpecialRequest,
        /// <summary>Trigger offline replay of declines that do not require additional card info by Selrivo</summary>
        ReplayOfflineDeclines = 41 | SpecialRequest,
        /// <summary>Request Details from MerchantDatabase by FccRequestId</summary>
        GetRequestInfoByFccRequestId = 42 | DatabaseRequest,
        /// <summary>Trigger offline replay by Selrivo</summary>
        ForceOfflineReplay = 43 | SpecialRequest,
        //new from FccComm
        /// <summary>Aborts Device</summary>
        Abort = (int)POSRequestType.Abort | SpecialRequest,
        /// <summary>Reads Card without Amount</summary>
        CardRead = (int)POSRequestType.CardRead | SpecialRequest,
        /// <summary>Get Replay Status</summary>
        GetReplayStatus = (int)POSRequestType.GetReplayStatus | SpecialRequest,
        /// <summary>Update Encryption Key</summary>
        RefreshToken = (int)POSRequestType.RefreshToken | SpecialRequest | RequiresCardNumber | NotAllowedOffline,
        /// <summary>Gift Card Activation</summary>
        Activate = (int)POSRequestType.Activate | RefundRequest | NotAllowedOffline,
        /// <summary>Gift Card Reload</summary>
        Reload = (int)POSRequestType.Reload | RefundRequest | NotAllowedOffline,
        /// <summary>Gift Card Issue</summary>
        Issue = (int)POSRequestType.Issue | RefundRequest | NotAllowedOffline,
        /// <summary>Gift Card Cashout</summary>
        Cashout = (int)POSRequestType.Cashout | AuthRequest | CaptureRequest | NotAllowedOffline,
        /// <summary>Gift Card Inquiry</summary>
        Inquiry = (int)POSRequestType.Inquiry | AuthRequest | NotAllowedOffline,
        /// <summary>Gift Card Deactivate</summary>
        Deactivate = (int)POSRequestType.Deactivate | AuthRequest | CaptureRequest | NotAllowedOffline,
        /// <summary>Gift Card Payment</summary>
        Payment = (int)POSRequestType.Payment | RefundRequest | NotAllowedOffline,
        /// <summary>For Freeway</summary>
        FreewayFollowup = FreewayRequest | FreewayFollowupRequest,
        /// <summary>Verbal authorization, recorded in the MerchantDatabase as approved</summary>
        VerbalAuth = 44 | DatabaseRequest,
        /// <summary>Stored response from MerchantDatabase by RequestID</summary>
        GetPosResponse = 45 | DatabaseRequest,
        /// <summary>Previous transaction from MerchantDatabase by RequestID, to replay it</summary>
        ReplayPrevTransaction = 46 | DatabaseRequest,
        /// <summary>Store-and-forward status from MerchantDatabase by FccRequestId</summary>
        GetOfflineResponse = 47 | DatabaseRequest,
        /// <summary>Register a new token with Selrivo (same as CreateToken)</summary>
        CreateTokenOnly = CreateToken,
        /// <summary>Update Encryption Key (same as RefreshToken)</summary>
        RefreshTokenAndReturnType = RefreshToken,
        /// <summary>Update the Selrivo token on record (same as UpdateToken)</summary>
        UpdateTokenAndReturnType = UpdateToken,
        /// <summary>Send EOD (same as EodSettlement)</summary>
        Eod = EodSettlement,
        /// <summary>General database query (same as QueryRequest)</summary>
        Query = QueryRequest,
        /// <summary>Get Replay Status (same as GetReplayStatus)</summary>
        ReplayStatusQuery = GetReplayStatus,
        /// <summary>Trigger offline replay by Selrivo (same as ForceOfflineReplay)</summary>
        ForceReplayOffline = ForceOfflineReplay,
        /// <summary>Add DCC Rates to Receipt (same as DccRateLookup)</summary>
        DccRateLookupRequest = DccRateLookup,
        /// <summary>Currency Information for the card (same as GetDcc)</summary>
        DccInquiry = GetDcc,
        /// <summary>Get Signature only if requested (same as Signature)</summary>
        RequestSignature = Signature,
        /// <summary>Database cleanup (same as TruncateDatabase)</summary>
        Truncate = TruncateDatabase,
        /// <summary>Query MerchantDatabase given sql statement without request ID (same as GetAllMatchingUserData)</summary>
        GetUserData = GetAllMatchingUserData,
        /// <summary>Request Details from MerchantDatabase by TransID (same as GetRequestInfoByTransactionId)</summary>
        GetWPPRequestInfoByTransactionId = GetRequestInfoByTransactionId,
        /// <summary>Request Details from MerchantDatabase by referenced Transaction ID (same as GetRequestInfoByMerchantReferenceCode)</summary>
        GetWPPRequestInfoByMerchantReferenceCode = GetRequestInfoByMerchantReferenceCode,
        /// <summary>Request Details from MerchantDatabase by RequestID (same as GetTransactionInfoByRequestId)</summary>
        GetWPPRequestInfoByRequestId = GetTransactionInfoByRequestId,
        /// <summary>Request Details from MerchantDatabase by RequestID (same as GetRequestInfoByRequestId)</summary>
        GetWPPRequestInfoByFCCRequestId = GetRequestInfoByRequestId,
        /// <summary>Request Details from MerchantDatabase by FccRequestId (same as GetRequestInfoByFccRequestId)</summary>
        GetWPPRequestInfoByWPPRequestId = GetRequestInfoByFccRequestId,

        /// <summary>For special, non-tender requests.</summary>
        SpecialRequest = 1 << 16,
        /// <summary>For all Selrivo tender authorization methods.</summary>
        AuthRequest = 1 << 17,
        /// <summary>For all Selrivo tender capture methods.</summary>
        CaptureRequest = 1 << 18,
        /// <summary>For all Selrivo tender credit and debit methods.</summary>
        RefundRequest = 1 << 19,
        /// <summary>Database query request.</summary>
        DatabaseRequest = 1 << 20 | SpecialRequest,

        /* Extra bits. */
        RequiresRid = 1 << 21,
        /// <summary>
        /// Bits 21 to 25 are checks a request must pass, not routing; they sit above bit 16 so they
        /// never collide with the POSRequestType index held in the low 16 bits.
        /// </summary>
        RequiresCardNumber = 1 << 22,
        RequiresTokenType = 1 << 23,
        FreewayRequest = 1 << 24,
        /// <summary>
        /// Sale (index 3 | bit 17 | bit 18 | bit 25) is 3 + 131072 + 262144 + 33554432 = 33947651;
        /// its low 16 bits still give 3.
        /// </summary>
        RequiresInitialRequestFields = 1 << 25,

        /* Offlining control bits. */
        /// <summary>Operation that is not allowed while offline</summary>
        NotAllowedOffline = 1 << 26,
        /// <summary>Operation that is always allowed while offline</summary>
        AlwayAcceptOffline = 1 << 27,

        /// <summary>
        /// FreewayFollowup carries only bits 24 and 28, so its low 16 bits are 0, the same index as
        /// Heartbeat; it has to be told apart by its flag bits, never by its index alone.
        /// </summary>
        FreewayFollowupRequest = 1 << 28,
    }
}
