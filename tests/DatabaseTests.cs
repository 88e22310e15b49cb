using System.Data;
using System.Data.SqlClient;
using ZENLEVIO.SiO.Common.Database;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        // As SqlServer.AccessDatabaseBefore adds a transaction: the new ids come back in the output
        // parameters, and the transaction reads back by its id.
        [Fact]
        public void TransactionAddReturnsNewIds()
        {
            using (DataAccessBase fcc = new DataAccessBase("FCC"))
            {
                SqlParameter transPM = DataAccessBase.MakeOutputParameter("@transactionId", SqlDbType.BigInt);
                SqlParameter reqPM = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.BigInt);
                fcc.ExecuteNonQuery(CommandType.StoredProcedure, "Transaction_Add",
                    new SqlParameter("@folioNumber", "F100"),
                    new SqlParameter("@merchantReferenceCode", "MRC-1"),
                    new SqlParameter("@storeId", "S1"),
                    new SqlParameter("@terminalId", "T1"),
                    new SqlParameter("@clientEnvironment", null),
                    new SqlParameter("@useDcc", true),
                    new SqlParameter("@approvalCode", null),
                    new SqlParameter("@userData", "guest"),
                    new SqlParameter("@originalChipData", null),
                    new SqlParameter("@isInitialRequest", 1),
                    transPM,
                    reqPM);

                DataRow row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "Transaction_GetById",
                    new SqlParameter("@id", (long)transPM.Value));
                Assert.True((long)reqPM.Value > 0);
                Assert.Equal("F100", row["folioNumber"]);
                Assert.True((bool)row["useDcc"]);
            }
        }
    }
}
