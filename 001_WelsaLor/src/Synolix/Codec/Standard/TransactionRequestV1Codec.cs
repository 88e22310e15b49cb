/*
 * Binds the version-one TransactionRequestV1 message to the standard format. As in the other
 * codecs, a static struct codec built once pairs each message key with a member. CreateMessage
 * returns a fresh TransactionRequestV1 for decoding, and GetStructCodec hands back the shared
 * table. Three fields go through enum tables from EnumCodecs, and several keys have names that
 * differ from their members.
 */
using WelsaLor;
using WelsaLor.Compatibility;

namespace Synolix.Codec.Standard
{
    public class TransactionRequestV1Codec : StandardMessageCodecBase
    {
        /// <summary>
        /// Shared across instances and set only in the static constructor, which runs before any
        /// instance exists.
        /// </summary>
        private static readonly StandardStructCodec<TransactionRequestV1> _codec;

        static TransactionRequestV1Codec() {
            _codec = new StandardStructCodec<TransactionRequestV1>();
            _codec.AddField("storeId", "StoreId");
            _codec.AddField("terminalId", "TerminalId"); 
            _codec.AddField("customerId", "CustomerId");
            _codec.AddField("clerkId", "ClerkId");
            _codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            _codec.AddField("invoiceNumber", "InvoiceNumber");
            // Here chargeAmount fills TransactionAmount, whereas POSRequestCodec binds the same
            // key to ChargeAmount; code reading either message must use the member its own codec
            // names.
            _codec.AddField("chargeAmount", "TransactionAmount"); 
            _codec.AddField("allowPartial", "AllowPartial");
            _codec.AddField("taxAmount", "TaxAmount");
            _codec.AddField("customerPONumber", "CustomerPONumber");
            _codec.AddField("customerPODate", "CustomerPODate");
            _codec.AddField("customerCode", "CustomerCode");

            _codec.AddField("hstAmount", "HSTAmount");
            _codec.AddField("gstAmount", "GSTAmount");
            _codec.AddField("pstAmount", "PSTAmount");
            _codec.AddField("qstAmount", "QSTAmount");
            _codec.AddField("tipAmount", "TipAmount");
            _codec.AddField("registerNumber", "RegisterNumber");

            // The three enum fields use separate tables, so one letter can mean different things.
            // With the EnumCodecs tables, "S" under transType is Purchase but under transMode is
            // SaleMode, and "C" is Cashout, Card or CaptureOnly under transType, cardSource or
            // transMode.
            _codec.AddField("transType", "TransactionType", EnumCodecs.TransactionTypeCodec );
            _codec.AddField("cardSource", "PaymentDataSource", EnumCodecs.PaymentDataSourceCodec);
            _codec.AddField("cashBackAmount", "CashBackAmount"); 
            _codec.AddField("binRate", "BinRate"); 
            _codec.AddField("dccAmount", "DCCAmount");
            _codec.AddField("partialAmount", "PartialAmount");
            _codec.AddField("cardType", "CardType");
            _codec.AddField("requestId", "RequestId"); 
            // TransactionModeCodec lists four codes: A, C, S and N.
            _codec.AddField("transMode", "TransactionMode", EnumCodecs.TransactionModeCodec ); 
            _codec.AddField("industryDataType", "IndustryDataType"); 
            // Hotel data here uses plain keys such as folioNumber and checkinDate, unlike the
            // hotel_ keys in POSRequestCodec.
            _codec.AddField("folioNumber", "FolioNumber"); 
            _codec.AddField("checkinDate", "CheckinDate"); 
            _codec.AddField("checkoutDate", "CheckoutDate"); 
            _codec.AddField("expectedDuration", "ExpectedDuration"); 
            _codec.AddField("roomRate", "RoomRate"); 
            _codec.AddField("useDcc", "UseDcc");
            _codec.AddField("dCCInquiryOnly", "DCCInquiryOnly");
            _codec.AddField("firstSixDigits", "FirstSixDigits");

            _codec.AddField("clientApplication", "ClientApplication");
            _codec.AddField("clientApplicationVersion", "ClientApplicationVersion");
            _codec.AddField("clientEnvironment", "ClientEnvironment");
            _codec.AddField("foreignAmt", "ForeignAmt");
            _codec.AddField("exchangeRate", "ExchangeRate");
            _codec.AddField("foreignCurrency", "ForeignCurrency");
            _codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            _codec.AddField("margin", "Margin");
            _codec.AddField("currencyIndicator", "CurrencyIndicator");
            _codec.AddField("binCurrencyCode", "BinCurrencyCode");
            _codec.AddField("entryMode", "EntryMode");
            _codec.AddField("maskedCardNumber", "MaskedCardNumber");
            _codec.AddField("nameOnCard", "NameOnCard");
            _codec.AddField("firstName", "FirstName");
            _codec.AddField("lastName", "LastName");
            _codec.AddField("street1", "Street1");
            _codec.AddField("street2", "Street2");
            _codec.AddField("city", "City");
            _codec.AddField("state", "State");
            _codec.AddField("postalCode", "PostalCode");
            _codec.AddField("enableAVS", "EnableAVS");
            _codec.AddField("createTokenOnly", "CreateTokenOnly");
            _codec.AddField("tokenType", "TokenType");
            // The key is spelled orginalAmount while the member is OriginalAmount; respelling the
            // key changes which message text fills this member.
            _codec.AddField("orginalAmount", "OriginalAmount");
            _codec.AddField("transactionTime", "TransactionTime");
            _codec.AddField("cardNumber", "CardNumber");
            _codec.AddField("expiryDate", "ExpiryDate");
            _codec.AddField("cvNumber", "CvNumber");
            _codec.AddField("chipData", "ChipData");
            _codec.AddField("sigData", "SigData");
            _codec.AddField("isRefund", "IsRefund");
            _codec.AddField("forceOffline", "ForceOffline");
            _codec.AddField("updateToken", "UpdateToken");
            _codec.AddField("verbalAuthCode", "VerbalAuthCode");
            _codec.AddField("floorLimit", "FloorLimit");
            _codec.AddField("offline", "Offline");
            _codec.AddField("getSignature", "GetSignature");
            _codec.AddField("forceDeviceUpdate", "ForceDeviceUpdate");
            _codec.AddField("cardRead", "CardRead");
            _codec.AddField("abort", "Abort");
            _codec.AddField("tokenDynExp", "TokenDynExp");
            _codec.AddField("quickServeFloorLimit", "QuickServeFloorLimit");
            _codec.AddField("serialItems", "SerialItems");
            _codec.AddField("isToken", "IsToken");
            _codec.AddField("roomNumber", "RoomNumber");
            // Key and member are both authAndCaptureOnly, with a lower-case first letter;
            // TransactionResponseV1Codec registers the same pair.
            _codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");

            _codec.AddField("sigCaptured", "SigCaptured");
            // laneID to LaneId is the last entry, matching every other codec in this namespace.
            _codec.AddField("laneID", "LaneId");
        }

        /// <summary>
        /// Defaults to the "TRANS_REQ" function code; the second constructor lets callers use this
        /// layout under another code.
        /// </summary>
        public TransactionRequestV1Codec() : base("TRANS_REQ") {} 

        public TransactionRequestV1Codec(string functionCode) : base(functionCode) {}

        /// <summary>
        /// Each call creates a new TransactionRequestV1, so decoded messages never share an
        /// instance.
        /// </summary>
        protected override WelsaLor.MessageBase CreateMessage() {
            return new TransactionRequestV1();
        }

        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
