using System;
using Freeway.Clients.SoapWebReference;
using WelsaLor.Meta;

namespace WelsaLor
{
    /// <summary>
    /// Request message mapped to "POITRANS_REQ": one payment transaction for a lane. Each
    /// FieldName attribute names the wire field of its property.
    /// </summary>
    [MessageStructure("POITRANS_REQ")]
    [Serializable]
    public class TransactionRequest : RequestBase
    {
        public override RequestType RequestType
        {
            get { return RequestType.Transaction; }
        }

        [FieldName("storeId")]
        public string StoreId { get; set; }

        [FieldName("terminalId")]
        public string TerminalId { get; set; }

        [FieldName("customerId")]
        public string CustomerId { get; set; }

        [FieldName("clerkId")]
        public string ClerkId { get; set; }

        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode { get; set; }

        [FieldName("invoiceNumber")]
        public string InvoiceNumber { get; set; }

        [FieldName("posSequenceNumber")]
        public string PosSequenceNumber { get; set; }

        [FieldName("invoiceDateTime")]
        public string InvoiceDate { get; set; }

        [FieldName("chargeAmount")]
        public decimal TransactionAmount { get; set; }

        [FieldName("currency")]
        public string Currency { get; set; }

        [FieldName("allowPartial")]
        public string AllowPartial { get; set; }

        [FieldName("taxAmount")]
        public decimal? TaxAmount { get; set; }

        [FieldName("customerPONumber")]
        public string CustomerPONumber { get; set; }

        [FieldName("customerPODate")]
        public string CustomerPODate { get; set; }

        [FieldName("customerCode")]
        public string CustomerCode { get; set; }

        [FieldName("hstAmount")]
        public decimal? HSTAmount { get; set; }

        [FieldName("gstAmount")]
        public decimal? GSTAmount { get; set; }

        [FieldName("pstAmount")]
        public decimal? PSTAmount { get; set; }

        [FieldName("qstAmount")]
        public decimal? QSTAmount { get; set; }

        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }

        [FieldName("registerNumber")]
        public string RegisterNumber { get; set; }

        [FieldName("transType")]
        public TransactionType TransactionType { get; set; }

        public TransactionOptions Options { get; set; }

        [FieldName("cardSource")]
        public PaymentDataSource PaymentDataSource { get; set; }

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get; set; }

        [FieldName("binRate")]
        public string BinRate { get; set; }

        [FieldName("dccAmount")]
        public string DCCAmount { get; set; }

        [FieldName("partialAmount")]
        public string PartialAmount { get; set; }

        [FieldName("cardType")]
        public string CardType { get; set; }

        [FieldName("requestId")]
        public string RequestId { get; set; }

        /// <summary>None until the request is made: TransactionMode has no 0, which the serializers refuse.</summary>
        [FieldName("transMode")]
        public TransactionMode TransactionMode { get; set; } = TransactionMode.None;

        [FieldName("industryDataType")]
        public string IndustryDataType { get; set; }

        [FieldName("folioNumber")]
        public string FolioNumber { get; set; }

        [FieldName("checkinDate")]
        public string CheckinDate { get; set; }

        [FieldName("checkoutDate")]
        public string CheckoutDate { get; set; }

        [FieldName("expectedDuration")]
        public string ExpectedDuration { get; set; }

        [FieldName("roomRate")]
        public string RoomRate { get; set; }

        [FieldName("useDcc")]
        public bool UseDcc { get; set; }

        [FieldName("disableSAF")]
        public bool DisableSAF { get; set; }

        [FieldName("dCCInquiryOnly")]
        public bool DCCInquiryOnly { get; set; }

        [FieldName("firstSixDigits")]
        public string FirstSixDigits { get; set; }

        [FieldName("clientApplication")]
        public string ClientApplication { get; set; }

        [FieldName("clientApplicationVersion")]
        public string ClientApplicationVersion { get; set; }

        [FieldName("clientEnvironment")]
        public string ClientEnvironment { get; set; }

        [FieldName("foreignAmt")]
        public string ForeignAmt { get; set; }

        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        [FieldName("margin")]
        public string Margin { get; set; }

        [FieldName("currencyIndicator")]
        public string CurrencyIndicator { get; set; }

        [FieldName("binCurrencyCode")]
        public string BinCurrencyCode { get; set; }

        [FieldName("entryMode")]
        public string EntryMode { get; set; }

        [FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        [FieldName("firstName")]
        public string FirstName { get; set; }

        [FieldName("lastName")]
        public string LastName { get; set; }

        [FieldName("street1")]
        public string Street1 { get; set; }

        [FieldName("street2")]
        public string Street2 { get; set; }

        [FieldName("city")]
        public string City { get; set; }

        [FieldName("state")]
        public string State { get; set; }

        [FieldName("postalCode")]
        public string PostalCode { get; set; }

        [FieldName("enableAVS")]
        public string EnableAVS { get; set; }

        [FieldName("createTokenOnly")]
        public bool CreateTokenOnly { get; set; }

        [FieldName("keepOriginalAuth")]
        public bool KeepOriginalAuth { get; set; }

        [FieldName("tokenType")]
        public string TokenType { get; set; }

        [FieldName("orginalAmount")]
        public string OriginalAmount { get; set; }

        [FieldName("transactionTime")]
        public string TransactionTime { get; set; }

        [FieldName("cardNumber")]
        public string CardNumber { get; set; }

        [FieldName("expiryDate")]
        public string ExpiryDate { get; set; }

        [FieldName("cvNumber")]
        public string CvNumber { get; set; }

        [FieldName("chipData")]
        public string ChipData { get; set; }

        [FieldName("sigData")]
        public string SigData { get; set; }

        [FieldName("isRefund")]
        public bool IsRefund { get; set; }

        [FieldName("forceOffline")]
        public bool ForceOffline { get; set; }

        [FieldName("updateToken")]
        public bool UpdateToken { get; set; }

        [FieldName("verbalAuthCode")]
        public string VerbalAuthCode { get; set; }

        [FieldName("floorLimit")]
        public decimal? FloorLimit { get; set; }

        [FieldName("offline")]
        public bool Offline { get; set; }

        [FieldName("getSignature")]
        public bool GetSignature { get; set; }

        [FieldName("forceDeviceUpdate")]
        public bool ForceDeviceUpdate { get; set; }

        [FieldName("cardRead")]
        public bool CardRead { get; set; }

        [FieldName("abort")]
        public bool Abort { get; set; }

        [FieldName("tokenDynExp")]
        public bool? TokenDynExp { get; set; }

        [FieldName("quickServeFloorLimit")]
        public decimal? QuickServeFloorLimit { get; set; }

        [FieldName("serialItems")]
        public string SerialItems { get; set; }

        /// <summary>The line items, carried on the wire as the SerialItems XML string.</summary>
        public Item[] Items
        {
            get { return Utilities.Serialize.Deserialize<Item[]>(SerialItems, false); }
            set { SerialItems = Utilities.Serialize.SerializeToXml(value, false); }
        }

        [FieldName("isToken")]
        public bool IsToken { get; set; }

        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }

        /// <summary>Unknown counts as not set, so it is never written (as in POSRequest).</summary>
        public bool ShouldSerializeSignatureFormat() { return SignatureFormat != SignatureFormatType.Unknown; }

        [FieldName("template")]
        public RequestMessage FreewayRequestTemplate { get; set; }
    }
}
