using System.Collections;
using System.Net;
using System.Threading;
using FenbeVan.Formatters;
using WelsaLor;
using WelsaLor.SynolixConn;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    public class TestClientTests
    {
        static POSResponse Submit(string encoding, ITestMessageTransport transport, POSRequestType type, decimal amount)
        {
            var meta = new TestMessageCodecMeta { Encoding = encoding, TransportData = new Hashtable() };
            meta.TransportData["meta"] = new MessageMetadata { InterfaceName = "PELLAREN" };
            var factory = new PosRequestCodecFactory();
            var request = factory.GetRequestCodec(meta).SerializeMessage(new POSRequest {
                RequestType = type, ChargeAmount = amount, CardNumber = "4111111111111111", ExpiryDate = "1230", StoreId = "S1",
                TerminalId = "T1", InvoiceNumber = "1001", ClientEnvironment = "TestClient", MerchantReferenceCode = "TC-" + encoding,
            }, meta);
            var reply = transport.SubmitRequest(request.RawMessageData, CancellationToken.None);
            return (POSResponse)factory.GetResponseCodec(new TestMessageCodecMeta { Encoding = reply.Encoding, TransportData = reply.TransportData })
                .DeserializeResponse(reply.RawMessage, meta).ObjectMessage;
        }

        // The Transaction tab as the window joins it: PosRequestCodecFactory's codec for the chosen
        // format, FigaroNvpTransport to OperaService's nvpPort (an authorization) and FigaroXmlTransport
        // to its xmlPort (a sale); each reply decodes to the gateway's approval.
        [Fact]
        public void NvpAuthorizationAndXmlSaleThroughFigaroServiceAreApproved()
        {
            ServiceTests.WithService(() =>
            {
                var nvp = Submit("application/vnd.nvp", new FigaroNvpTransport(
                    new IPEndPoint(IPAddress.Loopback, ConfigurationManagerEx.GetIntSetting("nvpPort", 0)), false), POSRequestType.Authorization, 25.00m);
                Assert.Equal("A", nvp.Decision);
                Assert.Matches("^[0-9A-F]{6}$", nvp.ApprovalCode);

                var xml = Submit("application/xml", new FigaroXmlTransport("http://127.0.0.1:" + ConfigurationManagerEx.GetIntSetting("xmlPort", 0)),
                    POSRequestType.Sale, 12.00m);
                Assert.Equal("A", xml.Decision);
                Assert.Equal(12.00m, xml.ApprovedAmount);
            });
        }
    }
}
