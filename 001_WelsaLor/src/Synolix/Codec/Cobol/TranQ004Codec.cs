/*
 * Converts a transaction request to and from the fixed-layout message type TRANQ004. The layout
 * repeats TRANQ003 up to OrderRequestId. It then inserts six string fields before Reserved1:
 * IndustryDataType, FolioNumber, CheckinDate, CheckoutDate, ExpectedDuration and RoomRate. A
 * static constructor fills the letter tables for the TransactionType and PaymentDataSource fields.
 * Decode reads everything in order and stores a new TranA004Codec in the cookie data as the
 * encoder for the reply. Encode writes the same sequence after base.Encode, so both methods must
 * be changed together.
 */
using System;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Summary description for TranQ004Codec.
	/// </summary>
	public class TranQ004Codec : CobolMessageEncoderBase
	{
        /// <summary>
        /// This class keeps its own letter tables, separate from those in TranQ003Codec, although
        /// the mappings built below are the same.
        /// </summary>
        public static readonly EnumCodec<TransactionType>      TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource>    PaymentDataSourceCodec;

        public TranQ004Codec()
            : base("TRANQ004")
        {
        }

        /// <summary>
        /// Runs once before the class is first used. It maps Purchase to S and Return to R, and
        /// Card to C and RequestId to R, calling Compact after each table's last Add.
        /// </summary>
        static TranQ004Codec()
        {
            TransactionTypeCodec = new EnumCodec<TransactionType>();
            TransactionTypeCodec.Add(TransactionType.Purchase,      "S");
            TransactionTypeCodec.Add(TransactionType.Return,        "R");
            TransactionTypeCodec.Compact();

            PaymentDataSourceCodec = new EnumCodec<PaymentDataSource>();
            PaymentDataSourceCodec.Add(PaymentDataSource.Card, "C");
            PaymentDataSourceCodec.Add(PaymentDataSource.RequestId, "R");
            PaymentDataSourceCodec.Compact();
        }

        public static new TransactionRequest Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, String type)
        {
            TransactionRequest request = new TransactionRequest();

            // LaneId comes from the cookie data; every other value in this method is read from the
            // message.
            request.LaneId                  = ccd.TerminalId;
            request.StoreId                 = r.ReadString(Fields.StoreId);
            request.TerminalId              = r.ReadString(Fields.TerminalId);
            request.CustomerId              = r.ReadString(Fields.CustomerId);
            request.ClerkId                 = r.ReadString(Fields.CustomerId);
            request.MerchantReferenceCode   = r.ReadString(Fields.MerchantReferenceCode);
            request.InvoiceNumber           = r.ReadString(Fields.InvoiceNumber);
            request.TransactionAmount       = r.ReadDecimal(Fields.TransactionAmount);
            request.TaxAmount               = r.ReadOptDecimal(Fields.TaxAmount);
            request.TransactionType         = r.ReadEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec);
            // OptionsCode is eight hex characters turned into a TransactionOptions value, so any
            // bit combination that fits in an int can travel in this field.
            request.Options                 = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            request.PaymentDataSource       = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            request.RequestId               = r.ReadString(Fields.OrderRequestId);
            // The six fields from IndustryDataType to RoomRate are all read as plain strings, with
            // no conversion. For example, RoomRate is kept as text in a 17-wide field and is not
            // parsed as a decimal.
            request.IndustryDataType        = r.ReadString(Fields.IndustryDataType);
            request.FolioNumber             = r.ReadString(Fields.FolioNumber);
            request.CheckinDate             = r.ReadString(Fields.CheckinDate);
            request.CheckoutDate            = r.ReadString(Fields.CheckoutDate);
            request.ExpectedDuration        = r.ReadString(Fields.ExpectedDuration);
            request.RoomRate                = r.ReadString(Fields.RoomRate);
            // Reserved1 is read and discarded to move the reader past the last slot.
            r.ReadString(Fields.Reserved1);

            // Sets the encoder for the response to this request. A TRANQ004 request is answered
            // through TranA004Codec, not the TRANA002 layout used for TRANQ003.
            ccd.Encoder = new TranA004Codec();

            return request;
        }

        protected override void Encode(CobolMessageWriter w, MessageBase message)
        {
            // Base fields go out first, ahead of StoreId, matching the order Decode reads in.
            base.Encode(w, message);

            TransactionRequest request = (TransactionRequest)message;

            w.WriteString(Fields.StoreId, request.StoreId);
            w.WriteString(Fields.TerminalId, request.TerminalId);
            w.WriteString(Fields.CustomerId, request.CustomerId);
            w.WriteString(Fields.ClerkId, request.ClerkId);

            w.WriteString(Fields.MerchantReferenceCode, request.MerchantReferenceCode);
            w.WriteString(Fields.InvoiceNumber, request.InvoiceNumber);

            w.WriteDecimal(Fields.TransactionAmount, request.TransactionAmount);
            w.WriteDecimal(Fields.TaxAmount, request.TaxAmount);
            w.WriteEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec, request.TransactionType);
            // Options is cast to int for WriteHex, mirroring the cast Decode applies to ReadHex's
            // result.
            w.WriteHex(Fields.OptionsCode, (int)request.Options);

            w.WriteEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec, request.PaymentDataSource);

            w.WriteString(Fields.OrderRequestId, request.RequestId);
            // These six string fields follow OrderRequestId in the same order Decode reads them.
            // Swapping two of them would shift every later value into the wrong slot.
            w.WriteString(Fields.IndustryDataType, request.IndustryDataType);
            w.WriteString(Fields.FolioNumber, request.FolioNumber);
            w.WriteString(Fields.CheckinDate, request.CheckinDate);
            w.WriteString(Fields.CheckoutDate, request.CheckoutDate);
            w.WriteString(Fields.ExpectedDuration, request.ExpectedDuration);
            w.WriteString(Fields.RoomRate, request.RoomRate);
            // The empty reserved slot closes the message, so it ends where Decode stops reading.
            w.WriteString(Fields.Reserved1, "");
        }

		/// <summary>
		/// The numeric arguments of the fields Decode reads add up to 247. That is 155 for the part
		/// shared with TRANQ003 up to OrderRequestId, then 10, 20, 10, 10, 5, 17 and 20.
		/// </summary>
		static class Fields
		{
			public static readonly CobolField StoreId							= new CobolField("StoreId", 16);
			public static readonly CobolField TerminalId						= new CobolField("TerminalId", 16);
			public static readonly CobolField CustomerId						= new CobolField("CustomerId", 16);
			public static readonly CobolField ClerkId							= new CobolField("ClerkId", 16);
			public static readonly CobolField MerchantReferenceCode				= new CobolField("MerchantReferenceCode", 25);
			public static readonly CobolField InvoiceNumber						= new CobolField("InvoiceNumber", 6);
			public static readonly CobolField TransactionAmount					= new CobolField("TransactionAmount", 9);
			public static readonly CobolField TaxAmount							= new CobolField("TaxAmount", 9);
			public static readonly CobolField TransactionType					= new CobolField("TransactionType", 1);
			public static readonly CobolField OptionsCode						= new CobolField("OptionsCode", 8);
			public static readonly CobolField PaymentDataSource					= new CobolField("PaymentDataSource", 1);
			public static readonly CobolField OrderRequestId					= new CobolField("OrderRequestId", 32);
            public static readonly CobolField IndustryDataType					= new CobolField("IndustryDataType", 10);
            public static readonly CobolField FolioNumber						= new CobolField("FolioNumber", 20);
            public static readonly CobolField CheckinDate						= new CobolField("CheckinDate", 10);
            public static readonly CobolField CheckoutDate						= new CobolField("CheckOutDate", 10);
            public static readonly CobolField ExpectedDuration					= new CobolField("ExpectedDuration", 5);
            public static readonly CobolField RoomRate							= new CobolField("RoomRate", 17);
            public static readonly CobolField RoomNumber						= new CobolField("RoomNumber", 8);
            public static readonly CobolField Reserved1                         = new CobolField("Reserved1", 20);
        }
    }
}
