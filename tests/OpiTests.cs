using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using Atlas.Http;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using MsrLib.Logging;
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.Utilities;
using Xunit;

namespace Tests
{
    public class OpiTests
    {
        static XElement Run(string xml)
        {
            var context = new HttpRequestContext("OPITransaction", "OPITransaction") { Logger = new Logger(null, false, "default", "") };
            return XElement.Parse(new OpiMessage(context).DoIt(xml));
        }

        // A transaction inquiry answers from the Opi row of its sequence number: the stored reply
        // is read back and the answer gets the RRN of the row it adds.
        [Fact]
        public void TransInqAnswersFromTheStoredReply()
        {
            int seq = (int)(DateTime.UtcNow.Ticks % 1000000000);
            var stored = new StringWriter();
            new XmlSerializer(typeof(POSResponse)).Serialize(stored, new POSResponse { Decision = "A", ErrorCode = "100", ApprovedAmount = 15.00m, ApprovalCode = "123456", RequestId = "R" + seq, Token = "T1111" });
            int id = OpiDatabase.Add(new OpiDataRow { sequenceNo = seq, dateUtc = DateTime.UtcNow, freewayRequestId = "R" + seq, amount = 15.00m, authorizedAmount = 15.00m,
                opiTransType = "Purchase", token = "T1111", folioNumber = "", opiCheckInDate = "", posResponse = stored.ToString() });

            XElement rsp = Run("<TransRequest><SequenceNo>" + seq + "</SequenceNo><TransType>20</TransType><TransAmount>000000001500</TransAmount><TransDateTime>20240105101600</TransDateTime>" +
                "<SiteId>S1</SiteId><WSNo>7</WSNo><POSInfo>OPI</POSInfo></TransRequest>");
            Assert.Equal("TransResponse", rsp.Name.LocalName);
            Assert.Equal("00", (string)rsp.Element("RespCode"));
            Assert.Equal("123456", (string)rsp.Element("AuthCode"));
            Assert.Equal("1500", (string)rsp.Element("TransAmount"));
            Assert.True(int.Parse((string)rsp.Element("RRN")) > id);
        }

        static string Token(string pan)
        {
            var rsp = new SoapClient().RunTransaction(new FreewayConfiguration(), new RequestMessage
            {
                card = new Card { accountNumber = pan, expirationMonth = "12", expirationYear = "30" },
                purchaseTotals = new PurchaseTotals { chargeAmount = "1.00" }, ccAuthService = new CCAuthService { run = "true" }
            });
            return rsp.tokenInformation.token;
        }

        static XElement Trans(string type, string amount, string more)
        {
            return Run("<TransRequest><SequenceNo>" + (DateTime.UtcNow.Ticks % 1000000000) + "</SequenceNo><TransType>" + type + "</TransType><TransAmount>" + amount +
                "</TransAmount><TransDateTime>20240105101600</TransDateTime><SiteId>S1</SiteId><WSNo>7</WSNo><POSInfo>OPI</POSInfo>" + more + "</TransRequest>");
        }

        // A void names its purchase by the RRN the purchase was answered with (its Opi row's id):
        // the purchase's gateway request is found and voided. An RRN that names no row is refused.
        [Fact]
        public void VoidByOriginalRrnVoidsThePurchase()
        {
            XElement sale = Trans("01", "000000001500", "<GuestNo>G" + DateTime.UtcNow.Ticks + "</GuestNo><TransToken>" + Token("4111111111111111") + "</TransToken><ExpiryDate>3012</ExpiryDate>");
            Assert.Equal("00", (string)sale.Element("RespCode"));
            string rrn = (string)sale.Element("RRN");

            XElement voided = Trans("08", "000000001500", "<OriginalRRN>" + rrn + "</OriginalRRN>");
            Assert.Equal("00", (string)voided.Element("RespCode"));
            Assert.NotEqual("00", (string)Trans("08", "000000001500", "<OriginalRRN>999999999</OriginalRRN>").Element("RespCode"));
        }

        // GetPAN gives back the card number and expiry of a token the gateway issued; an unknown
        // token gets no card.
        [Fact]
        public void GetPanReturnsTheCardOfAnIssuedToken()
        {
            string token = Token("5555555555554444");
            XElement rsp = Run("<TokenRequest><SequenceNo>1</SequenceNo><TransType>26</TransType><SiteId>S1</SiteId><POSInfo>OPI</POSInfo>" +
                "<CardInfo><Record>1</Record><TransToken>" + token + "</TransToken></CardInfo></TokenRequest>");
            Assert.Equal("5555555555554444", (string)rsp.Element("CardInfo").Element("PAN"));
            Assert.Equal("3012", (string)rsp.Element("CardInfo").Element("ExpiryDate"));

            rsp = Run("<TokenRequest><SequenceNo>2</SequenceNo><TransType>26</TransType><SiteId>S1</SiteId><POSInfo>OPI</POSInfo>" +
                "<CardInfo><Record>1</Record><TransToken>9999999999994444</TransToken></CardInfo></TokenRequest>");
            Assert.Null(rsp.Element("CardInfo"));
        }

        // The JSON server's /opi path hands the POST body to the OPI message; other paths are not found.
        [Fact]
        public void ServerRoutesOpiPathToTheOpiMessage()
        {
            var config = new HostConfig { JsonListenAddress = IPAddress.Loopback, FCCListenPort = ListenerTests.FreePort(), AllowedOrigins = new string[0] };
            var context = new HttpRequestContext("FCCServer", "FCCServer") { Logger = new Logger(null, false, "default", "") };
            var server = new FCCServer(config, NullMsrLogger.NullLogger, context);
            server.Start();
            try
            {
                using (var client = new WebClient())
                {
                    XElement rsp = XElement.Parse(client.UploadString("http://127.0.0.1:" + config.FCCListenPort + "/opi", "<Nothing/>"));
                    Assert.Equal("TransResponse", rsp.Name.LocalName);
                    Assert.Equal("30", (string)rsp.Element("RespCode"));
                    var e = Assert.Throws<WebException>(() => client.UploadString("http://127.0.0.1:" + config.FCCListenPort + "/other", "<Nothing/>"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
                }
            }
            finally { server.Stop(); }
        }
    }
}
