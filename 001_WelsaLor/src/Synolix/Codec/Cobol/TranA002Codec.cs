/*
 * Converts a transaction response to and from the fixed-layout message whose type is TRANA002.
 * Decode reads fields from a CobolMessageReader, in a fixed order, into a new TransactionResponse.
 * Encode writes the same fields with a CobolMessageWriter after the base class has written its own
 * part. Both directions share the static CobolField definitions at the bottom, so the read order
 * in Decode and the write order in Encode must stay in step. Adding, removing or resizing a field
 * changes the layout on both sides.
 */
using System;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Summary description for TranA002Codec.
	/// </summary>
	public class TranA002Codec : CobolResponseEncoderBase
	{
        /// <summary>
        /// Registers this codec under the message type text TRANA002, which is passed to the base
        /// class.
        /// </summary>
        public TranA002Codec()
            : base("TRANA002")
        {
        }

        /// <summary>
        /// Lets a derived codec reuse this layout and Encode under a different message type string.
        /// </summary>
        protected TranA002Codec(string messageType)
            : base(messageType)
        {
        }

        /// <summary>
        /// Hides the base class's static Decode through new. Each read takes only a field
        /// definition and no offset, so every read moves past one field. The sequence therefore has
        /// to match the order Encode writes in. The first three reads use the shared CobolFields
        /// definitions, which Encode leaves to base.Encode.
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
            response.CardTypeCode           = r.ReadInteger(CardType3);
            // Only the character Y gives true; N, a space or any other character gives false.
            response.SigCaptured            = r.ReadChar(SigCaptured) == 'Y';
            // The reserved slot is read and discarded only to move the reader past it, so that
            // Token and the fields after it line up.
            r.ReadString(Reserved1);
            response.Token                  = r.ReadString(Token);
            response.ExpiryDate             = r.ReadString(ExpiryDate);
            response.CardIssuerName         = r.ReadString(CardIssuerName);

            return response;
        }

        protected override void Encode(CobolMessageWriter w, ResponseBase response)
        {
            // Runs first, so the base-class fields come before RequestId in the output, in the
            // same order Decode reads them.
            base.Encode(w, response);
            
            TransactionResponse trans       = (TransactionResponse)response;

            w.WriteString(RequestId, trans.RequestId);
            w.WriteDecimal(AccountBalance, trans.AccountBalance);
            w.WriteDecimal(ApprovedAmount, trans.ApprovedAmount);
            w.WriteString(MaskedCardNumber19, trans.MaskedCardNumber);
            w.WriteStringTrunc(ApprovalCode, trans.ApprovalCode);
            // The three-character card type slot is filled with the fixed text 000 here.
            w.WriteString(CardType3, "000");
            w.WriteChar(SigCaptured, trans.SigCaptured ? 'Y' : 'N');
            // Reserved1 is still written, with an empty string, so that Token follows it in the
            // place where Decode reads it.
            w.WriteString(Reserved1, "");
            w.WriteString(Token, trans.Token);
            w.WriteString(ExpiryDate, trans.ExpiryDate);
            w.WriteString(CardIssuerName, trans.CardIssuerName);
        }

        /// <summary>
        /// Fields owned by this layout. Their numeric arguments add up to 151
        /// (32+9+9+19+6+3+1+19+19+4+30), in addition to the three shared CobolFields read first.
        /// </summary>
        static readonly CobolField			RequestId					    = new CobolField("RequestId", 32);
        static readonly CobolField			AccountBalance					= new CobolField("AccountBalance", 9);
        static readonly CobolField			ApprovedAmount					= new CobolField("ApprovedAmount", 9);
        static readonly CobolField			MaskedCardNumber19				= new CobolField("MaskedCardNumber19", 19);
        static readonly CobolField			ApprovalCode					= new CobolField("ApprovalCode", 6);
        static readonly CobolField			CardType3						= new CobolField("CardType3", 3);
        static readonly CobolField			SigCaptured						= new CobolField("SigCaptured", 1);
        static readonly CobolField			Reserved1				        = new CobolField("Reserved1", 19);
        static readonly CobolField			Token					        = new CobolField("Token", 19);
        static readonly CobolField			ExpiryDate					    = new CobolField("ExpiryDate", 4);
        static readonly CobolField			CardIssuerName					= new CobolField("cardIssuerName", 30);
    }
}
