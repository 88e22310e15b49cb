/*
 * Enums naming message protocols, POS message types and POS decisions. PosMessageType values are
 * explicit and grouped by hundreds, with Unsupported at 999 and the negative values Dummy and
 * Unknown.
 */
using System;

namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// Unknown is first, so it is the zero default of any unassigned field.
    /// </summary>
    [Serializable]
    public enum MessageProtocolType
    {
        Unknown,
        ISLMessage,
        PCCMessage,
        HaloMessage,
        RequestMapperMessage,
        WcfMessage,
    }

    /// <summary>
    /// No member is zero, so default(PosMessageType) has no name; the Unknown member is -2, not the
    /// default.
    /// </summary>
    public enum PosMessageType
    {
        Inquiry = 1,
        OutletCharge = 2,
        CreditAuth = 101,
        BatchOpen = 102,
        BatchClose = 103,
        BatchTransfer = 104,
        IslPayment = 105,
        IslVoid = 106,
        BatchInquiry = 107,
        CreditAuthReversal = 108,
        StandInPaymentInquiry = 109,
        StandInPaymentCrunch = 110,
        IslReversal = 111,
        IslFollowup = 112,
        DccRateLookup = 113,
        CheckAuthSearch = 201,
        AuthLookup = 202,
        AdjustTokenAmount = 205,
        VoidSearch = 211,
        EMsr = 203,
        EMsrTest = 204,
        MsrKeyExchange = 206,
        MsrManualAuth = 207,
        MsrOnlineToken = 208,
        Magick = 301,
        ImageGenerator = 401,
        QRChecksum = 402,
        CheckInit = 501,
        CheckLine = 502,
        CheckLoyalty = 503,
        CheckBarcode = 504,
        OpenCheck = 505,
        CloseCheck = 506,
        DiscountList = 551,
        DiscountApplied = 552,
        Bulk = 601,
        AsyncStart = 602,
        AsyncEnd = 603,
        RpcCall = 700,
        TagLookup = 800,
        Unsupported = 999,
        Dummy = -1,
        Unknown = -2,
    }

    /// <summary>
    /// Values are explicit codes, and as in PosMessageType none is zero.
    /// </summary>
    public enum PositouchDecision
    {
        Approved = 250,
        Declined = 206,
        CommError = 207,
    }
}
