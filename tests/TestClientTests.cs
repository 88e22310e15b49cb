using System.Collections;
using System.Net;
using System.Threading;
using WelsaLor.Utilities;
using FenbeVan.Formatters;
using WelsaLor;
using WelsaLor.SynolixConn;
using Xunit;

namespace Tests
{
    public class TestClientTests
    {
        // The Transaction tab's NVP path: PosRequestCodecFactory's codec frames an authorization,
        // FigaroNvpTransport carries it to OperaService's nvpPort and the codec decodes the approval.
        [Fact]
        public void NvpAuthorizationThroughFigaroServiceIsApproved()
        {
            var meta = new TestMessageCodecMeta { Encoding = "application/vnd.nvp", TransportData = new Hashtable() };
            meta.TransportData["meta"] = new MessageMetadata { InterfaceName = "PELLAREN" };
            var factory = new PosRequestCodecFactory();
            var request = factory.GetRequestCodec(meta).SerializeMessage(new POSRequest {
                RequestType = POSRequestType.Authorization, ChargeAmount = 25.00m, CardNumber = "4111111111111111", ExpiryDate = "1230",
                StoreId = "S1", TerminalId = "T1", InvoiceNumber = "1001", ClientEnvironment = "TestClient", MerchantReferenceCode = "TC-NVP-1",
            }, meta);
            ServiceTests.WithService(() =>
            {
                var transport = new FigaroNvpTransport(new IPEndPoint(IPAddress.Loopback, ConfigurationManagerEx.GetIntSetting("nvpPort", 0)), false);
                var reply = transport.SubmitRequest(request.RawMessageData, CancellationToken.None);
                var response = (POSResponse)factory.GetResponseCodec(new TestMessageCodecMeta { Encoding = reply.Encoding, TransportData = reply.TransportData })
                    .DeserializeResponse(reply.RawMessage, meta).ObjectMessage;
                Assert.Equal("A", response.Decision);
                Assert.Matches("^[0-9A-F]{6}$", response.ApprovalCode);
            });
        }
    }
}
