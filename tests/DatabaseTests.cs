using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using OperaServiceLibrary;
using WelsaLor;
using ZENLEVIO.SiO.Common.Database;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        static RequestStateInfo NewSale()
        {
            var rsi = new RequestStateInfo { isInitialRequest = true };
            rsi.preq.RequestType = POSRequestType.Sale;
            rsi.preq.StoreId = "S1";
            rsi.preq.TerminalId = "T1";
            rsi.preq.MerchantReferenceCode = "MRC-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            rsi.preq.Hotel_FolioNumber = "F100";
            return rsi;
        }

        // SqlServer.AccessDatabaseBefore adds the transaction and its first request and hands
        // their new ids back on the POS response.
        [Fact]
        public void NewTransactionGetsItsIds()
        {
            RequestStateInfo rsi = new SqlServer().AccessDatabaseBefore(NewSale());
            Assert.Null(rsi.ex);
            Assert.True(SqlServer.ToId(rsi.prsp.TransactionId) > 0);
            Assert.True(SqlServer.ToId(rsi.prsp.RequestId) > 0);
        }

        // The SQL duplicate check finds a request it tracked, with the answer then given, and not
        // a request with other contents.
        [Fact]
        public void SqlDupCheckerFindsTrackedRequest()
        {
            IDupChecker dup = new SQLDupChecker();
            string store = "S" + Guid.NewGuid().ToString("N").Substring(0, 6);
            dup.TrackDups(store, "5", "1230", "20261213", new[] { "check 42", "10.00" }, new POSResponse { Decision = "A", ApprovalCode = "123456" });

            POSResponse again = dup.CheckDup(store, "5", "1230", "20261213", new[] { "check 42", "10.00" });
            Assert.Equal("123456", again.ApprovalCode);
            Assert.Null(dup.CheckDup(store, "5", "1230", "20261213", new[] { "check 43", "10.00" }));
        }

        // An offline approval is stored by SqlServer.OfflineAdd and is among the rows the offline
        // replay reads (Offline_Process).
        [Fact]
        public void OfflineApprovalIsStoredForReplay()
        {
            var db = new SqlServer();
            RequestStateInfo rsi = db.AccessDatabaseBefore(NewSale());
            rsi.treq.TransactionMode = TransactionMode.SaleMode;
            rsi.treq.SignatureFormat = SignatureFormatType.none;
            rsi.prsp.Decision = "A";
            rsi.prsp.ErrorCode = "0";
            rsi = db.OfflineAdd(rsi);
            Assert.Null(rsi.ex);

            using (var da = new DataAccessBase("FCC"))
            {
                DataTable table = da.ExecuteDataTable(CommandType.StoredProcedure, "Offline_Process");
                Assert.Contains(table.Rows.Cast<DataRow>(), r => (long)r["transactionId"] == SqlServer.ToId(rsi.prsp.TransactionId));
            }
        }

        // Two offline sales the gateway declined wait in Declines; a ReplayDeclines request to the
        // service replays them in order. The first is approved now and what is saved for the
        // second, declined again, carries no approval of the first.
        [Fact]
        public void DeclineReplaySavesEachRowsOwnAnswer()
        {
            var db = new SqlServer();
            string[] ids = Array.ConvertAll(new[] { 10.00m, 10.13m }, amount =>
            {
                RequestStateInfo rsi = db.AccessDatabaseBefore(NewSale());
                rsi.treq = new TransactionRequest { StoreId = "S1", TerminalId = "T1", CardNumber = "4111111111111111", ExpiryDate = "1229",
                    TransactionAmount = amount, TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode };
                rsi.prsp.ErrorCode = "0";
                db.OfflineAdd(rsi);
                using (var da = new DataAccessBase("FCC"))
                    da.ExecuteNonQuery(CommandType.StoredProcedure, "Offline_MoveToDecline", new SqlParameter("@id", da.ExecuteDataRow(
                        CommandType.StoredProcedure, "GetOfflineTransactionByID", new SqlParameter("@requestID", rsi.fccRequestId))["id"]));
                return rsi.fccRequestId;
            });
            try
            {
                ServiceTests.WithService(() => ServiceTests.Post("<POSRequest><RequestType>ReplayDeclines</RequestType></POSRequest>"));
                using (var da = new DataAccessBase("FCC"))
                {
                    Func<string, string> saved = id => (string)da.ExecuteDataRow(CommandType.Text, "SELECT posResponse FROM Requests WHERE id = @id",
                        new SqlParameter("@id", id))[0];
                    Assert.Contains("<Decision>A</Decision>", saved(ids[0]));
                    Assert.DoesNotContain("<ApprovalCode>", saved(ids[1]));
                }
            }
            finally
            {
                using (var da = new DataAccessBase("FCC"))
                    da.ExecuteNonQuery(CommandType.Text, "DELETE FROM Declines WHERE requestId IN (@a, @b)", new SqlParameter("@a", ids[0]), new SqlParameter("@b", ids[1]));
            }
        }
    }
}
