using Freeway.Clients.SoapWebReference;
using System;
using WelsaLor.Meta;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using WelsaLor.Utilities;

namespace WelsaLor
{
	/// <summary>
	/// Message "POS_REQ". FieldName gives the wire name of each member. ShouldSerializeX methods
	/// leave out a nullable value when it has none.
	/// </summary>
	[Serializable]
	[MessageStructure("POS_REQ")]
	[System.Runtime.Serialization.KnownType(typeof(OperaServiceLibrary.NordaRex.PosiTouchPOSRequest))]
	public class POSRequest : MessageBase
	{
		[FieldName("requestGuid")]
		public Guid? RequestGuid { get; set; }

		/// <summary>
		/// Hidden from editors because the serializer finds it by naming convention; it is not
		/// meant to be called directly.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeRequestGuid() { return RequestGuid.HasValue; }

		/// <summary>
		/// The tab at the start of each category name makes it sort ahead of the others in a
		/// property grid, so "1-Required" comes before "2-Common".
		/// </summary>
		[FieldName("requestType")]
		[Category("\t1-Required")]
		public POSRequestType RequestType { get; set; }

		[FieldName("cardNumber")]
		[Category("\t2-Common")]
		public string CardNumber { get; set; }

		[FieldName("expiryDate")]
		[Category("\t2-Common")]
		public string ExpiryDate { get; set; }

		[FieldName("cvNumber")]
		public string CvNumber { get; set; }

		[FieldName("cardType")]
		[Category("\t2-Common")]
		public string CardType { get; set; }

		[FieldName("tokenType")]
		[Category("\t2-Common")]
		public string TokenType { get; set; }

		[FieldName("chargeAmount")]
		[Category("\t1-Required")]
		public decimal? ChargeAmount { get; set; }

		[FieldName("currency")]
		public string Currency { get; set; }

		[FieldName("VerbalAuthCode")]
		public string VerbalAuthCode { get; set; }

		[FieldName("taxAmount")]
		[Category("\t2-Common")]
		public decimal? TaxAmount { get; set; }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeTaxAmount() { return TaxAmount.HasValue; }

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
		[Category("\t2-Common")]
		public decimal? TipAmount { get; set; }

		[FieldName("allowPartial")]
		[Category("\t2-Common")]
		public string AllowPartial { get; set; }

		[FieldName("clientEnvironment")]
		public string ClientEnvironment { get; set; }

		[FieldName("storeId")]
		[Category("\t1-Required")]
		public string StoreId { get; set; }

		[FieldName("terminalId")]
		[Category("\t1-Required")]
		public string TerminalId { get; set; }

		[FieldName("workstationId")]
		[Category("\t2-Common")]
		public string WorkstationId { get; set; }

		[FieldName("transactionId")]
		[Browsable(false)]
		public string TransactionId { get; set; }

		[FieldName("floorLimit")]
		[Category("\t2-Common")]
		public decimal? FloorLimit { get; set; }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeFloorLimit() { return FloorLimit.HasValue; }

		[FieldName("pos_originalChipData")]
		public string Pos_originalChipData { get; set; }

		[FieldName("pos_chipData")]
		public string Pos_chipData { get; set; }

		/// <summary>
		/// Fields marked XmlIgnore are left out of XML serialization and exist only in memory.
		/// </summary>
		[XmlIgnore]
		public bool KeepOriginalAuth;

		[FieldName("pos_trackKsn")]
		public string Pos_trackKsn { get; set; }

		[FieldName("pos_track2e")]
		public string Pos_track2e { get; set; }

		[Browsable(false)]
		public string Pos_track2;

		[FieldName("pos_track2len")]
		public string Pos_track2len { get; set; }

		[FieldName("pos_msrType")]
		public string Pos_msrType { get; set; }

		[FieldName("pos_encMode")]
		public string Pos_encMode { get; set; }

		[FieldName("pos_entryMode")]
		public string Pos_entryMode { get; set; }

		[FieldName("pos_sequenceNumber")]
		public string Pos_sequenceNumber { get; set; }

		[FieldName("maskedCardNumber")]
		public string MaskedCardNumber { get; set; }

		[FieldName("merchantReferenceCode")]
		public string MerchantReferenceCode { get; set; }

		[FieldName("qrCodeData")]
		public string QRCodeData { get; set; }

		[FieldName("requestId")]
		[Category("\t2-Common")]
		public string RequestId { get; set; }

		[Browsable(false)]
		[XmlIgnore]
		public string pinKSN;

		[Browsable(false)]
		[XmlIgnore]
		public string pinBlock;

		[FieldName("clerkId")]
		public string ClerkId { get; set; }
		
		[FieldName("invoiceNumber")]
		[Category("\t1-Required")]
		public string InvoiceNumber { get; set; }

		[FieldName("invoiceDate")]
		public string InvoiceDate { get; set; }

		[FieldName("industryType")]
		public string IndustryType { get; set; }

		[FieldName("folioNumber")]
		public string Hotel_FolioNumber { get; set; }

		[FieldName("hotel_checkInDate")]
		public string Hotel_CheckInDate { get; set; }

		[FieldName("hotel_checkOutDate")]
		public string Hotel_CheckOutDate { get; set; }

		[FieldName("hotel_roomRate")]
		public string Hotel_RoomRate { get; set; }

		[FieldName("billTo_firstName")]
		public string BillTo_FirstName { get; set; }

		[FieldName("billTo_lastName")]
		public string BillTo_LastName { get; set; }

		[FieldName("billTo_street1")]
		public string BillTo_Street1 { get; set; }

		[FieldName("billTo_street2")]
		public string BillTo_Street2 { get; set; }

		[FieldName("billTo_city")]
		public string BillTo_City { get; set; }

		[FieldName("billTo_state")]
		public string BillTo_State { get; set; }

		[FieldName("billTo_postalCode")]
		public string BillTo_PostalCode { get; set; }

		[FieldName("customerId")]
		public string CustomerId { get; set; }

		/// <summary>
		/// Items are carried on the wire as one XML string. A null Items value serializes to
		/// whatever SerializeToXml returns for null.
		/// </summary>
		[FieldName("levelThreeItems")]
		[Browsable(false)]
		public string LevelThreeItems 
		{ 
			get
			{ 
				return Utilities.Serialize.SerializeToXml(Items,false);
			}
			set
			{
				Items = Utilities.Serialize.Deserialize<Freeway.Clients.SoapWebReference.Item[]>(value,false);
			}
		}
		[Category("\t2-Common")]
		public Freeway.Clients.SoapWebReference.Item[] Items { get; set; }

		[FieldName("useDCC")]
		[Category("\t2-Common")]
		public string UseDCC { get; set; }

		[FieldName("disableSAF")]
		public string DisableSAF { get; set; }

		[FieldName("sigData")]
		public string SigData { get; set; }

		[FieldName("enableAVS")]
		public string EnableAVS { get; set; }

		[FieldName("updateToken")]
		public string UpdateToken { get; set; }

		[FieldName("eodGroupCode")]
		public string EodGroupCode { get; set; }

		[FieldName("eodLevel")]
		public string eodLevel { get; set; }

		[FieldName("userData")]
		[Browsable(false)]
		public string UserData { get; set; }

		[FieldName("registerNumber")]
		public string RegisterNumber { get; set; }

		[FieldName("tokenDynExp")]
		public bool? TokenDynExp { get; set; }

		public bool ShouldSerializeTokenDynExp() { return TokenDynExp.HasValue; }

		[FieldName("quickServeFloorLimit")]
		public decimal? QuickServeFloorLimit { get; set; }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeQuickServeFloorLimit() { return QuickServeFloorLimit.HasValue; }
                
        [FieldName("fallbackReason")]
        public string FallBackReason { get; set; }

		[Browsable(false)]
		public string MaskedLastFour
		{
			get
			{
				// Keeps the characters from index 12 onward behind a fixed run of X's. Example: a
				// 16-digit number shows its last 4 digits; a 12-digit number gives the X's alone.
				if (!string.IsNullOrEmpty(CardNumber) && CardNumber.Length >= 12) return "XXXXXXXXXXX" + CardNumber.Substring(12);
				else return null;
			}
		}

		[Browsable(false)]
		public bool IsFreewayRequest
		{
			get
			{
				// we consider any request with a reqid by definition to be a FW request (a POI INIT request has an SVID but no reqid)
				if (!string.IsNullOrEmpty(RequestId)) return true;

				// we also consider any request with some form of track data in it to be a FW request 
				return
					!string.IsNullOrEmpty(CardNumber) ||
					!string.IsNullOrEmpty(Pos_track2e) ||
					!string.IsNullOrEmpty(Pos_track2);
			}
		}

		[XmlIgnore]
		[Browsable(false)]
		public bool Offline { get; set; }

        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }

        /// <summary>
        /// Unknown counts as not set, so it is never written.
        /// </summary>
        public bool ShouldSerializeSignatureFormat()
        {
            return SignatureFormat != SignatureFormatType.Unknown;
        }

        [XmlElement("receiptFormat")]
        public ReceiptDataFormat? ReceiptFormat { get; set; }

        public bool ShouldSerializeReceiptFormat() { return ReceiptFormat.HasValue; }

		[FieldName("receiptEol")]
		[XmlElement("receiptEol")]
		public string ReceiptEol { get; set; }

		[FieldName("receiptWidth")]
		[XmlElement("receiptWidth")]
		public int? ReceiptWidth { get; set; }

		public bool ShouldSerializeReceiptWidth() { return ReceiptWidth.HasValue; }

		[FieldName("receiptMargin")]
		[XmlElement("receiptMargin")]
		public int? ReceiptMargin { get; set; }

		public bool ShouldSerializeReceiptMargin() { return ReceiptMargin.HasValue; }
	}
}
