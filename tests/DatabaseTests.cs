using System;
using System.Data;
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
    }
}
