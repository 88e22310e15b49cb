/*
 * Converts a transaction request to and from the fixed-layout message type TRANQ003. A static
 * constructor builds two EnumCodec tables once; they map TransactionType and PaymentDataSource
 * values to single letters for the one-character fields. Decode fills a TransactionRequest from a
 * CobolMessageReader in field order. It then stores a new TranA002Codec in the cookie data, so the
 * reply to this request is encoded with the TRANA002 layout. Encode writes the same fields in the
 * same order, after base.Encode.
 */
using System;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Summary description for TranQ003Codec.
	/// </summary>
	public class TranQ003Codec : CobolMessageEncoderBase
	{
        /// <summary>
        /// Public letter tables shared by Decode and Encode, so a value written as a letter is read
        /// back as the same enum member.
        /// </summary>
        public static readonly EnumCodec<TransactionType>      TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource>    PaymentDataSourceCodec;

        public TranQ003Codec()
            : base("TRANQ003")
        {
        }

        /// <summary>
        /// Runs once, before the first use of the class, so both tables are filled before any
        /// Decode or Encode. Purchase maps to S here, while TransQ001Codec maps it to P. Return
        /// maps to R. For PaymentDataSource, C is Card and R is RequestId. Compact is called after
        /// the last Add of each table.
        /// </summary>
        static TranQ003Codec()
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

            // LaneId is taken from the cookie data rather than the message, so this assignment
            // consumes no reader input.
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
            // The eight-character OptionsCode is read as hex and cast to TransactionOptions. Eight
            // hex digits hold the 32 bits of an int; for example, a field holding 0000000A gives
            // 10.
            request.Options                 = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            request.PaymentDataSource       = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            request.RequestId               = r.ReadString(Fields.OrderRequestId);
            // Reserved1 is read and discarded so the reader ends past the whole message body.
            r.ReadString(Fields.Reserved1);
            
            // Chooses the response encoder for this exchange: storing a TranA002Codec in
            // ccd.Encoder pairs a TRANQ003 request with a TRANA002 reply.
            ccd.Encoder = new TranA002Codec();

            return request;
        }

        protected override void Encode(CobolMessageWriter w, MessageBase message)
        {
            // Base fields are written first so that StoreId follows them, in the order Decode
            // expects.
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
            // Options is cast to int before WriteHex, the reverse of the cast Decode applies after
            // ReadHex.
            w.WriteHex(Fields.OptionsCode, (int)request.Options);

            w.WriteEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec, request.PaymentDataSource);
            w.WriteString(Fields.OrderRequestId, request.RequestId);
            // The reserved slot is written with an empty string so the message ends with the same
            // field Decode reads last.
            w.WriteString(Fields.Reserved1, "");
        }

		/// <summary>
		/// Layout of this request after the base-class part. The numeric arguments sum to 175: four
		/// 16s, then 25, 6, 9, 9, 1, 8, 1, 32 and 20.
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
            public static readonly CobolField Reserved1                         = new CobolField("Reserved1", 20);
        }
    }
}
