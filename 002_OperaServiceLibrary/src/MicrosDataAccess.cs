/*
 * Stores and reads card transactions through stored procedures, opening a new DataAccessBase on
 * the "SYTATO" connection for each call and disposing it when the call ends. SaveMicrosTransaction
 * writes one row from any IMicrosTransactionData, such as an approved IslPay2Request. The three
 * lookups turn rows back into read-only MicrosFields. The two SetStatus overloads change the
 * batched status of the row named by a request ID. Lookups with no matching row return null,
 * including the one that otherwise returns an array.
 */
using System.Data;
using System.Data.SqlClient;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    class MicrosDataAccess
    {
        public void SaveMicrosTransaction( IMicrosTransactionData fields )
        {
            // The using block disposes the data access object even when the procedure throws.
            using ( ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase( "SYTATO" ) )
            {
                SqlParameter parmStoreID = new SqlParameter( "@storeID", fields.MerchantId );
                SqlParameter parmRvc = new SqlParameter( "@rvc", fields.RevenueCenterNumber );
                SqlParameter parmAuthCode = new SqlParameter( "@authcode", fields.AuthCode );
                SqlParameter parmAuthAmount = new SqlParameter( "@authamount", fields.Authamount );
                // Stored without leading zeros, the form BX_REQ and CA_REQ look it up by.
                SqlParameter parmCheckNum = new SqlParameter( "@checknum", fields.CheckNumber?.TrimStart( '0' ) );
                SqlParameter parmJsToken = new SqlParameter( "@jsToken", fields.MicrosTokenCardNumber );
                SqlParameter parmExpDate = new SqlParameter( "@expDate", fields.ExpDate );
                SqlParameter parmLast4 = new SqlParameter( "@Last4", fields.Last4);
                SqlParameter parmRequestId = new SqlParameter( "@requestID", fields.RequestID );
                // FloorLimit yields -2 for unparsable text, written as fixed-point text that
                // MicrosFields.FloorLimit parses back to -2.
                SqlParameter parmFloorLimit = new SqlParameter( "@floorLimit", fields.FloorLimit.ToString("F") );

                da.ExecuteNonQuery( CommandType.StoredProcedure, "Add_MicrosTransaction",
                    new SqlParameter[] { parmStoreID, parmRvc, parmAuthCode, parmAuthAmount, parmCheckNum, parmJsToken, parmExpDate, parmLast4, parmRequestId, parmFloorLimit } );
            }
        }

        public IMicrosTransactionData GetExistingTransaction( IMicrosTransactionData fields )
        {
            using ( ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase( "SYTATO" ) )
            {
                SqlParameter parmStoreID = new SqlParameter( "@storeID", fields.MerchantId );
                SqlParameter parmAuthCode = new SqlParameter( "@authcode", fields.AuthCode );
                SqlParameter parmAuthAmount = new SqlParameter( "@authamount", fields.Authamount );
                // Unlike the save, the check number is passed as given, leading zeros included.
                SqlParameter parmCheckNum = new SqlParameter( "@checknum", fields.CheckNumber );
                SqlParameter parmJsToken = new SqlParameter( "@Token", fields.MicrosTokenCardNumber );
                SqlParameter parmLast4 = new SqlParameter( "@Last4", fields.Last4);

                // Parameters bind to the procedure by name, so the array order, which differs from
                // the declaration order, does not matter.
                DataTable results = da.ExecuteDataTable( CommandType.StoredProcedure, "Get_MicrosTransaction",
                    new SqlParameter[] { parmStoreID, parmCheckNum, parmLast4, parmAuthAmount, parmAuthCode, parmJsToken } );
                if ( results.Rows.Count == 0 )
                {
                    return null;
                }
                // Only the first row is used when several match.
                DataRow row = results.Rows[0];
                // Each cast needs a non-null value of exactly that type: the text columns must
                // hold strings, and BatchedStatus must be a byte (a SQL tinyint) for the unboxing
                // to succeed.
                return new MicrosFields( 
                    (string)row["storeId"], 
                    (string)row["rvc"], 
                    (string)row["authcode"], 
                    (string)row["authamount"], 
                    (string)row["checknum"], 
                    (string)row["jsToken"], 
                    (string)row["requestID"],
                    (string)row["floorlimit"],
                    (byte)row["BatchedStatus"]
                    );
            }
        }

        /// <summary>
        /// Returns every row for the store, check number and token in the order the procedure gives
        /// them; no match gives null rather than an empty array.
        /// </summary>
        public IMicrosTransactionData[] GetAllExistingTransactionByJSToken_MerchantID_CheckNumber( IMicrosTransactionData fields )
        {
            using ( ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase( "SYTATO" ) )
            {
                SqlParameter parmStoreID = new SqlParameter( "@storeID", fields.MerchantId );
                SqlParameter parmCheckNum = new SqlParameter( "@checknum", fields.CheckNumber );
                SqlParameter parmJsToken = new SqlParameter( "@jsToken", fields.MicrosTokenCardNumber );

                DataTable results = da.ExecuteDataTable( CommandType.StoredProcedure, "Get_MicrosTransactionJSTokenStoreIDCheck",
                    new SqlParameter[] { parmStoreID, parmCheckNum, parmJsToken } );
                if ( results.Rows.Count == 0 )
                {
                    return null;
                }
                var lst = new System.Collections.Generic.List<IMicrosTransactionData>();
                foreach ( DataRow row in results.Rows ) 
                {
                    lst.Add (new MicrosFields (
                        (string) row["storeId"],
                        (string) row["rvc"],
                        (string) row["authcode"],
                        (string) row["authamount"],
                        (string) row["checknum"],
                        (string) row["jsToken"],
                        (string) row["requestID"],
                        (string) row["floorlimit"],
                        (byte)row["BatchedStatus"]
                        ));
                }
                return lst.ToArray ();
            }
        }

        /// <summary>
        /// Writes the object's BatchStatus against its RequestID, so for an IslPay2Request both
        /// values depend on posResponse_member having been set.
        /// </summary>
        public void SetStatus( IMicrosTransactionData fields )
        {
            using ( ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase( "SYTATO" ) )
            {
                SqlParameter parmRequestID = new SqlParameter( "@requestID", fields.RequestID );
                SqlParameter parmBatchStatus = new SqlParameter("@batched", fields.BatchStatus );
                da.ExecuteNonQuery( 
                    CommandType.StoredProcedure, 
                    "Batched_MicrosTransaction",
                    new SqlParameter[] { parmRequestID, parmBatchStatus } );

            }

        }
        /// <summary>
        /// Same update for a known request ID, used to mark an earlier transaction without having
        /// its data.
        /// </summary>
        public void SetStatus(string requestID, BatchedStatus status)
        {
            using (ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase("SYTATO"))
            {
                SqlParameter parmRequestID = new SqlParameter("@requestID", requestID);
                SqlParameter parmBatchStatus = new SqlParameter("@batched", status);
                da.ExecuteNonQuery(
                    CommandType.StoredProcedure,
                    "Batched_MicrosTransaction",
                    new SqlParameter[] { parmRequestID, parmBatchStatus });

            }

        }

        /// <summary>
        /// Gets Micros value based on the Request id
        /// </summary>
        /// <param name="requestID"></param>
        /// <returns></returns>
        public IMicrosTransactionData GetMicrosTransactionByRequestID(string requestID)
        {
            using (ZENLEVIO.SiO.Common.Database.DataAccessBase da = new ZENLEVIO.SiO.Common.Database.DataAccessBase("SYTATO"))
            {
                SqlParameter parmRequestID = new SqlParameter("@requestID", requestID);

                DataTable results = da.ExecuteDataTable(
                    CommandType.StoredProcedure,
                    "Get_MicrosTransactionByRequestID",
                    new SqlParameter[] { parmRequestID });

                if (results.Rows.Count == 0)
                {
                    return null;
                }

                DataRow row = results.Rows[0];
                return new MicrosFields(
                    (string)row["storeId"],
                    (string)row["rvc"],
                    (string)row["authcode"],
                    (string)row["authamount"],
                    (string)row["checknum"],
                    (string)row["jsToken"],
                    (string)row["requestID"],
                    (string)row["floorlimit"],
                    (byte)row["BatchedStatus"]
                    );
            }

        }

        /// <summary>
        /// Read-only snapshot of one row; most members are explicit interface implementations,
        /// reachable only through IMicrosTransactionData.
        /// </summary>
        class MicrosFields : IMicrosTransactionData
        {
            private string _storeID, _rvc, _authCode, _authAmount, _checkNum, _jstoken, _expDate;
            private int _options;
            private string _requestID, _transactionID;
            private string _floorLimit;
            private int _batched;

            #region IMicrosTransactionData Members

            string IMicrosTransactionData.MerchantId { get { return _storeID; } }

            string IMicrosTransactionData.RevenueCenterNumber { get { return _rvc; } }

            string IMicrosTransactionData.AuthCode { get { return _authCode; } }

            string IMicrosTransactionData.Authamount { get { return _authAmount; } }

            string IMicrosTransactionData.MicrosTokenCardNumber { get { return _jstoken; } }

            string IMicrosTransactionData.RequestID { get { return _requestID; } }

            BatchedStatus IMicrosTransactionData.BatchStatus
            {
                get
                {
                    // Casts the stored number back to BatchedStatus.
                    return (BatchedStatus)_batched;
                }
            }

            string IMicrosTransactionData.CheckNumber { get { return _checkNum; } }

            public string Last4 { get { return CAPMSUtilities.ExtractLast4CharactersFromAString( _jstoken ); } }

            public string ExpDate
            {
                get { return _expDate; }
            }

            /// <summary>
            /// Parses the stored text on each read; null or unparsable text gives -2, matching
            /// IslPay2Request.FloorLimit.
            /// </summary>
            public decimal FloorLimit
            {
                get
                {
                    try { return decimal.Parse( _floorLimit ); }
                    catch { return -2M; }
                }
            }

            #endregion

            /// <summary>
            /// The batched byte arrives widened to int and is kept as is until BatchStatus casts
            /// it.
            /// </summary>
            public MicrosFields( string storeID, string rvc, string authcode, string authamount, string checkNum, string jstoken, string requestID, string floorLimit, int batched )
            {
                _storeID = storeID;
                _rvc = rvc;
                _authCode = authcode;
                _authAmount = authamount;
                _checkNum = checkNum;
                _jstoken = jstoken;
                _requestID = requestID;
                _batched = batched;
                _floorLimit = floorLimit;
            }
        }
    }

}
