/*
 * Runs the GetMatchingUserData stored procedure on the "FCC" connection and returns the requestId
 * column of the resulting row, or an empty string when no row matches.
 */
using ZENLEVIO.SiO.Common.Database;
using System.Data;
using System.Data.SqlClient;

namespace OperaServiceLibrary
{
    internal class IslDatabaseAccess
    {
        public string GetRequestIDFromUserData(string userData)
        {
            DataRow dr;
            using (DataAccessBase da = new DataAccessBase("FCC"))
            {
                dr = da.ExecuteDataRow(CommandType.StoredProcedure, "GetMatchingUserData",
                    new SqlParameter[] { new SqlParameter("@userData", userData) });
            }
            if (dr == null)
            {
                return string.Empty;
            }
            return (string)dr["requestId"];
        }
    }
}
