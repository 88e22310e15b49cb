/*
 * Saves POS responses in SQL and looks them up again so that a repeated request can be answered
 * with its first result. Both operations reduce the store id, rvc, time, date and hashed strings
 * to the same five parameters and call stored procedures on the "FCC" connection. TrackDups stores
 * the response as XML and CheckDup deserializes that XML back into a POSResponse.
 */
using System.Data;
using System.Data.SqlClient;
using WelsaLor;
using ZENLEVIO.SiO.Common.Database;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    class SQLDupChecker : IDupChecker
    {
		public const string ConfigName = "SQL";

        POSResponse IDupChecker.CheckDup(string storeID, string rvc, string tranTime, string tranDate, string[] hashStrings)
        {
			// An rvc, time or date that is not numeric becomes 0, so such requests are still
			// checked but share the 0 key value.
			int rvcValue = TryParseInt(rvc);
			int timeValue = TryParseInt(tranTime);
			int dateValue = TryParseInt(tranDate);

            using (DataAccessBase da = new DataAccessBase("FCC"))
            {
				// create the hash for this set of strings
				int hash = DupCheckFactory.CreateHash(hashStrings);

				SqlParameter p1 = new SqlParameter("@storeID", storeID);
				SqlParameter p2 = new SqlParameter("@rvc", rvcValue);
				SqlParameter p3 = new SqlParameter("@trantime", timeValue);
				SqlParameter p4 = new SqlParameter("@trandate", dateValue);
				SqlParameter p5 = new SqlParameter("@hash", hash);

                string sql = "[Get_TransactionResultTracking]";
                DataRow dr = da.ExecuteDataRow(CommandType.StoredProcedure, sql, new SqlParameter[] {p1, p2, p3, p4, p5});

                // No row means no earlier response, and null is returned, as the no-op checker
                // does.
                if (dr != null)
                {
                    // Holds the XML that TrackDups wrote.
                    string result = (string)dr["result"];
                    return Serialize.Deserialize<POSResponse>(result, false);
                }
            }
            return null;
        }

        void IDupChecker.TrackDups(string storeID, string rvc, string tranTime, string tranDate, string[] hashStrings, POSResponse response)
        {
			int rvcValue = TryParseInt(rvc);
			int timeValue = TryParseInt(tranTime);
			int dateValue = TryParseInt(tranDate);

            using (DataAccessBase da = new DataAccessBase("FCC"))
			{
				// create the hash for this set of strings
				int hash = DupCheckFactory.CreateHash(hashStrings);
				
				SqlParameter p1 = new SqlParameter("@storeID", storeID);
				SqlParameter p2 = new SqlParameter("@rvc", rvcValue);
				SqlParameter p3 = new SqlParameter("@trantime", timeValue);
				SqlParameter p4 = new SqlParameter("@trandate", dateValue);
				SqlParameter p5 = new SqlParameter("@hash", hash);
				// The response is stored as XML, the same form CheckDup deserializes.
				SqlParameter p6 = new SqlParameter("@result", Serialize.SerializeToXml(response, false));

                string sql = "Add_TransactionResultTracking";
                da.ExecuteNonQuery(CommandType.StoredProcedure, sql, new SqlParameter[] { p1, p2, p3, p4, p5, p6 });
            }
        }

		/// <summary>
		/// Returns 0 for null, empty or non-numeric text and for values outside the int range;
		/// "12a" gives 0.
		/// </summary>
		private static int TryParseInt(string value)
		{
			int returnValue;
			if (!int.TryParse(value, out returnValue))
			{
				returnValue = 0;
			}

			return returnValue;
		}
    }
}
