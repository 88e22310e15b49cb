/*
 * Reads and writes rows of an OPI transaction table through stored procedures on the "FCC"
 * connection. Add sends one OpiDataRow to "Opi_Add" and returns the id that the procedure reports
 * back. Each getter runs one lookup procedure and copies the columns of the returned row into a
 * new OpiDataRow. No state is shared: every call opens and disposes its own DataAccessBase, so
 * calls can be made in any order. Getters never return null, so a caller can only tell that
 * nothing was found because the returned object's fields are left untouched.
 */
using ZENLEVIO.SiO.Common.Database;
using System;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// Holds only static methods and no fields. The same fourteen-column mapping block is repeated
    /// in all six getters, so a change to a column name or type has to be made in each of them.
    /// </summary>
    public class OpiDatabase
    {
        /// <summary>
        /// Every field of opiDataRow except id is passed as an input parameter, and the procedure
        /// supplies the new id through the output parameter. The connection is disposed when the
        /// using block ends, even if the call throws.
        /// </summary>
        public static int Add(OpiDataRow opiDataRow)
        {
            using (var db = new DataAccessBase("FCC"))
            {
                // Declared as BigInt and passed last, so after ExecuteNonQuery returns, its Value
                // holds whatever the procedure assigned to @id.
                var p_id = DataAccessBase.MakeOutputParameter("@id", System.Data.SqlDbType.BigInt);
                db.ExecuteNonQuery(System.Data.CommandType.StoredProcedure, "Opi_Add",
                    new System.Data.SqlClient.SqlParameter("@OriginalId", opiDataRow.originalId),
                    new System.Data.SqlClient.SqlParameter("@SequenceNo", opiDataRow.sequenceNo),
                    new System.Data.SqlClient.SqlParameter("@folioNumber", opiDataRow.folioNumber),
                    new System.Data.SqlClient.SqlParameter("@dateUtc", opiDataRow.dateUtc),
                    new System.Data.SqlClient.SqlParameter("@freewayRequestId", opiDataRow.freewayRequestId),
                    new System.Data.SqlClient.SqlParameter("@allowIncrAuth", opiDataRow.allowIncrAuth),
                    new System.Data.SqlClient.SqlParameter("@amount", opiDataRow.amount),
                    new System.Data.SqlClient.SqlParameter("@authorizedAmount", opiDataRow.authorizedAmount),
                    new System.Data.SqlClient.SqlParameter("@capturedAmount", opiDataRow.capturedAmount),
                    new System.Data.SqlClient.SqlParameter("@opiTransType", opiDataRow.opiTransType),
                    new System.Data.SqlClient.SqlParameter("@opiCheckInDate", opiDataRow.opiCheckInDate),
                    new System.Data.SqlClient.SqlParameter("@token", opiDataRow.token),
                    new System.Data.SqlClient.SqlParameter("@posResponse", opiDataRow.posResponse),
                    p_id
                );
                // The value goes through ToString and int.Parse, so an id wider than int fails.
                // For example, 3000000000 throws OverflowException. A DBNull value becomes an
                // empty string and throws FormatException.
                return int.Parse(p_id.Value.ToString());
            }
        }

        /// <summary>
        /// Asks "Opi_GetLastByOriginalId" for a single row matching originalid. The procedure alone
        /// decides which row counts as "last".
        /// </summary>
        public static OpiDataRow GetLastByOriginalId(int originalid)
        {
            // The object is created before the query so that a lookup with no result still returns
            // an object, with its fields untouched.
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastByOriginalId",
                    new System.Data.SqlClient.SqlParameter("@OriginalId", originalid)
                );
                // A null result means the procedure returned no row, and the mapping is skipped.
                if (vr != null)
                {
                    // The integer columns are read through ToString and int.Parse, so the column
                    // may hold any integer type whose value fits in int. A DBNull here yields an
                    // empty string and throws FormatException.
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    // ToString is used for the text columns, so a DBNull value becomes an empty
                    // string instead of throwing.
                    opiDataRow.folioNumber = vr["folioNumber"].ToString();
                    // Direct casts such as (DateTime), (bool) and (decimal) need the column to
                    // hold exactly that type. A DBNull or a different numeric type throws
                    // InvalidCastException.
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    // The (string) cast throws on a DBNull value, unlike the ToString reads used
                    // for most of the other text columns.
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            return opiDataRow;
        }

        /// <summary>
        /// Same lookup and mapping as GetLastByOriginalId, keyed by SequenceNo through
        /// "Opi_GetLastBySequenceNo".
        /// </summary>
        public static OpiDataRow GetLastBySequenceNo(int SequenceNo)
        {
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastBySequenceNo",
                    new System.Data.SqlClient.SqlParameter("@SequenceNo", SequenceNo)
                );
                // A miss leaves the returned object untouched, just as in the other getters.
                if (vr != null)
                {
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    opiDataRow.folioNumber = vr["folioNumber"].ToString();
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            return opiDataRow;
        }

        /// <summary>
        /// Looks up by originalid through "Opi_GetLastNonCaptureByOriginalId". Which rows the
        /// procedure treats as non-capture is decided inside the procedure.
        /// </summary>
        public static OpiDataRow GetLastNonCaptureByOriginalId(int originalid)
        {
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastNonCaptureByOriginalId",
                    new System.Data.SqlClient.SqlParameter("@OriginalId", originalid)
                );
                if (vr != null)
                {
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    // In this getter folioNumber is read with a (string) cast, not ToString, so a
                    // DBNull folio throws InvalidCastException here but gives an empty string in
                    // GetLastByOriginalId.
                    opiDataRow.folioNumber = (string)vr["folioNumber"];
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            return opiDataRow;
        }

        /// <summary>
        /// Matches on both folioNumber and token, which are passed to "Opi_GetLastByValues" as they
        /// are given.
        /// </summary>
        public static OpiDataRow GetLastByValues(string folioNumber, string token)
        {
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastByValues",
                    new System.Data.SqlClient.SqlParameter("@folioNumber", folioNumber),
                    new System.Data.SqlClient.SqlParameter("@token", token)
                );
                // The mapping below is the same as in GetLastByOriginalId, including ToString for
                // folioNumber.
                if (vr != null)
                {
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    opiDataRow.folioNumber = vr["folioNumber"].ToString();
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            return opiDataRow;
        }

        /// <summary>
        /// Looks up by folioNumber alone through "Opi_GetLastByFolio" and maps the row the same way
        /// as GetLastByValues.
        /// </summary>
        public static OpiDataRow Opi_GetLastByFolio(string folioNumber)
        {
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastByFolio",
                    new System.Data.SqlClient.SqlParameter("@folioNumber", folioNumber)
                );
                // As in the other getters, no row means the fields keep whatever the new
                // OpiDataRow started with.
                if (vr != null)
                {
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    opiDataRow.folioNumber = vr["folioNumber"].ToString();
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            // Returns the filled object, or the untouched one when nothing matched.
            return opiDataRow;
        }

        /// <summary>
        /// Matches on folioNumber and token through "Opi_GetLastNonCaptureByValues". Its mapping
        /// matches GetLastNonCaptureByOriginalId rather than GetLastByValues.
        /// </summary>
        public static OpiDataRow GetLastNonCaptureByValues(string folioNumber, string token)
        {
            OpiDataRow opiDataRow = new OpiDataRow();
            using (var db = new DataAccessBase("FCC"))
            {
                var vr = db.ExecuteDataRow(System.Data.CommandType.StoredProcedure, "Opi_GetLastNonCaptureByValues",
                    new System.Data.SqlClient.SqlParameter("@folioNumber", folioNumber),
                    new System.Data.SqlClient.SqlParameter("@token", token)
                );
                if (vr != null)
                {
                    opiDataRow.id = int.Parse(vr["Id"].ToString());
                    opiDataRow.originalId = int.Parse(vr["OriginalId"].ToString());
                    opiDataRow.sequenceNo = int.Parse(vr["SequenceNo"].ToString());
                    // Like GetLastNonCaptureByOriginalId, this getter casts folioNumber with
                    // (string), so a DBNull folio throws here instead of giving an empty string.
                    opiDataRow.folioNumber = (string)vr["folioNumber"];
                    opiDataRow.dateUtc = (DateTime)vr["dateUtc"];
                    opiDataRow.freewayRequestId = (string)vr["freewayRequestId"];
                    opiDataRow.allowIncrAuth = (bool)vr["allowIncrAuth"];
                    opiDataRow.amount = (decimal)vr["amount"];
                    opiDataRow.authorizedAmount = (decimal)vr["authorizedAmount"];
                    opiDataRow.capturedAmount = (decimal)vr["capturedAmount"];
                    opiDataRow.opiTransType = vr["opiTransType"].ToString();
                    opiDataRow.opiCheckInDate = vr["opiCheckInDate"].ToString();
                    opiDataRow.token = vr["token"].ToString();
                    opiDataRow.posResponse = vr["posResponse"].ToString();
                }
            }
            // Never null. Callers that need to detect a miss must check the fields of the returned
            // object.
            return opiDataRow;
        }
    }
}
