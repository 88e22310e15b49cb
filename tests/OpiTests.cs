using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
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

        [Fact]
        public void UnknownDocumentGetsFormatError()
        {
            XElement rsp = Run("<Nothing/>");
            Assert.Equal("TransResponse", rsp.Name.LocalName);
            Assert.Equal("30", (string)rsp.Element("RespCode"));
        }
    }
}
