/*
 * Holds the shared text tables that map enum members to the short codes or names used in standard
 * message fields. Each static readonly codec is built once by a collection initializer and reused
 * by the message codecs in this namespace. The POS codecs use the request type and signature
 * format tables. The version-one transaction request codec uses the transaction type, payment data
 * source and transaction mode tables.
 */
using WelsaLor;

namespace Synolix.Codec.Standard
{
    public static class EnumCodecs
    {
        /// <summary>
        /// Single-letter codes. "C" means Card only within this table: each codec is a separate
        /// instance, so the same letter can stand for another member in another table.
        /// </summary>
        public static readonly EnumCodec<PaymentDataSource> PaymentDataSourceCodec = new EnumCodec<PaymentDataSource>()
        {
            { PaymentDataSource.Unknown, "U" },
            { PaymentDataSource.Card, "C" },
            { PaymentDataSource.RequestId, "R" },
        };

        /// <summary>
        /// Every code here is spelled exactly like its member, so renaming a member in code changes
        /// nothing in the message text as long as this string is left as it is.
        /// </summary>
        public static readonly EnumCodec<POSRequestType> POSRequestTypeCodec = new EnumCodec<POSRequestType>()
        {
            { POSRequestType.Heartbeat, "Heartbeat" },
            { POSRequestType.Auth, "Auth" },
            { POSRequestType.Capture, "Capture" },
            { POSRequestType.Sale, "Sale" },
            { POSRequestType.Refund, "Refund" },
            { POSRequestType.Void, "Void" },
            { POSRequestType.Cancel, "Cancel" },
            { POSRequestType.QueryRequest, "QueryRequest" },
            { POSRequestType.GoOffline, "GoOffline" },
            { POSRequestType.GoOnline, "GoOnline" },
            { POSRequestType.TruncateDatabase, "TruncateDatabase" },
            { POSRequestType.CreateToken, "CreateToken" },
            { POSRequestType.UpdateToken, "UpdateToken" },
            { POSRequestType.EodSettlement, "EodSettlement" },
            { POSRequestType.Followup, "Followup" },
            { POSRequestType.DccRateLookup, "DccRateLookup" },
            { POSRequestType.Signature, "Signature" },
            { POSRequestType.ForceDeviceUpdate, "ForceDeviceUpdate" },
            { POSRequestType.ForceOfflineReplay, "ForceOfflineReplay" },
            { POSRequestType.FreewayFollowup, "FreewayFollowup" },
            { POSRequestType.CardRead, "CardRead" },
            { POSRequestType.Abort, "Abort" },
            { POSRequestType.GetReplayStatus, "GetReplayStatus" },
            { POSRequestType.RefreshToken, "RefreshToken" },
            { POSRequestType.Activate, "Activate" },
            { POSRequestType.Reload, "Reload" },
            { POSRequestType.Issue, "Issue" },
            { POSRequestType.Cashout, "Cashout" },
            { POSRequestType.Inquiry, "Inquiry" },
            { POSRequestType.Deactivate, "Deactivate" },
            { POSRequestType.Payment, "Payment" },
        };

        /// <summary>
        /// Codes are the member names as written, all lower case, including the ones that hold
        /// digits.
        /// </summary>
        public static readonly EnumCodec<SignatureFormatType> SignatureFormatTypeCodec = new EnumCodec<SignatureFormatType>()
        {
            { SignatureFormatType.none, "none" },
            { SignatureFormatType.sde308200, "sde308200" },
            { SignatureFormatType.scd1, "scd1" },
            { SignatureFormatType.png, "png" },
            { SignatureFormatType.oldpoints, "oldpoints" },
        };

        /// <summary>
        /// One letter per mode. "S" is SaleMode here, while in TransactionTypeCodec "S" belongs to
        /// Purchase, so the same letter reads differently depending on the field it sits in.
        /// </summary>
        public static readonly EnumCodec<TransactionMode> TransactionModeCodec = new EnumCodec<TransactionMode>()
        {
            { TransactionMode.AuthOnly, "A" },
            { TransactionMode.CaptureOnly, "C" },
            { TransactionMode.SaleMode, "S" },
            { TransactionMode.None, "N" },
        };

        /// <summary>
        /// Purchase is the one entry given two codes, "P" and "S", through a three-argument Add;
        /// every other member has one. The fourteen codes all differ, so each text code is tied to
        /// a single member.
        /// </summary>
        public static readonly EnumCodec<TransactionType> TransactionTypeCodec = new EnumCodec<TransactionType>()
        {
            { TransactionType.Unknown, "U" },
            { TransactionType.Purchase, "P", "S" },
            { TransactionType.Return, "R" },
            { TransactionType.Void, "V" },
            { TransactionType.FullVoid, "F" },
            { TransactionType.FollowUp, "W" },
            { TransactionType.Activate, "A" },
            { TransactionType.Reload, "L" },
            { TransactionType.Issue, "I" },
            { TransactionType.Cashout, "C" },
            { TransactionType.Inquiry, "Q" },
            { TransactionType.Deactivate, "D" },
            { TransactionType.Payment, "Y" },
        };
    }
}
