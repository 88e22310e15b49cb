/*
 * Holds one internal request kind and answers questions about it for the rest of the program. A
 * wrapper is built either from a POS request kind, which the first constructor translates, or
 * straight from an internal kind. After that the kind sits in req, and each instance member reads
 * it. Three conversion methods turn the kind into a payment mode, a transaction mode and a
 * transaction type; each throws NotSupportedException for kinds it does not list, and the lists
 * differ, so a kind that converts in one method may throw in another. The flag properties test bit
 * masks against the same value.
 */
using MsrLib;
using System;

namespace WelsaLor {
    public class POSRequestWrapper {

        /// <summary>
        /// The setter is public and nothing is cached, so assigning a new kind after construction
        /// changes the result of every later conversion and flag test.
        /// </summary>
        public POSInternalRequestType req { get; set; }

        //this will only help if all the POS internal requests will be duplicates of POS requests, otherwise OBSOLETE
        public static bool IsPOSRequestType(POSRequestType rt) {
            // This compares the raw enum number, not a member name, so it holds only while the
            // enum keeps its numbering. A value of 12 gives true, 13 gives false, and any negative
            // value also gives true.
            return ((int)rt <= 12);
        }

        /// <summary>
        /// Translates a POS request kind into the matching internal kind. The cases up to Payment map
        /// to the member of the same name, so the two enums must keep those names in step; the
        /// lookups, replays and refunds after them map to the internal kind that serves them.
        /// </summary>
        public POSRequestWrapper(POSRequestType rt) {

            switch (rt) {
                case POSRequestType.Heartbeat:
                    req = POSInternalRequestType.Heartbeat;
                    break;
                case POSRequestType.Auth:
                    req = POSInternalRequestType.Auth;
                    break;
                case POSRequestType.Capture:
                    req = POSInternalRequestType.Capture;
                    break;
                case POSRequestType.Sale:
                    req = POSInternalRequestType.Sale;
                    break;
                case POSRequestType.Refund:
                    req = POSInternalRequestType.Refund;
                    break;
                case POSRequestType.Void:
                    req = POSInternalRequestType.Void;
                    break;
                case POSRequestType.Cancel:
                    req = POSInternalRequestType.Cancel;
                    break;
                case POSRequestType.QueryRequest:
                    req = POSInternalRequestType.QueryRequest;
                    break;
                case POSRequestType.GoOffline:
                    req = POSInternalRequestType.GoOffline;
                    break;
                case POSRequestType.GoOnline:
                    req = POSInternalRequestType.GoOnline;
                    break;
                case POSRequestType.TruncateDatabase:
                    req = POSInternalRequestType.TruncateDatabase;
                    break;
                case POSRequestType.CreateToken:
                    req = POSInternalRequestType.CreateToken;
                    break;
                case POSRequestType.UpdateToken:
                    req = POSInternalRequestType.UpdateToken;
                    break;
                case POSRequestType.RefreshToken:
                    req = POSInternalRequestType.RefreshToken;
                    break;
                case POSRequestType.Followup:
                    req = POSInternalRequestType.Followup;
                    break;
                case POSRequestType.DccRateLookup:
                    req = POSInternalRequestType.DccRateLookup;
                    break;
                case POSRequestType.Signature:
                    req = POSInternalRequestType.Signature;
                    break;
                case POSRequestType.ForceDeviceUpdate:
                    req = POSInternalRequestType.ForceDeviceUpdate;
                    break;
                case POSRequestType.Special:
                    req = POSInternalRequestType.Special;
                    break;
                case POSRequestType.ForceOfflineReplay:
                    req = POSInternalRequestType.ForceOfflineReplay;
                    break;
                case POSRequestType.FreewayFollowup:
                    req = POSInternalRequestType.FreewayFollowup;
                    break;
                case POSRequestType.CardRead:
                    req = POSInternalRequestType.CardRead;
                    break;
                case POSRequestType.Abort:
                    req = POSInternalRequestType.Abort;
                    break;
                case POSRequestType.GetReplayStatus:
                    req = POSInternalRequestType.GetReplayStatus;
                    break;
                case POSRequestType.EodSettlement:
                    req = POSInternalRequestType.EodSettlement;
                    break;
                case POSRequestType.Activate:
                    req = POSInternalRequestType.Activate;
                    break;
                case POSRequestType.Reload:
                    req = POSInternalRequestType.Reload;
                    break;
                case POSRequestType.Issue:
                    req = POSInternalRequestType.Issue;
                    break;
                case POSRequestType.Cashout:
                    req = POSInternalRequestType.Cashout;
                    break;
                case POSRequestType.Inquiry:
                    req = POSInternalRequestType.Inquiry;
                    break;
                case POSRequestType.Deactivate:
                    req = POSInternalRequestType.Deactivate;
                    break;
                case POSRequestType.Payment:
                    req = POSInternalRequestType.Payment;
                    break;
                case POSRequestType.Query:
                    req = POSInternalRequestType.GetPosResponse;
                    break;
                case POSRequestType.ReplayStatusQuery:
                    req = POSInternalRequestType.GetOfflineResponse;
                    break;
                case POSRequestType.AuthorizationReferenceCode:
                    req = POSInternalRequestType.GetRequestInfoByMerchantReferenceCode;
                    break;
                case POSRequestType.CardLookup:
                    req = POSInternalRequestType.GetAllMatchingUserData;
                    break;
                case POSRequestType.ReplayOfflines:
                    req = POSInternalRequestType.ReplayOffline;
                    break;
                case POSRequestType.ReplayDeclines:
                    req = POSInternalRequestType.ReplayOfflineDeclines;
                    break;
                // This shares Refund with the plain refund case, so every later answer is the
                // refund one: Debit from ToPaymentMode, SaleMode from ToTransactionMode and Return
                // from ToTransactionType.
                case POSRequestType.SyroLixQRCodeRefund:
                    req = POSInternalRequestType.Refund;
                    break;
                default:
                    // An unlisted POS kind keeps its number: kind n becomes the internal value n,
                    // named or not. Nothing throws here, so an unsupported value only fails later,
                    // when a conversion method reaches its default branch.
                    req = (POSInternalRequestType)rt;
                    break;
            }

        }

        /// <summary>
        /// No translation is done, so callers can hold internal kinds that no case of the other
        /// constructor names, such as GetDcc.
        /// </summary>
        public POSRequestWrapper(POSInternalRequestType rt)
        {
            req = rt;
        }

        /// <summary>
        /// Refund, Void, Activate, Reload, Issue and Payment give Debit; Auth, Capture, Sale,
        /// Cashout, Inquiry and Deactivate give Credit. Any other kind throws, including Heartbeat,
        /// the token kinds and GetDcc.
        /// </summary>
        public PaymentMode ToPaymentMode() {

            switch (req) {
                case POSInternalRequestType.Auth:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Capture:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Sale:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Refund:
                    return PaymentMode.Debit;
                case POSInternalRequestType.Void:
                    return PaymentMode.Debit;
                case POSInternalRequestType.Activate:
                    return PaymentMode.Debit;
                case POSInternalRequestType.Reload:
                    return PaymentMode.Debit;
                case POSInternalRequestType.Issue:
                    return PaymentMode.Debit;
                case POSInternalRequestType.Cashout:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Inquiry:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Deactivate:
                    return PaymentMode.Credit;
                case POSInternalRequestType.Payment:
                    return PaymentMode.Debit;
                // EodSettlement falls through to the default label, so it throws like any unlisted
                // kind. Yet ToTransactionMode returns None for it, so a caller handling settlement
                // must not ask for a payment mode.
                case POSInternalRequestType.EodSettlement:
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The grouped labels only share a result; the order of cases does not matter because each
        /// kind appears once. Kinds not listed, for example Heartbeat, QueryRequest or Followup,
        /// throw.
        /// </summary>
        public TransactionMode ToTransactionMode() {

            switch (req) {
                // Inquiry is handled like an authorization here, yet ToTransactionType keeps it as
                // its own Inquiry type.
                case POSInternalRequestType.Auth:
                case POSInternalRequestType.Inquiry:
                    return TransactionMode.AuthOnly;
                case POSInternalRequestType.Capture:
                    return TransactionMode.CaptureOnly;
                case POSInternalRequestType.Sale:
                case POSInternalRequestType.Cashout:
                    return TransactionMode.SaleMode;
                case POSInternalRequestType.Deactivate:
                    return TransactionMode.SaleMode;
                case POSInternalRequestType.Activate:
                case POSInternalRequestType.Reload:
                case POSInternalRequestType.Issue:
                case POSInternalRequestType.Payment:
                case POSInternalRequestType.Refund:
                    return TransactionMode.SaleMode;
                // The token operations and the device operations below return None rather than
                // throwing, so callers can ask any of them for a mode and must treat None as "no
                // card transaction".
                case POSInternalRequestType.UpdateToken:
                case POSInternalRequestType.RefreshToken:
                case POSInternalRequestType.CreateToken:
                    return TransactionMode.None;
                case POSInternalRequestType.Void:
                    return TransactionMode.SaleMode;
                // GetDcc can only arrive through the internal-kind constructor or the default
                // cast, since no POS case names it.
                case POSInternalRequestType.GetDcc:
                    return TransactionMode.None;
                case POSInternalRequestType.Signature:
                case POSInternalRequestType.ForceDeviceUpdate:
                case POSInternalRequestType.CardRead:
                case POSInternalRequestType.Abort:
                case POSInternalRequestType.EodSettlement:
                    return TransactionMode.None;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// CardRead, Auth, Sale, Capture, CreateToken and UpdateToken all count as Purchase.
        /// RefreshToken, EodSettlement and Followup are not listed and throw here, though
        /// ToTransactionMode returns a value for the first two.
        /// </summary>
        public TransactionType ToTransactionType() {

            switch (req) {
                case POSInternalRequestType.CardRead:
                case POSInternalRequestType.Auth:
                case POSInternalRequestType.Sale:
                case POSInternalRequestType.UpdateToken:
                case POSInternalRequestType.CreateToken:
                case POSInternalRequestType.Capture:
                    return TransactionType.Purchase;
                case POSInternalRequestType.Refund:
                    return TransactionType.Return;
                case POSInternalRequestType.Void:
                    return TransactionType.Void;
                case POSInternalRequestType.GetDcc:
                    return TransactionType.Unknown;
                case POSInternalRequestType.Signature:
                case POSInternalRequestType.ForceDeviceUpdate:
                case POSInternalRequestType.Abort:
                    return TransactionType.Unknown;
                // Only FreewayFollowup maps to FollowUp; the plain Followup kind falls to the
                // default branch.
                case POSInternalRequestType.FreewayFollowup:
                    return TransactionType.FollowUp;
                case POSInternalRequestType.Activate:
                    return TransactionType.Activate;
                case POSInternalRequestType.Reload:
                    return TransactionType.Reload;
                case POSInternalRequestType.Issue:
                    return TransactionType.Issue;
                case POSInternalRequestType.Cashout:
                    return TransactionType.Cashout;
                case POSInternalRequestType.Inquiry:
                    return TransactionType.Inquiry;
                case POSInternalRequestType.Deactivate:
                    return TransactionType.Deactivate;
                case POSInternalRequestType.Payment:
                    return TransactionType.Payment;
                // Heartbeat, QueryRequest and the lookup and replay kinds have no transaction type
                // and throw.
                default:
                    throw new NotSupportedException();
            }
        }

        public bool IsSpecialRequest {
            get {
                // This is a mask test, not an equality test: it is true when every bit of
                // Heartbeat's value is also set in req. That holds for Heartbeat itself and for
                // any kind whose value contains those bits, including unnamed values produced by
                // the default cast.
                return ((req & POSInternalRequestType.Heartbeat) == POSInternalRequestType.Heartbeat);
            }
        }

        public bool IsAuthRequest {
            get {
                // Each of the following properties uses the same mask test with its own mask. They
                // are evaluated independently, and nothing here stops more than one of them from
                // being true for the same kind.
                return ((req & POSInternalRequestType.AuthRequest) == POSInternalRequestType.AuthRequest);
            }
        }

        public bool IsCaptureRequest {
            get {
                return ((req & POSInternalRequestType.CaptureRequest) == POSInternalRequestType.CaptureRequest);
            }
        }

        public bool IsRefundRequest {
            get {
                return ((req & POSInternalRequestType.RefundRequest) == POSInternalRequestType.RefundRequest);
            }
        }

        public bool IsDatabaseRequest {
            get {
                return ((req & POSInternalRequestType.DatabaseRequest) == POSInternalRequestType.DatabaseRequest);
            }
        }

        /// <summary>
        /// True when req carries all bits of RequiresRid. Which kinds set those bits is decided by
        /// the enum values, not by this class.
        /// </summary>
        public bool IsRequiresRid {
            get {
                return ((req & POSInternalRequestType.RequiresRid) == POSInternalRequestType.RequiresRid);
            }
        }

        public bool IsRequiresCardNumber {
            get {
                return ((req & POSInternalRequestType.RequiresCardNumber) == POSInternalRequestType.RequiresCardNumber);
            }
        }

        public bool IsRequiresTokenType {
            get {
                return ((req & POSInternalRequestType.RequiresTokenType) == POSInternalRequestType.RequiresTokenType);
            }
        }

        public bool IsRequiresInitialRequestFields {
            get {
                return ((req & POSInternalRequestType.RequiresInitialRequestFields) == POSInternalRequestType.RequiresInitialRequestFields);
            }
        }

        /// <summary>
        /// NotAllowedOffline and AlwaysAcceptOffline test separate masks, so this class does not
        /// enforce that at most one of them is true.
        /// </summary>
        public bool NotAllowedOffline {
            get {
                return ((req & POSInternalRequestType.NotAllowedOffline) == POSInternalRequestType.NotAllowedOffline);
            }
        }

        /// <summary>
        /// The mask member is spelled AlwayAcceptOffline, while the property is spelled
        /// AlwaysAcceptOffline; searches for one name will not find the other.
        /// </summary>
        public bool AlwaysAcceptOffline {
            get {
                return ((req & POSInternalRequestType.AlwayAcceptOffline) == POSInternalRequestType.AlwayAcceptOffline);
            }
        }

        /// <summary>
        /// This tests the FreewayFollowupRequest mask, which is separate from the FreewayFollowup
        /// kind that ToTransactionType maps to FollowUp.
        /// </summary>
        public bool IsFreewayFollowupRequest {
            get {
                return ((req & POSInternalRequestType.FreewayFollowupRequest) == POSInternalRequestType.FreewayFollowupRequest);
            }
        }
    }
}
