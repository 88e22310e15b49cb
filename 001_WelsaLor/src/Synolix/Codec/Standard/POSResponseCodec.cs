/*
 * Binds POSResponse to the standard message format in the same way as the request codec. A static
 * struct codec lists each message key and the POSResponse member it fills, CreateMessage yields an
 * empty POSResponse, and GetStructCodec returns the shared table. Besides approval, card,
 * currency-conversion, EMV, track and receipt fields, it registers the four fields
 * ErrorResponseCodec uses, so a response of this type can carry an error result.
 */
using WelsaLor;

namespace Synolix.Codec.Standard
{
    public class POSResponseCodec : StandardMessageCodecBase
    {
        private static readonly StandardStructCodec<POSResponse> _codec;

        static POSResponseCodec() {
            _codec = new StandardStructCodec<POSResponse>();
            _codec.AddField("requestGuid", "RequestGuid");
            _codec.AddField("transactionId", "TransactionId");
            _codec.AddField("requestId", "RequestId");
            _codec.AddField("prevRequestId", "PrevRequestId");
            _codec.AddField("accountBalance", "AccountBalance");
            _codec.AddField("approvedAmount", "ApprovedAmount");
            _codec.AddField("approvalCode", "ApprovalCode");
            _codec.AddField("token", "Token");
            _codec.AddField("maskedCardNumber", "MaskedCardNumber");
            _codec.AddField("cardType", "CardType");
            _codec.AddField("nameOnCard", "NameOnCard");
            // IssuerName here, like EncMode, MsrType and the Track keys further down, begins with
            // a capital letter and equals its member name.
            _codec.AddField("IssuerName", "IssuerName");
            _codec.AddField("expiryDate", "ExpiryDate");
            _codec.AddField("merchantReferenceCode", "MerchantReferenceCode");

            // emvTagData maps to EmvTagData here, while TransactionResponseV1Codec maps the same
            // key to EMVTagData; each key is bound only to the member named in its own codec.
            _codec.AddField("emvTagData", "EmvTagData");

            _codec.AddField("exchangeRate", "ExchangeRate");
            _codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            _codec.AddField("foreignCurrency", "ForeignCurrency");
            _codec.AddField("foreignAmount", "ForeignAmount");
            _codec.AddField("margin", "Margin");
            _codec.AddField("rateSource", "RateSource");
            _codec.AddField("rateLifetime", "RateLifetime");
            // Shares SignatureFormatTypeCodec with POSRequestCodec, so the format field uses one
            // set of codes in both request and response.
            _codec.AddField("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
            _codec.AddField("signature", "Signature");
            _codec.AddField("tokenExpiration", "TokenExpiration");
            _codec.AddField("userData", "UserData");
            _codec.AddField("avsCode", "AvsCode");
            _codec.AddField("cvCode", "CvCode");
            _codec.AddField("avsCodeRaw", "AvsCodeRaw");
            _codec.AddField("cvCodeRaw", "CvCodeRaw");
            // Key and member differ in case: dccAccepted fills DCCAccepted.
            _codec.AddField("dccAccepted", "DCCAccepted");
            _codec.AddField("entryMode", "EntryMode");
            _codec.AddField("allowPartial", "AllowPartial");
            _codec.AddField("network", "Network");

            // The emv keys use the same lower-case spelling for key and member.
            _codec.AddField("emvAID", "emvAID");
            _codec.AddField("emvTVR", "emvTVR");
            _codec.AddField("emvIAD", "emvIAD");
            _codec.AddField("emvTSI", "emvTSI");
            _codec.AddField("emvARC", "emvARC");
            _codec.AddField("chipData", "ChipData");
            _codec.AddField("sigData", "SigData");

            // Each tag key pairs with a member of the same suffix and a capital T, for example
            // tag9F02 with Tag9F02.
            _codec.AddField("tag50", "Tag50");
            _codec.AddField("tag5F2A", "Tag5F2A");
            _codec.AddField("tag5F34", "Tag5F34");
            _codec.AddField("tag82", "Tag82");
            _codec.AddField("tag95", "Tag95");
            _codec.AddField("tag9A", "Tag9A");
            _codec.AddField("tag9C", "Tag9C");
            _codec.AddField("tag9F02", "Tag9F02");
            _codec.AddField("tag9F03", "Tag9F03");
            _codec.AddField("tag9F07", "Tag9F07");
            _codec.AddField("tag9F0D", "Tag9F0D");
            _codec.AddField("tag9F0E", "Tag9F0E");
            _codec.AddField("tag9F0F", "Tag9F0F");
            _codec.AddField("tag9F10", "Tag9F10");
            _codec.AddField("tag9F12", "Tag9F12");
            _codec.AddField("tag9F1A", "Tag9F1A");
            _codec.AddField("tag9F26", "Tag9F26");
            _codec.AddField("tag9F27", "Tag9F27");
            _codec.AddField("tag9F34", "Tag9F34");
            _codec.AddField("tag9F36", "Tag9F36");
            _codec.AddField("tag9F37", "Tag9F37");
            _codec.AddField("tagDF03", "TagDF03");
            _codec.AddField("tagDF04", "TagDF04");
            _codec.AddField("tagDF05", "TagDF05");
            // dCCDisclaimer and cVMMethod keep their unusual capitals in the key, while their
            // members begin with an upper-case letter.
            _codec.AddField("dCCDisclaimer", "DCCDisclaimer");
            _codec.AddField("cVMMethod", "CVMMethod");
            _codec.AddField("EncMode", "EncMode");
            _codec.AddField("MsrType", "MsrType");
            _codec.AddField("Track1", "Track1");
            _codec.AddField("Track1e", "Track1e");
            _codec.AddField("Track1m", "Track1m");
            _codec.AddField("Track1len", "Track1len");
            _codec.AddField("Track2", "Track2");
            _codec.AddField("Track2e", "Track2e");
            _codec.AddField("Track2m", "Track2m");
            _codec.AddField("Track2len", "Track2len");
            _codec.AddField("Tracke", "Tracke");
            _codec.AddField("TrackKsn", "TrackKsn");

            _codec.AddField("receiptText", "ReceiptText");
            _codec.AddField("pinVerified", "PinVerified");
            // The key sigRequired fills SignatureRequired, one of the few entries here where the
            // key is not simply the member name with a lower-case first letter.
            _codec.AddField("sigRequired", "SignatureRequired");
            _codec.AddField("tipAmount", "TipAmount");
            _codec.AddField("cashBackAmount", "CashBackAmount");

            //errors
            _codec.AddField("decision", "Decision"); 
            // These four keys and members match ErrorResponseCodec exactly, so error data has the
            // same layout whichever of the two codecs handles it.
            _codec.AddField("errorCode", "ErrorCode"); 
            _codec.AddField("message", "Message"); 
            _codec.AddField("laneID", "LaneId");
        }

        /// <summary>
        /// Defaults to the "POS_RSP" function code; the other constructor accepts any code for this
        /// layout.
        /// </summary>
        public POSResponseCodec() : base("POS_RSP") {} 

        public POSResponseCodec(string functionCode) : base(functionCode) {}

        protected override WelsaLor.MessageBase CreateMessage() {
            return new POSResponse();
        }

        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
