/*
 * Defines the field layouts for the transaction request and response messages. Each codec class
 * builds one static StandardStructCodec in its static constructor. AddField pairs a key as it
 * appears in the message with a member of the message type. Enum and nested fields also get a
 * converter. The inherited Decode and Encode methods use that layout to fill a new message from
 * the argument pairs, or to produce pairs from a message. The function code is fixed per instance,
 * so one layout can be sent under different codes.
 */
using Freeway.Clients.SoapWebReference;
using WelsaLor;

namespace Synolix.Codec.Standard
{
	public class TransactionRequestCodec
		: StandardMessageCodecBase
	{
		/// <summary>
		/// Shared by every instance whatever its function code, so adding or removing a field
		/// changes every message that uses this class.
		/// </summary>
		private static readonly StandardStructCodec<TransactionRequest> _codec;


		static TransactionRequestCodec()
		{
			// The local variable shadows the static field but refers to the same object, so the
			// AddField calls below fill the static codec.
			var _codec = TransactionRequestCodec._codec = new StandardStructCodec<TransactionRequest>();

			_codec.AddField("storeId",  "StoreId");
			_codec.AddField("terminalId", "TerminalId");
			_codec.AddField("customerId", "CustomerId");
			_codec.AddField("clerkId", "ClerkId");
			_codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
			_codec.AddField("invoiceNumber", "InvoiceNumber");
			_codec.AddField("posSequenceNumber", "PosSequenceNumber");
			// Keys and member names do not always match. Here invoiceDateTime fills InvoiceDate,
			// and below chargeAmount fills TransactionAmount.
			_codec.AddField("invoiceDateTime", "InvoiceDate");
			_codec.AddField("chargeAmount", "TransactionAmount");
			_codec.AddField("currency", "Currency");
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
			// Enum members take a converter codec, which handles the mapping between their text
			// form in the message and the enum value.
			_codec.AddField<TransactionType>("transType", "TransactionType", EnumCodecs.TransactionTypeCodec);
			_codec.AddField<PaymentDataSource>("cardSource", "PaymentDataSource", EnumCodecs.PaymentDataSourceCodec);
			_codec.AddField("cashBackAmount", "CashBackAmount");
			_codec.AddField("binRate", "BinRate");
			_codec.AddField("dccAmount", "DCCAmount");
			_codec.AddField("partialAmount", "PartialAmount");
			_codec.AddField("cardType", "CardType");
			_codec.AddField("requestId", "RequestId");
			_codec.AddField<TransactionMode>("transMode", "TransactionMode", EnumCodecs.TransactionModeCodec);
			_codec.AddField("industryDataType", "IndustryDataType");
			_codec.AddField("folioNumber", "FolioNumber");
			_codec.AddField("checkinDate", "CheckinDate");
			_codec.AddField("checkoutDate", "CheckoutDate");
			_codec.AddField("expectedDuration", "ExpectedDuration");
			_codec.AddField("roomRate", "RoomRate");
			_codec.AddField("useDcc", "UseDcc");
			_codec.AddField("disableSAF", "DisableSAF");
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
			// The key string is what appears in the message, so changing its spelling changes the
			// format as well as the mapping.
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
			_codec.AddField<SignatureFormatType>("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
			// The template field carries a whole RequestMessage, handled by
			// RequestMessageCodec.Instance instead of a plain text conversion.
			_codec.AddField<RequestMessage>("template", "FreewayRequestTemplate", RequestMessageCodec.Instance);
			// Decode has already set LaneId from the parsed data, so this pair, when present,
			// takes over.
			_codec.AddField("laneID", "LaneId");
		}

		/// <summary>
		/// The default function code matches the POITRANS_REQ entry in StandardMessageCodex, which
		/// also decodes with this constructor.
		/// </summary>
		public TransactionRequestCodec()
			: base("POITRANS_REQ")
		{ }

		/// <summary>
		/// Lets the same field layout be used under another function code.
		/// </summary>
		public TransactionRequestCodec(string functionCode)
			: base(functionCode)
		{ }

		protected override MessageBase CreateMessage()
		{
			return new TransactionRequest();
		}

		protected override StandardStructCodecBase GetStructCodec()
		{
			return _codec;
		}
	}

	public class TransactionResponseCodec
		: StandardMessageCodecBase
	{
		/// <summary>
		/// Like the request layout, this static codec is shared by every TransactionResponseCodec
		/// instance, whether it was built for POITRANS_RSP or another code.
		/// </summary>
		private static readonly StandardStructCodec<TransactionResponse> _codec;

		static TransactionResponseCodec()
		{
			var _codec = TransactionResponseCodec._codec = new StandardStructCodec<TransactionResponse>();

			_codec.AddField("requestId", "RequestId");
			_codec.AddField("prevRequestId", "PrevRequestId");
			_codec.AddField("accountBalance", "AccountBalance");
			_codec.AddField("partialApproval", "PartialApproval");
			_codec.AddField("partialAmount", "PartialAmount");
			// Several response keys differ from their members: amount fills ApprovedAmount,
			// authCode fills ApprovalCode, and cardType fills CardTypeCode.
			_codec.AddField("amount", "ApprovedAmount");
            _codec.AddField("maskedCard", "MaskedCardNumber");
            _codec.AddField("authCode", "ApprovalCode");
			_codec.AddField("cardType", "CardTypeCode");
			_codec.AddField("token", "Token");
			_codec.AddField("cardExp", "ExpiryDate");
			// The same useDcc key the request maps to UseDcc fills DccElected on the response.
			_codec.AddField("useDcc", "DccElected");
			_codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
			_codec.AddField("exchangeRate", "ExchangeRate");
			_codec.AddField("foreignCurrency", "ForeignCurrency");
			_codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
			_codec.AddField("foreignAmount", "ForeignAmount");
			_codec.AddField("margin", "Margin");
			_codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
			// invoiceNumber fills CheckNumber on the response, while the request maps it to
			// InvoiceNumber.
			_codec.AddField("invoiceNumber", "CheckNumber");
			_codec.AddField("sigCaptured", "SigCaptured");
			_codec.AddField("entryMode", "EntryMode");
			_codec.AddField("originalchipData", "OriginalChipData");
			_codec.AddField("chipData", "ChipData");
			_codec.AddField("signature", "Signature");
			_codec.AddField("network", "Network");
			_codec.AddField("requestType", "RequestType");
			_codec.AddField("batchNumOrBusinessDate", "BatchNumOrBusinessDate");
			_codec.AddField("printFlag", "PrintFlag");
			_codec.AddField("promptMessage", "PromptMessage");
			// Receipt chip data is a nested object. TransactionResponse supplies both directions
			// of the conversion: DeserializeReceiptChipData for reading and
			// SerializeReceiptChipData for writing.
			_codec.AddField<OperaServiceLibrary.SyroLix.ChipData>("receiptChipData", "ReceiptChipData", 
                TransactionResponse.DeserializeReceiptChipData, TransactionResponse.SerializeReceiptChipData);
			_codec.AddField("nameOnCard", "NameOnCard");
			_codec.AddField("cardData", "CardData");
			_codec.AddField("tokenExpiration", "TokenExpiration");
			_codec.AddField("avsCode", "AvsCode");
			_codec.AddField("avsCodeRaw", "AvsCodeRaw"); 
			_codec.AddField("cvCode", "CvCode");
			_codec.AddField("cvCodeRaw", "CvCodeRaw");
			_codec.AddField("dCCDisclaimer", "DCCDisclaimer");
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
			_codec.AddField("receiptMessage", "ReceiptMessage");
			// The short tag keys chipaac, tacdn, taco and tacdf map to ChipDecline, TACDenial,
			// TACOnline and TACDefault.
			_codec.AddField("chipaac", "ChipDecline");
			_codec.AddField("tacdn", "TACDenial");
			_codec.AddField("taco", "TACOnline");
			_codec.AddField("tacdf", "TACDefault");
			_codec.AddField("pinVerified", "PinVerified");
			_codec.AddField("sigRequired", "SignatureRequired");
			_codec.AddField("tipAmount", "TipAmount");
			_codec.AddField("cashBackAmount", "CashBackAmount");
			_codec.AddField<SignatureFormatType>("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
			// decision, errorCode and message carry the outcome fields.
			_codec.AddField("decision", "Decision");
			_codec.AddField("errorCode", "ErrorCode");
			_codec.AddField("message", "Message");
			_codec.AddField("laneID", "LaneId");
		}

		/// <summary>
		/// StandardMessageCodex calls the other constructor with POITRANS_RSP explicitly, which
		/// gives the same code as this default.
		/// </summary>
		public TransactionResponseCodec()
			: base("POITRANS_RSP")
		{ }

		public TransactionResponseCodec(string functionCode)
			: base(functionCode)
		{ }

		protected override MessageBase CreateMessage()
		{
			return new TransactionResponse();
		}

		protected override StandardStructCodecBase GetStructCodec()
		{
			return _codec;
		}
	}
}
