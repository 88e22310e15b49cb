/*
 * Binds POSRequest to the standard message format. The static constructor registers, once, every
 * message key with the POSRequest member it fills, and all codec instances share that table
 * through GetStructCodec. CreateMessage supplies an empty POSRequest for each decode. Two fields,
 * request type and signature format, go through enum tables from EnumCodecs instead of plain text.
 */
using WelsaLor;

namespace Synolix.Codec.Standard
{
    public class POSRequestCodec : StandardMessageCodecBase
    {
        /// <summary>
        /// Shared by every instance and filled only in the static constructor, which the language
        /// runs before the first instance is created, so the table is complete by then.
        /// </summary>
        private static readonly StandardStructCodec<POSRequest> _codec;

        static POSRequestCodec() {
            _codec = new StandardStructCodec<POSRequest>();
            _codec.AddField("requestGuid", "RequestGuid");
            // requestType goes through POSRequestTypeCodec, whose codes match the POSRequestType
            // member names; for example Sale pairs with the text "Sale".
            _codec.AddField("requestType", "RequestType", EnumCodecs.POSRequestTypeCodec); 
            _codec.AddField("cardNumber", "CardNumber"); 
            _codec.AddField("expiryDate", "ExpiryDate"); 
            _codec.AddField("cvNumber", "CvNumber"); 
            _codec.AddField("cardType", "CardType"); 
            _codec.AddField("tokenType", "TokenType"); 
            _codec.AddField("chargeAmount", "ChargeAmount"); 
            _codec.AddField("currency", "Currency");
            // This key starts with a capital letter, unlike its neighbours; here key and member
            // are identical.
            _codec.AddField("VerbalAuthCode", "VerbalAuthCode");
            _codec.AddField("taxAmount", "TaxAmount");
            _codec.AddField("customerPONumber", "CustomerPONumber");
            _codec.AddField("customerPODate", "CustomerPODate");
            _codec.AddField("customerCode", "CustomerCode");
            _codec.AddField("hstAmount", "HSTAmount");
            _codec.AddField("gstAmount", "GSTAmount");
            _codec.AddField("pstAmount", "PSTAmount");
            _codec.AddField("qstAmount", "QSTAmount");
            _codec.AddField("tipAmount", "TipAmount");
            _codec.AddField("allowPartial", "AllowPartial");
            _codec.AddField("clientEnvironment", "ClientEnvironment");
            _codec.AddField("storeId", "StoreId");
            _codec.AddField("terminalId", "TerminalId");
            _codec.AddField("workstationId", "WorkstationId");
            _codec.AddField("transactionId", "TransactionId");
            _codec.AddField("floorLimit", "FloorLimit");

            // The pos_ group pairs each key with a member of the same spelling but a capital P.
            _codec.AddField("pos_originalChipData", "Pos_originalChipData");
            _codec.AddField("pos_chipData", "Pos_chipData");
            _codec.AddField("pos_trackKsn", "Pos_trackKsn");
            _codec.AddField("pos_track2e", "Pos_track2e");
            _codec.AddField("pos_track2len", "Pos_track2len");
            _codec.AddField("pos_msrType", "Pos_msrType");
            _codec.AddField("pos_encMode", "Pos_encMode");
            _codec.AddField("pos_entryMode", "Pos_entryMode");
            _codec.AddField("pos_sequenceNumber", "Pos_sequenceNumber");

            _codec.AddField("maskedCardNumber", "MaskedCardNumber");
            _codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            _codec.AddField("qrCodeData", "QRCodeData");
            _codec.AddField("requestId", "RequestId");
            _codec.AddField("clerkId", "ClerkId");
            _codec.AddField("invoiceNumber", "InvoiceNumber");
            _codec.AddField("invoiceDate", "InvoiceDate");
            _codec.AddField("industryType", "IndustryType");
            // The key lacks the hotel_ prefix that its member and the following hotel keys carry,
            // so it differs in form from them.
            _codec.AddField("folioNumber", "Hotel_FolioNumber");
            _codec.AddField("hotel_checkInDate", "Hotel_CheckInDate");
            _codec.AddField("hotel_checkOutDate", "Hotel_CheckOutDate");
            _codec.AddField("hotel_roomRate", "Hotel_RoomRate");
            _codec.AddField("billTo_firstName", "BillTo_FirstName");
            _codec.AddField("billTo_lastName", "BillTo_LastName");
            _codec.AddField("billTo_street1", "BillTo_Street1");
            _codec.AddField("billTo_street2", "BillTo_Street2");
            _codec.AddField("billTo_city", "BillTo_City");
            _codec.AddField("billTo_state", "BillTo_State");
            _codec.AddField("billTo_postalCode", "BillTo_PostalCode");
            _codec.AddField("customerId", "CustomerId");
            _codec.AddField("useDCC", "UseDCC");
            _codec.AddField("disableSAF", "DisableSAF");
            _codec.AddField("sigData", "SigData");
            _codec.AddField("enableAVS", "EnableAVS");
            _codec.AddField("updateToken", "UpdateToken");
            _codec.AddField("eodGroupCode", "EodGroupCode");
            // Both key and member are spelled eodLevel, with a lower-case first letter.
            _codec.AddField("eodLevel", "eodLevel");
            _codec.AddField("userData", "UserData");
            _codec.AddField("registerNumber", "RegisterNumber");
            _codec.AddField("tokenDynExp", "TokenDynExp");
            _codec.AddField("quickServeFloorLimit", "QuickServeFloorLimit");
            // Key fallbackReason maps to member FallBackReason; the two differ in the case of one
            // letter.
            _codec.AddField("fallbackReason", "FallBackReason");
            _codec.AddField("levelThreeItems", "LevelThreeItems");
            // signatureFormat uses SignatureFormatTypeCodec, the same table POSResponseCodec uses
            // for its field of that name, so the format field has one set of codes in both request
            // and response.
            _codec.AddField("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec );
            _codec.AddField("receiptEol", "ReceiptEol"); 
            _codec.AddField("receiptWidth", "ReceiptWidth");
            _codec.AddField("receiptMargin", "ReceiptMargin");
            // laneID maps to LaneId here, as in every other struct codec in this namespace.
            _codec.AddField("laneID", "LaneId");
        }

        /// <summary>
        /// Defaults to the "POS_REQ" function code; the second constructor lets a caller choose
        /// another code for the same field layout.
        /// </summary>
        public POSRequestCodec() : base("POS_REQ") {} 

        public POSRequestCodec(string functionCode) : base(functionCode) {}

        /// <summary>
        /// Returns a new POSRequest on each call, so decoded messages never share an instance.
        /// </summary>
        protected override WelsaLor.MessageBase CreateMessage() {
            return new POSRequest();
        }

        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
