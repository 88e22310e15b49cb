/*
 * Binds TransactionResponseV1 to the standard format with a static, shared struct codec.
 * CreateMessage supplies a new TransactionResponseV1 and GetStructCodec returns the table. Many
 * keys are short forms that fill differently named members. The list ends with the same decision,
 * error code, message and lane id fields as ErrorResponseCodec, so one response type carries
 * either a result or an error.
 */
using WelsaLor;
using WelsaLor.Compatibility;

namespace Synolix.Codec.Standard
{
    public class TransactionResponseV1Codec : StandardMessageCodecBase
    {
        private static readonly StandardStructCodec<TransactionResponseV1> _codec;

        static TransactionResponseV1Codec() {
            _codec = new StandardStructCodec<TransactionResponseV1>();
            _codec.AddField("requestId", "RequestId"); 
            _codec.AddField("accountBalance", "AccountBalance");
            _codec.AddField("partialApproval", "PartialApproval");
            _codec.AddField("partialAmount", "PartialAmount");
            // From here several keys differ from their members: amount fills ApprovedAmount,
            // maskedCard fills MaskedCardNumber, authCode fills ApprovalCode, cardType fills
            // CardTypeCode and cardExp fills ExpiryDate.
            _codec.AddField("amount", "ApprovedAmount");
            _codec.AddField("maskedCard", "MaskedCardNumber");
            _codec.AddField("authCode", "ApprovalCode");
            _codec.AddField("cardType", "CardTypeCode");
            _codec.AddField("token", "Token");
            _codec.AddField("cardExp", "ExpiryDate");
            // useDcc fills DccElected here, while TransactionRequestV1Codec binds useDcc to
            // UseDcc.
            _codec.AddField("useDcc", "DccElected");
            _codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            _codec.AddField("exchangeRate", "ExchangeRate");
            _codec.AddField("foreignCurrency", "ForeignCurrency");
            _codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            _codec.AddField("foreignAmount", "ForeignAmount");
            _codec.AddField("margin", "Margin");
            _codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            // invoiceNumber fills CheckNumber, unlike TransactionRequestV1Codec, where it fills
            // InvoiceNumber.
            _codec.AddField("invoiceNumber", "CheckNumber");
            _codec.AddField("sigCaptured", "SigCaptured");
            _codec.AddField("entryMode", "EntryMode");
            // originalchipData, with a lower-case c, fills OriginalChipData; the next key,
            // chipData, fills ChipData.
            _codec.AddField("originalchipData", "OriginalChipData");
            _codec.AddField("chipData", "ChipData");
            _codec.AddField("signature", "Signature");
            _codec.AddField("network", "Network");
            // requestType is bound as plain text here with no enum table, unlike the requestType
            // field of POSRequestCodec.
            _codec.AddField("requestType", "RequestType");
            _codec.AddField("batchNumOrBusinessDate", "BatchNumOrBusinessDate");
            _codec.AddField("formattedReceiptData", "FormattedReceiptData");
            _codec.AddField("printFlag", "PrintFlag");
            _codec.AddField("promptMessage", "PromptMessage");

            _codec.AddField("emvAID", "emvAID");
            _codec.AddField("emvTVR", "emvTVR");
            _codec.AddField("emvIAD", "emvIAD");
            _codec.AddField("emvTSI", "emvTSI");
            _codec.AddField("emvARC", "emvARC");
            // Each tag key maps to the member with the same suffix and a capital T, as in
            // POSResponseCodec.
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
            // emvTagData fills EMVTagData here, a different member spelling from EmvTagData in
            // POSResponseCodec.
            _codec.AddField("emvTagData", "EMVTagData");

            _codec.AddField("nameOnCard", "NameOnCard");
            _codec.AddField("cardData", "CardData");
            _codec.AddField("tokenExpiration", "TokenExpiration");
            _codec.AddField("avsCode", "AvsCode");
            _codec.AddField("avsCodeRaw", "AvsCodeRaw");
            _codec.AddField("cvCode", "CvCode");
            _codec.AddField("cvCodeRaw", "CvCodeRaw");
            _codec.AddField("dCCDisclaimer", "DCCDisclaimer");
            _codec.AddField("cVMMethod", "CVMMethod");
            // These track and encryption keys start with a capital letter and equal their member
            // names.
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

            // Error fields with the same keys and members as ErrorResponseCodec.
            _codec.AddField("decision", "Decision"); 
            _codec.AddField("errorCode", "ErrorCode"); 
            _codec.AddField("message", "Message"); 
            _codec.AddField("laneID", "LaneId");

        }

        /// <summary>
        /// Defaults to the "TRANS_RSP" function code; the other constructor takes any code for this
        /// layout.
        /// </summary>
        public TransactionResponseV1Codec() : base("TRANS_RSP") {} 

        public TransactionResponseV1Codec(string functionCode) : base(functionCode) {}

        protected override WelsaLor.MessageBase CreateMessage() {
            return new TransactionResponseV1();
        }

        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
