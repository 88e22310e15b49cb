/*
 * Converts a transaction request to and from the fixed-layout message type TRANQ001. A static
 * constructor fills two letter tables used by the one-character TransactionType and
 * PaymentDataSource fields. Decode reads the fields into a TransactionRequest and then stores a
 * new TransA001Codec in the cookie data, so the reply uses the TRANA001 layout. Encode writes the
 * same fields in the same order after base.Encode. Unlike TRANQ003 and TRANQ004, this layout has
 * no TerminalId and no reserved trailer.
 */
using System;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Summary description for TransQ001Codec.
	/// </summary>
	public class TransQ001Codec : CobolMessageEncoderBase
	{
        /// <summary>
        /// Public letter tables shared by both directions of this codec; their mappings differ from
        /// the TRANQ003 and TRANQ004 tables.
        /// </summary>
        public static readonly EnumCodec<TransactionType>      TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource>    PaymentDataSourceCodec;

        public TransQ001Codec()
            : base("TRANQ001")
        {
        }

        /// <summary>
        /// Runs once before the class is first used. Here Purchase maps to P rather than S, so an S
        /// in a TRANQ001 message is not a Purchase under this table. Return is R, Card is C and
        /// RequestId is R, and Compact follows the last Add of each table.
        /// </summary>
        static TransQ001Codec()
        {
            TransactionTypeCodec = new EnumCodec<TransactionType>();
            TransactionTypeCodec.Add(TransactionType.Purchase,      "P");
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

            // LaneId is taken from the cookie data. TerminalId is not set at all, because this
            // layout has no TerminalId field.
            request.LaneId                  = ccd.TerminalId;
            request.StoreId                 = r.ReadString(Fields.StoreId);
            request.CustomerId              = r.ReadString(Fields.CustomerId);
            request.ClerkId                 = r.ReadString(Fields.CustomerId);
            request.MerchantReferenceCode   = r.ReadString(Fields.MerchantReferenceCode);
            request.InvoiceNumber           = r.ReadString(Fields.InvoiceNumber);
            request.TransactionAmount       = r.ReadDecimal(Fields.TransactionAmount);
            request.TaxAmount               = r.ReadOptDecimal(Fields.TaxAmount);
            request.TransactionType         = r.ReadEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec);
            // The eight hex characters of OptionsCode become a TransactionOptions value; for
            // example, 00000003 gives 3.
            request.Options                 = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            request.PaymentDataSource       = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            // OrderRequestId is the last field, so the message ends after it with no reserved slot
            // to skip.
            request.RequestId               = r.ReadString(Fields.OrderRequestId);

            // Picks TransA001Codec as the encoder for the reply to a TRANQ001 request.
            ccd.Encoder = new TransA001Codec();

            return request;
        }

        protected override void Encode(CobolMessageWriter w, MessageBase message)
        {
            // Base fields come first, before StoreId, to match Decode.
            base.Encode(w, message);

            TransactionRequest request = (TransactionRequest)message;

            // StoreId is followed directly by CustomerId here; a writer that inserted TerminalId
            // would shift every later field.
            w.WriteString(Fields.StoreId, request.StoreId);
            w.WriteString(Fields.CustomerId, request.CustomerId);
            w.WriteString(Fields.ClerkId, request.ClerkId);

            w.WriteString(Fields.MerchantReferenceCode, request.MerchantReferenceCode);
            w.WriteString(Fields.InvoiceNumber, request.InvoiceNumber);

            w.WriteDecimal(Fields.TransactionAmount, request.TransactionAmount);
            w.WriteDecimal(Fields.TaxAmount, request.TaxAmount);
            w.WriteEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec, request.TransactionType);
            w.WriteHex(Fields.OptionsCode, (int)request.Options);

            w.WriteEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec, request.PaymentDataSource);
            w.WriteString(Fields.OrderRequestId, request.RequestId);
        }


		/// <summary>
		/// The numeric arguments of this layout sum to 139: three 16s, then 25, 6, 9, 9, 1, 8, 1
		/// and 32.
		/// </summary>
		static class Fields
		{
			public static readonly CobolField StoreId							= new CobolField("StoreId", 16);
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
        }
    }
}
