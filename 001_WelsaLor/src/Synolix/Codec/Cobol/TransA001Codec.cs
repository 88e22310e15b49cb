/*
 * Converts a transaction response to and from the fixed-layout message type TRANA001, which
 * TransQ001Codec picks for its replies. Decode reads the three shared CobolFields and then six
 * fields of its own into a new TransactionResponse. Encode writes those six fields after
 * base.Encode. The layout matches TRANA002 up to CardType3 and stops there, with no signature,
 * token, expiry or issuer fields.
 */
using System;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Summary description for TransA001Codec.
	/// </summary>
	public class TransA001Codec : CobolResponseEncoderBase
	{
        public TransA001Codec()
            : base("TRANA001")
        {
        }

        /// <summary>
        /// Reads fields in a fixed sequence with no offsets, so the order must match Encode, with
        /// the shared fields that base.Encode writes coming first.
        /// </summary>
        public static new TransactionResponse Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, String type)
        {
            TransactionResponse response    = new TransactionResponse();
            response.Decision               = r.ReadString(CobolFields.DecisionCode);
            response.Message                = r.ReadString(CobolFields.MessageText50);
            response.ErrorCode              = r.ReadString(CobolFields.ResponseCode10);
            response.RequestId              = r.ReadString(RequestId);
            response.AccountBalance         = r.ReadOptDecimal(AccountBalance);
            response.ApprovedAmount         = r.ReadDecimal(ApprovedAmount);
            response.MaskedCardNumber       = r.ReadString(MaskedCardNumber19);
            response.ApprovalCode           = r.ReadString(ApprovalCode);
            // CardType3 is the last field read, so the message body ends after it.
            response.CardTypeCode           = r.ReadInteger(CardType3);

            return response;
        }

        protected override void Encode(CobolMessageWriter w, ResponseBase response)
        {
            // Writes the base-class fields before RequestId, in the order Decode reads them.
            base.Encode(w, response);
            
            TransactionResponse trans       = (TransactionResponse)response;

            w.WriteString(RequestId, trans.RequestId);
            w.WriteDecimal(AccountBalance, trans.AccountBalance);
            w.WriteDecimal(ApprovedAmount, trans.ApprovedAmount);
            w.WriteString(MaskedCardNumber19, trans.MaskedCardNumber);
            w.WriteStringTrunc(ApprovalCode, trans.ApprovalCode);
            // The card type slot is filled with the fixed text 000.
            w.WriteString(CardType3, "000");
        }

        /// <summary>
        /// The numeric arguments of this layout's own fields sum to 78 (32+9+9+19+6+3).
        /// </summary>
        static readonly CobolField			RequestId					    = new CobolField("RequestId", 32);
        static readonly CobolField			AccountBalance					= new CobolField("AccountBalance", 9);
        static readonly CobolField			ApprovedAmount					= new CobolField("ApprovedAmount", 9);
        static readonly CobolField			MaskedCardNumber19				= new CobolField("MaskedCardNumber19", 19);
        static readonly CobolField			ApprovalCode					= new CobolField("ApprovalCode", 6);
        static readonly CobolField			CardType3						= new CobolField("CardType3", 3);
    }
}
