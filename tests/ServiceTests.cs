using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Atlas.Utilities;
using OperaServiceLibrary;
using WelsaLor.Utilities;
using ZENLEVIO.SiO.Common.Database;
using Xunit;

namespace Tests
{
    // OperaService started as FigaroSvc starts it, on the loopback ports tests/app.config gives it
    // (xmlPort, islPort), with the FCC database and the stand-in gateway behind it.
    public class ServiceTests
    {
        static string Exchange(int port, byte[] request, Func<string, bool> complete)
        {
            using (TcpClient client = ListenerTests.Connect(port))
            {
                NetworkStream s = client.GetStream();
                s.Write(request, 0, request.Length);
                var reply = new MemoryStream();
                var buf = new byte[4096];
                int n;
                while (!complete(Encoding.GetEncoding(28591).GetString(reply.ToArray())) && (n = s.Read(buf, 0, buf.Length)) > 0)
                    reply.Write(buf, 0, n);
                return Encoding.GetEncoding(28591).GetString(reply.ToArray());
            }
        }

        internal static string Post(string body)
        {
            return Exchange(ConfigurationManagerEx.GetIntSetting("xmlPort", 0),
                Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body), r => false);
        }

        internal static void WithService(Action run)
        {
            var stopLock = new ServiceStopLock();
            var service = new OperaService(new Logger(null, false, "default", ""), stopLock, new string[0]);
            service.Start();
            try { run(); }
            finally
            {
                stopLock.InitiateShutdown();
                service.Stop();
            }
        }

        // An XML sale: RequestProcessor adds the transaction to FCC, the gateway approves it and the
        // POSResponse carries its decision and auth code. An empty body gets the listener's 400.
        [Fact]
        public void XmlSaleIsApprovedAndEmptyRequestRefused()
        {
            WithService(() =>
            {
                string reply = Post("<POSRequest><RequestType>Sale</RequestType><CardNumber>4111111111111111</CardNumber>" +
                    "<ExpiryDate>1230</ExpiryDate><ChargeAmount>10.00</ChargeAmount><StoreId>S1</StoreId><TerminalId>T1</TerminalId>" +
                    "<ClientEnvironment>POS</ClientEnvironment><MerchantReferenceCode>MRC-T1</MerchantReferenceCode>" +
                    "<InvoiceNumber>501</InvoiceNumber></POSRequest>");
                Assert.StartsWith("HTTP/1.1 200", reply);
                Assert.Contains("<Decision>A</Decision>", reply);
                Assert.Matches("<TransactionId>0+[1-9][0-9]*</TransactionId>", reply);
                Assert.Matches("<ApprovalCode>[0-9A-F]{6}</ApprovalCode>", reply);

                // A re-auth of the sale from a clear track 2 reaches the gateway once; the void
                // of the sale that follows it must not send it again.
                string[] kept = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "FreewayStandIn"), "request.*");
                Assert.Contains("<Decision>A</Decision>", Post("<POSRequest><RequestType>Auth</RequestType><RequestId>" +
                    System.Text.RegularExpressions.Regex.Match(reply, "<RequestId>(\\w+)<").Groups[1].Value + "</RequestId>" +
                    "<Pos_track2>4111111111111111=3012101</Pos_track2><ChargeAmount>12.21</ChargeAmount><StoreId>S1</StoreId><TerminalId>T1</TerminalId>" +
                    "<ClientEnvironment>POS</ClientEnvironment><MerchantReferenceCode>MRC-T1</MerchantReferenceCode><InvoiceNumber>501</InvoiceNumber></POSRequest>"));
                Assert.Single(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "FreewayStandIn"), "request.*").Except(kept),
                    f => File.ReadAllLines(f)[1] == "12.21");

                Assert.StartsWith("HTTP/1.1 400", Post(""));
            });
        }

        static string[] Isl(string type, params string[] fields)
        {
            byte[] frame = Encoding.GetEncoding(28591).GetBytes("\x01" + "        3" + new string(' ', 16) + "\x02" + "01 " + type + "\x1c" +
                string.Join("\x1c", fields) + "\x03" + "0000" + "\x04");
            return Exchange(ConfigurationManagerEx.GetIntSetting("islPort", 0), frame, r => r.EndsWith("\x04")).Split('\x1c');
        }

        static string[] IslPay(string store, int options, string check, string requestId, string time)
        {
            string emsr = "EK\u001eFFFF9876543210E00001\u001dE2\u001eA1B2C3D4\u001dEM\u001eswiped\u001dET\u001eTDES\u001dMT\u001eIDT\u001dFM\u001e\u001dPS\u001e\u001dPB\u001e\u001dED\u001e";
            return Isl("ISLPAY2", store + "+T1", "1", "", "", "411111XXXXXX1111", "1230", "", "0.00", "20.00", options.ToString(), "REF1", "20261213",
                time, "1", "", "EMP1", "5", "0.00", "0.00", check, "", "", emsr, "", requestId, "1015", "4111110000001111J");
        }

        // A Simphony sale on a zero-padded check, then a void (the void bit and the sale's RequestID)
        // that the gateway accepts only for the sale it names, and a capture (BX_REQ) that finds
        // the authorization by its check number, stored in the form BX_REQ looks it up by. The
        // voided sale is marked voided for batching.
        [Fact]
        public void IslVoidAndCaptureFindTheirSale()
        {
            string store = "V" + Guid.NewGuid().ToString("N").Substring(0, 8);
            WithService(() =>
            {
                string[] sale = IslPay(store, 0x03, "0055", "", "101500");
                Assert.Equal("1", sale[1]);
                Assert.Equal("30", sale[16]); // the account type, after the optional message and the name
                string requestId = sale[sale.Length - 3];
                Assert.Equal(32, requestId.Length);
                Assert.Equal("1", IslPay(store, 0x40, "0055", requestId, "101600")[1]);
                Assert.Equal("2", IslPay(store, 0x40, "0055", "", "101700")[1]);
                using (var sytato = new DataAccessBase("SYTATO"))
                    Assert.All(sytato.ExecuteDataTable(CommandType.Text, "SELECT BatchedStatus FROM MicrosTransaction WHERE requestID = @requestID",
                        new SqlParameter("@requestID", requestId)).Rows.Cast<DataRow>(), r => Assert.Equal(4, Convert.ToInt32(r[0])));

                string auth = IslPay(store, 0x01, "0077", "", "101800")[sale.Length - 3];
                string[] capture = Isl("BX_REQ", store + "+T1", "01", "1", "1", "", "", "", "0838", "", "", "20.00", "0.00", "1213", "1020",
                    "1", "1", "", "20.00", auth, "", "", "", "", "0077", "1", "5", "0");
                Assert.Equal("1", capture[1]);
                Assert.Equal("P100 APPROVED", capture[2]);

                // a return that ends before the second authorization's fields
                string[] ret = Isl("BX_REQ", store + "+T1", "01", "1", "1", "", "", "", "0938", "", "", "20.00", "0.00", "1213", "1020",
                    "1", "1", "", "20.00");
                Assert.Equal("P100 APPROVED", ret[2]);
            });
        }

        // A Simphony card authorization (CA_REQ, VER5, capture expiry) on a check with no earlier
        // authorization takes the new-authorization branch and gets its CA_RSP.
        [Fact]
        public void IslCaRequestOnANewCheckIsAnswered()
        {
            WithService(() =>
            {
                string[] reply = Isl("CA_REQ", "VER5", "C" + Guid.NewGuid().ToString("N").Substring(0, 8) + "+T1", "1", "", "GUEST",
                    "4111111111111111", "0838", "", "", "25.00", "1", "0099", "1213", "1020", "0", "0", "0.00", "0");
                Assert.EndsWith("CA_RSP", reply[0]);
                Assert.Equal("VER5", reply[1]);
            });
        }

        // With DupChecker SQL, a Simphony payment (a credit: the check is skipped only for a plain
        // online authorize) sent twice is answered the second time from the saved result.
        [Fact]
        public void RepeatedIslPaymentIsCaughtAsDuplicate()
        {
            string store = "D" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string emsr = string.Join("\x1d", Array.ConvertAll(new[] { "EK", "E2", "EM", "ET", "MT", "FM", "PS", "PB", "ED" }, k => k + "\x1e"));
            string[] fields = { store + "+T1", "1", "4111111111111111=3012101", "", "411111XXXXXX1111", "1230", "", "0.00", "20.00",
                "256", "REF1", "20261213", "101500", "1", "", "EMP1", "5", "0.00", "0.00", "0042", "", "", emsr, "", "", "1015", "4111110000001111J" };
            byte[] frame = Encoding.GetEncoding(28591).GetBytes("\x01" + "        3" + new string(' ', 16) + "\x02" + "01 ISLPAY2\x1c" +
                string.Join("\x1c", fields) + "\x03" + "0000" + "\x04");
            WithService(() =>
            {
                int port = ConfigurationManagerEx.GetIntSetting("islPort", 0);
                string first = Exchange(port, frame, r => r.EndsWith("\x04"));
                Assert.Equal(first, Exchange(port, frame, r => r.EndsWith("\x04")));
            });
            // The first answer was saved once; the second was not sent on nor saved again.
            using (var fcc = new DataAccessBase("FCC"))
                Assert.Single(fcc.ExecuteDataTable(CommandType.Text, "SELECT id FROM TransactionResultTracking WHERE storeID = @storeID",
                    new SqlParameter("@storeID", store)).Rows);
        }
    }
}
