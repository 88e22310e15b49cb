using System.IO;
using System.Text;
using Freeway.Clients.SoapWebReference;
using Synolix.Codec.Cobol;
using Synolix.Codec.Standard;
using WelsaLor;
using Xunit;

namespace Tests
{
    public class CodecTests
    {
        const char STX = '\x02', FS = '\x1C';

        static byte[] NvpMessage(string functionCode, params string[] pairs)
        {
            var sb = new StringBuilder(StandardCodecUtil.CreateMessageHeader(7, "POS", 1));
            sb.Append(STX).Append(functionCode).Append(FS);
            foreach (var p in pairs)
                sb.Append(p).Append(FS);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        static byte[] Encode(System.Action<Stream> encode)
        {
            var ms = new MemoryStream();
            encode(ms);
            return ms.ToArray();
        }

        static StandardCookieData Cookie()
        {
            return new StandardCookieData { HeaderData = StandardCodecUtil.CreateMessageHeader(7, "POS", 1) };
        }

        [Fact]
        public void PosRequestDecodesAndPosResponseEncodes()
        {
            var codex = new StandardMessageCodex(null);
            var req = Assert.IsType<POSRequest>(codex.Decode(NvpMessage("POS_REQ",
                "requestType=Sale", "chargeAmount=12.50", "cardNumber=4111111111111111", "allowPartial=Y")));
            Assert.Equal(POSRequestType.Sale, req.RequestType);
            Assert.Equal(12.50m, req.ChargeAmount);
            Assert.Equal("4111111111111111", req.CardNumber);
            Assert.Equal(7, req.LaneId);

            var rsp = new POSResponse { Decision = "A", ApprovalCode = "123456", ApprovedAmount = 12.50m, CodecCookie = req.CodecCookie };
            string wire = Encoding.UTF8.GetString(Encode(s => new POSResponseCodec().Encode(s, rsp)));
            Assert.StartsWith(StandardCodecUtil.CreateMessageHeader(7, "POS", 1) + STX + "POS_RSP" + FS, wire);
            Assert.Contains(FS + "decision=A" + FS, wire);
            Assert.Contains(FS + "approvalCode=123456" + FS, wire);
        }

        [Fact]
        public void PoiTransRequestAndResponseRoundTrip()
        {
            var codex = new StandardMessageCodex(null);
            var treq = new TransactionRequest
            {
                StoreId = "S1", TransactionAmount = 25.10m, TipAmount = 2m, TransactionType = TransactionType.Purchase,
                TransactionMode = TransactionMode.SaleMode, GetSignature = true, CodecCookie = Cookie(),
            };
            var req = Assert.IsType<TransactionRequest>(codex.Decode(Encode(s => new TransactionRequestCodec().Encode(s, treq))));
            Assert.Equal("S1", req.StoreId);
            Assert.Equal(25.10m, req.TransactionAmount);
            Assert.Equal(2m, req.TipAmount);
            Assert.Equal(TransactionType.Purchase, req.TransactionType);
            Assert.Equal(TransactionMode.SaleMode, req.TransactionMode);
            Assert.True(req.GetSignature);

            var trsp = new TransactionResponse { Decision = "A", ApprovedAmount = 25.10m, Token = "TKN1", PinVerified = true, CodecCookie = req.CodecCookie };
            var rsp = Assert.IsType<TransactionResponse>(codex.Decode(Encode(s => codex.Encode(s, trsp))));
            Assert.Equal("A", rsp.Decision);
            Assert.Equal(25.10m, rsp.ApprovedAmount);
            Assert.Equal("TKN1", rsp.Token);
            Assert.True(rsp.PinVerified);
            Assert.Null(rsp.SignatureRequired);
        }

        [Fact]
        public void RequestTemplateArraysOfStructuresRoundTripAndNullArraysEncode()
        {
            var codex = new StandardMessageCodex(null);
            var template = new RequestMessage { storeId = "S9", items = new[] { new Item { productCode = "A1", quantity = "2" }, new Item { productCode = "B2" } } };
            var treq = new TransactionRequest { FreewayRequestTemplate = template, CodecCookie = Cookie() };
            var req = (TransactionRequest)codex.Decode(Encode(s => new TransactionRequestCodec().Encode(s, treq)));
            Assert.Equal("S9", req.FreewayRequestTemplate.storeId);
            Assert.Equal(2, req.FreewayRequestTemplate.items.Length);
            Assert.Equal("A1", req.FreewayRequestTemplate.items[0].productCode);
            Assert.Equal("2", req.FreewayRequestTemplate.items[0].quantity);
            Assert.Equal("B2", req.FreewayRequestTemplate.items[1].productCode);

            template.items = null;
            req = (TransactionRequest)codex.Decode(Encode(s => new TransactionRequestCodec().Encode(s, treq)));
            Assert.Equal("S9", req.FreewayRequestTemplate.storeId);
            Assert.Null(req.FreewayRequestTemplate.items);
        }

        [Fact]
        public void CobolTranQ003RequestAndTranA002ReplyRoundTrip()
        {
            var codec = new CobolMessageCodec(null);
            var treq = new TransactionRequest
            {
                LaneId = 12, StoreId = "STORE1", TerminalId = "T1", CustomerId = "CUST", MerchantReferenceCode = "REF-1",
                InvoiceNumber = "000042", TransactionAmount = 12.34m, TaxAmount = null, TransactionType = TransactionType.Return,
                PaymentDataSource = PaymentDataSource.Card, RequestId = "R123",
            };
            var req = Assert.IsType<TransactionRequest>(codec.Decode(Encode(s => new TranQ003Codec().Encode(s, treq))));
            Assert.Equal(12, req.LaneId);
            Assert.Equal("STORE1", req.StoreId);
            Assert.Equal("T1", req.TerminalId);
            Assert.Equal("REF-1", req.MerchantReferenceCode);
            Assert.Equal("000042", req.InvoiceNumber);
            Assert.Equal(12.34m, req.TransactionAmount);
            Assert.Null(req.TaxAmount);
            Assert.Equal(TransactionType.Return, req.TransactionType);
            Assert.Equal(PaymentDataSource.Card, req.PaymentDataSource);
            Assert.Equal("R123", req.RequestId);

            var trsp = new TransactionResponse
            {
                LaneId = 12, Decision = "A", Message = "APPROVED", ErrorCode = "0", RequestId = "R123", AccountBalance = 5.5m,
                ApprovedAmount = 12.34m, MaskedCardNumber = "411111XXXXXX1111", ApprovalCode = "AB1234", SigCaptured = true,
                Token = "9999000011112222", ExpiryDate = "1228", CardIssuerName = "VISA", CodecCookie = req.CodecCookie,
            };
            byte[] wire = Encode(s => codec.Encode(s, trsp));
            Assert.StartsWith("TRANA00200000012A", Encoding.ASCII.GetString(wire));
            var rsp = Assert.IsType<TransactionResponse>(codec.Decode(wire));
            Assert.Equal("A", rsp.Decision);
            Assert.Equal("APPROVED", rsp.Message);
            Assert.Equal(5.5m, rsp.AccountBalance);
            Assert.Equal(12.34m, rsp.ApprovedAmount);
            Assert.Equal("AB1234", rsp.ApprovalCode);
            Assert.True(rsp.SigCaptured);
            Assert.Equal("9999000011112222", rsp.Token);
            Assert.Equal("1228", rsp.ExpiryDate);
            Assert.Equal("VISA", rsp.CardIssuerName);
        }
    }
}
