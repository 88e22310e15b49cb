/*
 * Stores and reloads payment request state in the "FCC" SQL Server database through stored
 * procedures, reading and writing a RequestStateInfo object that each public instance method
 * returns. AccessDatabaseBefore handles requests in one of two ways: it creates a transaction and
 * request for a new initial request, or it adds a request to an existing transaction and copies
 * the stored card, terminal and DCC details back into it. WriteDatabaseAfter then records the
 * outcome, OfflineAdd stores serialized request and response XML, and GetDatabaseInfo answers
 * lookups. These four methods catch exceptions into rsi.ex instead of throwing. Ids travel as
 * 20-digit zero-padded strings and are converted to and from long by ToId and GetId.
 */
using ZENLEVIO.SiO.Common.Database;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using WelsaLor;
using WelsaLor.Utilities;
using System.Collections.Generic;

namespace OperaServiceLibrary
{
    public class SqlServer : IDatabase
    {
        /// <summary>
        /// Works out transaction and request ids before processing. An initial request with no
        /// TransactionId gets a new transaction from Transaction_Add. Every other request logs a
        /// new request against an existing transaction, found by RequestId or TransactionId, and
        /// takes its stored values from that transaction's row.
        /// </summary>
        public RequestStateInfo AccessDatabaseBefore(RequestStateInfo rsi)
        {
            try
            {
                using (DataAccessBase fcc = new DataAccessBase("FCC"))
                {
                    // An initial request that already carries a TransactionId falls through to the
                    // lookup branch rather than creating a transaction.
                    if (rsi.isInitialRequest && string.IsNullOrEmpty(rsi.preq.TransactionId))
                    {
                        // These output parameters receive the BIGINT ids the procedure generates,
                        // and their values are read once ExecuteNonQuery returns.
                        SqlParameter transPM = DataAccessBase.MakeOutputParameter("@transactionId", SqlDbType.BigInt);
                        SqlParameter reqPM = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.BigInt);

                        // Only Accepted is stored as true; every other DCC state is saved as
                        // false.
                        bool useDcc = rsi.dccElected == DCCState.Accepted;

                        fcc.ExecuteNonQuery(CommandType.StoredProcedure, "Transaction_Add",
                            new SqlParameter("@folioNumber", rsi.preq.Hotel_FolioNumber),
                            new SqlParameter("@merchantReferenceCode", rsi.preq.MerchantReferenceCode),
                            new SqlParameter("@storeId", rsi.preq.StoreId),
                            new SqlParameter("@terminalId", rsi.preq.TerminalId),
                            new SqlParameter("@clientEnvironment", rsi.preq.ClientEnvironment),
                            new SqlParameter("@useDcc", useDcc),
                            new SqlParameter("@approvalCode", rsi.preq.VerbalAuthCode),
                            new SqlParameter("@userData", rsi.preq.UserData),
                            new SqlParameter("@originalChipData", rsi.preq.Pos_originalChipData),
                            new SqlParameter("@isInitialRequest", (rsi.isInitialRequest) ? 1 : 0),
                            transPM,
                            reqPM);

                        if (transPM == null || reqPM == null)
                            throw new FigaroException(ErrorCode.DatabaseAccessFailure, "Failed to create entry in database!");

                        // ToId(object) pads the returned long to 20 digits, so 1234 becomes
                        // "00000000000000001234". The same request id goes into both prsp and
                        // fccRequestId, which OfflineAdd later sends as @requestId.
                        rsi.prsp.TransactionId = ToId(transPM.Value);
                        rsi.prsp.RequestId = rsi.fccRequestId = ToId(reqPM.Value);
                    }
                    else
                    {
                        DataRow row = null;
                        // When the client supplies a RequestId, it takes precedence over
                        // TransactionId for finding the transaction.
                        if (!string.IsNullOrEmpty(rsi.preq.RequestId))
                        {
                            SqlParameter reqPM = DataAccessBase.MakeOutputParameter("@newRequestId", SqlDbType.BigInt);
                            // Adds a new request, whose id comes back in @newRequestId, and
                            // returns the transaction row for the given request id, or null if it
                            // has none.
                            row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "AddRequestAndGetByRequestId",
                                new SqlParameter("@requestId", rsi.preq.RequestId),
                                new SqlParameter("@merchantReferenceCode", rsi.preq.MerchantReferenceCode),
                                reqPM);

                            // Set before the null check, so the new request id is kept even when
                            // no transaction row comes back.
                            rsi.prsp.RequestId = rsi.fccRequestId = ToId(reqPM.Value);

                            // If the id is not a known FCC request id but parses as a long, the
                            // lookup is retried as a WPP request id.
                            if (row == null)
                            {
                                long wpReqId;
                                if (long.TryParse(rsi.preq.RequestId, out wpReqId))
                                {
                                    // This may be a WPP Request ID
                                    row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByWppRequestId",
                                        new SqlParameter("@id", wpReqId));
                                    if (row != null)
                                    {
                                        // Replace request id and get matching transaction
                                        rsi.preq.RequestId = (string)row["requestId"];
                                        // Replaces the WPP request row with its transaction row,
                                        // so the copying below reads transaction columns.
                                        // preq.RequestId has already been switched to the stored
                                        // id.
                                        row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "Transaction_GetById",
                                            new SqlParameter("@id", row["transactionId"]));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Used when no RequestId is given; ToId(string) parses TransactionId
                            // with Convert.ToInt64, so a non-numeric id throws a FormatException,
                            // which the catch below reports.
                            SqlParameter reqPM = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.BigInt);
                            row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "AddRequestAndGetByTransactionId",
                                new SqlParameter("@transactionId", ToId(rsi.preq.TransactionId)),
                                new SqlParameter("@merchantReferenceCode", rsi.preq.MerchantReferenceCode),
                                reqPM);
                            rsi.prsp.RequestId = rsi.fccRequestId = ToId(reqPM.Value);
                        }

                        // With no transaction row, a RequestId that passes IsFreewayRequestId
                        // returns rsi early with none of the stored fields copied. Otherwise the
                        // TransactionIdNotFound thrown here is re-wrapped by the catch at the end.
                        if (row == null)
                        {
                            // Hack to accept Freeway Request ID.
                            if (IsFreewayRequestId(rsi.preq.RequestId))
                                return rsi;
                            throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                string.Format("Trans ID {0} not found in the Auth DB", rsi.preq.TransactionId));
                        }

                        DataRowEx rowEx = new DataRowEx(row);

                        // The row's id column becomes the response TransactionId, padded to 20
                        // digits by ToId(object).
                        rsi.prsp.TransactionId = ToId(rowEx["id"]);

                        // The stored useDcc bit overrides whatever DCC state the incoming request
                        // had.
                        if ((bool)rowEx["useDcc"])
                            rsi.dccElected = DCCState.Accepted;
                        else
                            rsi.dccElected = DCCState.NotSupported;

                        rsi.allowIncrAuth = (bool)rowEx["allowIncrAuth"];

                        // Chip, signature and EMV tag data saved by an earlier WriteDatabaseAfter
                        // are restored onto this request.
                        rsi.treq.ChipData = (string)rowEx["chipData"];
                        rsi.sigCapData = (string)rowEx["sigData"];

                        rsi.prsp.EmvTagData = (string)rowEx["emvTagData"];

                        rsi.treq.StoreId = (string)rowEx["storeId"];
                        // Falls back to the incoming RequestId when the stored requestId is null.
                        rsi.treq.RequestId = (string)rowEx["requestId"] ?? rsi.preq.RequestId;
                        rsi.treq.TerminalId = (string)rowEx["terminalId"];
                        rsi.treq.ClientEnvironment = (string)rowEx["clientEnvironment"];

                        // The stored token column goes into CardNumber, so follow-up requests use
                        // the token rather than a card number.
                        rsi.treq.CardNumber = (string)rowEx["token"];
                        rsi.treq.ExpiryDate = (string)rowEx["expiryDate"];
                        rsi.treq.MaskedCardNumber = (string)rowEx["maskedCardNumber"];
                        rsi.treq.CardType = (string)rowEx["cardType"];

                        // Stored card data is loaded only for verbal authorisations.
                        if (rsi.isVerbalAuth)
                            rsi.cardData = (string)rowEx["cardData"];

                        // The client-supplied environment, store, terminal and folio values are
                        // overwritten with the stored ones, so later steps see the values from the
                        // original transaction.
                        rsi.preq.ClientEnvironment = rsi.treq.ClientEnvironment;
                        rsi.preq.StoreId = rsi.treq.StoreId;
                        rsi.preq.TerminalId = rsi.treq.TerminalId;
                        rsi.preq.Hotel_FolioNumber = (string)rowEx["folioNumber"];

                        rsi.isOfflineTransaction = (bool)rowEx["offlineTrans"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the TransactionIdNotFound thrown above, is reported as
                // DatabaseAccessFailure carrying the full exception text; rsi is still returned.
                rsi.ex = new FigaroException(ErrorCode.DatabaseAccessFailure, ex.ToString());
            }

            return rsi;
        }

        /// <summary>
        /// True only for a 32-character id that starts with "01Z"; such ids are let through when no
        /// transaction row matches.
        /// </summary>
        private bool IsFreewayRequestId(string requestId)
        {
            return (requestId.Length == 32) &&
                requestId.StartsWith("01Z");
        }

        /// <summary>
        /// Parses a decimal id string, leading zeros allowed, so "00000000000000001234" gives 1234.
        /// </summary>
        public static long ToId(string v)
        {
            return Convert.ToInt64(v);
        }

        /// <summary>
        /// Returns "" for null and passes a string through unchanged. A boxed long is padded to 20
        /// digits; any other boxed type fails the unboxing cast with InvalidCastException.
        /// </summary>
        public static string ToId(object v)
        {
            if (v == null)
                return "";
            else if (v is string)
                return (string)v;
            else
                return ((long)v).ToString().PadLeft(20, '0');
        }


        /// <summary>
        /// Records a request's outcome through the Update procedure and stores the procedure's tor
        /// flag in rsi.tor. The extended chip, card and token columns are sent only when
        /// updateDatabaseInfo is set.
        /// </summary>
        public RequestStateInfo WriteDatabaseAfter(RequestStateInfo rsi)
        {
            // Nothing is written for decisions R or E, or for F unless Error.WasApprovedOffline
            // reports an offline approval.
            if (rsi.prsp.Decision == "R" || rsi.prsp.Decision == "E" || (rsi.prsp.Decision == "F" && !Error.WasApprovedOffline(rsi)))
                return rsi;

            try
            {
                using (DataAccessBase fcc = new DataAccessBase("FCC"))
                {
                    // Passed as @tor, but the result is read from the tor column of the returned
                    // row rather than from this parameter.
                    SqlParameter tor = DataAccessBase.MakeOutputParameter("@tor", SqlDbType.Bit);

                    var parameters = new List<SqlParameter>() {
                        new SqlParameter("@id", ToId(rsi.prsp.TransactionId)),
                        new SqlParameter("@initialUpdate", (rsi.isInitialRequest) ? 1 : 0),
                        new SqlParameter("@merchantReferenceCode", rsi.prsp.MerchantReferenceCode),
                        new SqlParameter("@approvalCode", rsi.prsp.ApprovalCode),
                        new SqlParameter("@approvedAmount", rsi.prsp.ApprovedAmount),
                        new SqlParameter("@errorCode", Convert.ToInt32(rsi.prsp.ErrorCode)),
                        new SqlParameter("@tipAmount", rsi.preq.TipAmount),
                        tor };

                    // A ReplayWithDate request updates the request id the client sent; every other
                    // request updates the new id that AccessDatabaseBefore placed in
                    // prsp.RequestId.
                    if (!string.IsNullOrEmpty(rsi.preq.RequestId) &&
                        rsi.preq.RequestType == POSRequestType.ReplayWithDate)
                    {
                        parameters.Add(new SqlParameter("@requestId", rsi.preq.RequestId));
                    }
                    else
                    {
                        parameters.Add(new SqlParameter("@requestId", rsi.prsp.RequestId));
                    }

                    // @offlineTrans is added only for offline responses; otherwise the parameter
                    // is left out of the call.
                    if (Error.IsOfflineResponse(rsi.trsp.Decision, rsi.trsp.ErrorCode, false))
                        parameters.Add(new SqlParameter("@offlineTrans", 1));

                    if (rsi.updateDatabaseInfo)
                    {
                        // The serialized transaction request is saved only for offline responses.
                        // GetRequestInfo and GetReplayStatus deserialize it later.
                        if (Error.IsOfflineResponse(rsi.trsp.Decision, rsi.trsp.ErrorCode, false))
                            parameters.AddRange(new List<SqlParameter>() {
                            new SqlParameter("@transRequest", Serialize.SerializeToXml(rsi.treq, false)) });

                        // Chip data falls back to the POS chip data when the transaction response
                        // has none. @allowIncrAuth is the inverse of authAndCaptureOnly, and card
                        // data is stored as null for capture requests.
                        parameters.AddRange(new List<SqlParameter>() {
                            new SqlParameter("@chipData", rsi.trsp.ChipData ?? rsi.preq.Pos_chipData),
                            new SqlParameter("@originalChipData", rsi.trsp.OriginalChipData),
                            new SqlParameter("@sigData", rsi.trsp.Signature),
                            new SqlParameter("@useDcc", rsi.trsp.DccElected ? 1 : 0),
                            new SqlParameter("@allowIncrAuth", rsi.trsp.authAndCaptureOnly? 0 : 1),
                            new SqlParameter("@emvTagData", DBNull.Value),
                            new SqlParameter("@token", rsi.prsp.Token),
                            new SqlParameter("@expiryDate", rsi.prsp.ExpiryDate),
                            new SqlParameter("@maskedCardNumber", rsi.prsp.MaskedCardNumber = rsi.cn.MaskedCardNumber),
                            new SqlParameter("@cardType", rsi.prsp.CardType),
                            new SqlParameter("@cardData", (rsi.rw.IsCaptureRequest) ? null : rsi.trsp.CardData) });
                    }

                    var row = fcc.ExecuteDataRow(CommandType.StoredProcedure, "Update", parameters.ToArray());
                    rsi.tor = new DataRowEx(row).ToBool("tor");
                }
            }
            catch (Exception ex)
            {
                // The exception is stored as-is, unlike AccessDatabaseBefore, which wraps it in
                // DatabaseAccessFailure.
                rsi.ex = ex;
            }

            return rsi;
        }

        /// <summary>
        /// Dispatches on rsi.rw.req. Each lookup case throws when no row is found, and unknown
        /// request types throw NotImplementedException; all of these exceptions end up in rsi.ex.
        /// </summary>
        public RequestStateInfo GetDatabaseInfo(RequestStateInfo rsi)
        {
            try
            {
                using (DataAccessBase fcc = new DataAccessBase("FCC"))
                {
                    switch (rsi.rw.req)
                    {
                        case POSInternalRequestType.Truncate:
                            fcc.ExecuteNonQuery(CommandType.StoredProcedure, "TruncateDatabase");
                            break;

                        case POSInternalRequestType.GetUserData:
                            DataTable dtUData = fcc.ExecuteDataTable(CommandType.StoredProcedure, "GetMatchingUserData",
                                new SqlParameter("@userData", rsi.preq.UserData));
                            // Joins every matching userData value with "|", so rows "a" and "b"
                            // give "a|b"; with no matches it stays "".
                            rsi.prsp.UserData = "";
                            foreach (DataRow row in dtUData.Rows)
                            {
                                DataRowEx rowEx = new DataRowEx(row);
                                if (rsi.prsp.UserData != "")
                                    rsi.prsp.UserData += "|";
                                rsi.prsp.UserData += rowEx["userData"];
                            }
                            break;

                        case POSInternalRequestType.GetWPPRequestInfoByTransactionId:
                            DataRow transRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByTransactionId",
                                new SqlParameter("@TransactionId", GetId(rsi.preq.TransactionId)));
                            if (transRow == null) throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                string.Format("Trans ID {0} not found in the Request DB", rsi.prsp.TransactionId));
                            GetRequestInfo(transRow, rsi);
                            break;

                        case POSInternalRequestType.GetWPPRequestInfoByRequestId:
                        case POSInternalRequestType.GetPosResponse:
                        case POSInternalRequestType.ReplayPrevTransaction:
                            DataRow reqRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetTransactionInfoByRequestId",
                                new SqlParameter("@requestId", rsi.preq.RequestId));
                            if (reqRow == null) throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                string.Format("Request ID {0} not found in the Request DB", rsi.preq.RequestId));
                            // Only GetPosResponse asks GetRequestInfo to return the stored
                            // response object.
                            GetRequestInfo(reqRow, rsi, rsi.rw.req == POSInternalRequestType.GetPosResponse);
                            break;

                        case POSInternalRequestType.GetWPPRequestInfoByWPPRequestId:
                            long iid;
                            // Non-numeric ids are rejected before querying. The prsp fields are
                            // set before the throw so the caller still has a response to return.
                            if (!long.TryParse(rsi.preq.RequestId, out iid))
                            {
                                rsi.prsp.Message = string.Format("Badly formed FCC Request ID");
                                rsi.prsp.ErrorCode = "3010";
                                rsi.prsp.Decision = "R";
                                throw new FigaroException(ErrorCode.InvalidPOSRequest, "Badly formed FCC Request ID");
                            }
                            DataRow wppReqRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByWppRequestId",
                                new SqlParameter("@id", iid));
                            if (wppReqRow == null)
                            {
                                rsi.prsp.Message = string.Format("Request ID {0} not found in the Request DB", iid);
                                rsi.prsp.ErrorCode = "3005";
                                rsi.prsp.Decision = "R";
                                throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                    string.Format("Request ID {0} not found in the Request DB", rsi.prsp.RequestId));
                            }
                            GetRequestInfo(wppReqRow, rsi);
                            break;

                        // Uses the same WPP lookup but fills the response through GetReplayStatus.
                        // Both failure paths set decision E and code "3019".
                        case POSInternalRequestType.GetOfflineResponse:
                            long oid;
                            if (!long.TryParse(rsi.preq.RequestId, out oid))
                            {
                                rsi.prsp.Decision = "E";
                                rsi.prsp.ErrorCode = "3019";
                                rsi.prsp.Message = "No SAF transaction found for this request";
                                throw new FigaroException(ErrorCode.RequestIdNotFound, "Badly formed FCC Request ID");
                            }
                            DataRow offLineRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByWppRequestId",
                                new SqlParameter("@id", oid));
                            if (offLineRow == null)
                            {
                                rsi.prsp.Decision = "E";
                                rsi.prsp.ErrorCode = "3019";
                                rsi.prsp.Message = "No SAF transaction found for this request";
                                throw new FigaroException(ErrorCode.RequestIdNotFound,
                                    string.Format("Request ID {0} not found in the Request DB", rsi.prsp.RequestId));
                            }
                            GetReplayStatus(offLineRow, rsi);
                            break;

                        case POSInternalRequestType.GetWPPRequestInfoByFCCRequestId:
                            DataRow fccOrgRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByRequestId",
                                new SqlParameter("@requestId", rsi.preq.RequestId));
                            if (fccOrgRow == null) throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                string.Format("Request ID {0} not found in the Request DB", rsi.prsp.RequestId));
                            GetRequestInfo(fccOrgRow, rsi);
                            break;

                        case POSInternalRequestType.GetWPPRequestInfoByMerchantReferenceCode:
                            DataRow mrcRow = fcc.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByMerchantReferenceCode",
                                new SqlParameter("@merchantReferenceCode", rsi.preq.MerchantReferenceCode));
                            if (mrcRow == null) throw new FigaroException(ErrorCode.TransactionIdNotFound,
                                string.Format("MerchantReferenceCode {0} not found in the Request DB", rsi.prsp.MerchantReferenceCode));
                            GetRequestInfo(mrcRow, rsi);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }
            }
            catch (Exception ex)
            {
                rsi.ex = ex;
            }

            return rsi;
        }

        /// <summary>
        /// Restores the stored transaction request and card data when present. It then returns the
        /// stored POS response, or an F/"3031" failure when no response is stored or the stored one
        /// has code "3021".
        /// </summary>
        private void GetReplayStatus(DataRow row, RequestStateInfo rsi)
        {
            DataRowEx rowEx = new DataRowEx(row);
            if (!string.IsNullOrEmpty((string)rowEx["transRequest"]))
            {
                rsi.treq = Serialize.Deserialize<TransactionRequest>((string)rowEx["transRequest"], false);
                rsi.cardData = (string)rowEx["cardData"];
            }

            POSResponse posRsp = null;
            if (!string.IsNullOrEmpty((string)rowEx["posResponse"]))
            {
                posRsp = Serialize.Deserialize<POSResponse>((string)rowEx["posResponse"], false);
            }

            // Errored communication
            if (posRsp == null || posRsp.ErrorCode == "3021")
            {
                rsi.prsp.Decision = "F";
                rsi.prsp.ErrorCode = "3031";
                rsi.prsp.Message = "No successful communication with Freeway";
            }
            // Successful
            else if (posRsp != null)
            {
                // Replaces the whole prsp object, so any fields set earlier on the previous
                // response are discarded.
                rsi.prsp = posRsp;
            }
        }

        /// <summary>
        /// Only a GetPosResponse request passes getPosResponse as true. When a stored response
        /// exists it is then returned, with the row's chip and signature data. Otherwise the first
        /// branch fills the response from the row's columns and keeps only the token fields from
        /// any stored response.
        /// </summary>
        private void GetRequestInfo(DataRow row, RequestStateInfo rsi, bool getPosResponse = false)
        {
            DataRowEx rowEx = new DataRowEx(row);
            // The transaction request and card data are restored only when serialized request XML
            // was stored.
            if (!string.IsNullOrEmpty((string)rowEx["transRequest"]))
            {
                rsi.treq = Serialize.Deserialize<TransactionRequest>((string)rowEx["transRequest"], false);
                rsi.cardData = (string)rowEx["cardData"];
            }

            POSResponse posRsp = null;
            if (!string.IsNullOrEmpty((string)rowEx["posResponse"]))
            {
                posRsp = Serialize.Deserialize<POSResponse>((string)rowEx["posResponse"], false);
            }

            if (posRsp == null || !getPosResponse)
            {
                rsi.prsp.Decision = "A";
                rsi.prsp.RequestId = (string)rowEx["requestId"];
                rsi.prsp.ApprovalCode = (string)rowEx["approvalCode"];
                // The casts here assume the row's column types, such as approvedAmount as decimal.
                rsi.prsp.ApprovedAmount = (decimal)rowEx["approvedAmount"];
                // GetId(object) unboxes the long transactionId and pads it to 20 digits.
                rsi.prsp.TransactionId = GetId(rowEx["transactionId"]);
                rsi.prsp.ErrorCode = rowEx["errorCode"].ToString();
                rsi.prsp.MerchantReferenceCode = (string)rowEx["merchantReferenceCode"];
                rsi.prsp.UserData = (string)rowEx["UserData"];
                if (rowEx.HasColumn("chipData"))
                    rsi.prsp.ChipData = (string)rowEx["chipData"];
                if (rowEx.HasColumn("sigData"))
                    rsi.prsp.SigData = (string)rowEx["sigData"];
                if (posRsp != null)
                {
                    rsi.prsp.Token = posRsp.Token;
                    rsi.prsp.TokenExpiration = posRsp.TokenExpiration;
                }

                // Sim2PMSData is the row's Id padded to 20 digits, so 57 becomes eighteen zeros
                // followed by "57".
                string id = rowEx["Id"].ToString();
                rsi.prsp.Sim2PMSData = id.PadLeft(20, '0');
            }
            else
            {
                rsi.prsp = posRsp;
                rsi.prsp.ChipData = rowEx.ToString("chipData");
                rsi.prsp.SigData = rowEx.ToString("sigData");
            }

        }

        /// <summary>
        /// Saves an offline record through Offline_Add, with card data, the request type, both
        /// request and response serialized to XML, and the ids from this request. Exceptions are
        /// stored in rsi.ex.
        /// </summary>
        public RequestStateInfo OfflineAdd(RequestStateInfo rsi)
        {
            try
            {
                using (DataAccessBase fcc = new DataAccessBase("FCC"))
                {
                    // Missing chip data is filled from the original chip data before serializing,
                    // so the stored request XML includes it.
                    if (rsi.treq.ChipData == null)
                        rsi.treq.ChipData = rsi.trsp.OriginalChipData;

                    SqlParameter id = DataAccessBase.MakeOutputParameter("@id", SqlDbType.BigInt);

                    fcc.ExecuteNonQuery(CommandType.StoredProcedure, "Offline_Add",
                        new SqlParameter("@cardData", rsi.trsp.CardData),
                        new SqlParameter("@requestType", (long)rsi.preq.RequestType),
                        new SqlParameter("@transRequest", Serialize.SerializeToXml(rsi.treq, false)),
                        new SqlParameter("@errorCode", Convert.ToInt32(rsi.prsp.ErrorCode)),
                        new SqlParameter("@requestId", rsi.fccRequestId),
                        new SqlParameter("@transactionId", rsi.prsp.TransactionId),
                        new SqlParameter("@posResponse", Serialize.SerializeToXml(rsi.prsp, false)),
                        id);
                }
            }
            catch (Exception ex)
            {
                rsi.ex = ex;
            }

            return rsi;
        }


        /// <summary>
        /// Null gives "". Any other value is unboxed as a long and padded to 20 digits, so a
        /// non-long type throws InvalidCastException.
        /// </summary>
        private string GetId(object id)
        {
            if (id == null)
                return "";
            else
                return GetId((long)id);
        }

        /// <summary>
        /// A 20-character id keeps only its last 10 characters, and an id of 10 characters or fewer
        /// is parsed as is. Other lengths or non-numeric text throw InternalError; for example,
        /// "00000000000000001234" becomes "0000001234" and then 1234.
        /// </summary>
        private long GetId(string sid)
        {
            if (sid.Length == 20)
                sid = sid.Substring(10);
            else if (sid.Length > 10)
                throw new FigaroException(ErrorCode.InternalError);

            long lid;
            if (!long.TryParse(sid, out lid))
                throw new FigaroException(ErrorCode.InternalError);

            return lid;
        }

        /// <summary>
        /// Pads the decimal form to 20 characters, so 1234 gives "00000000000000001234".
        /// </summary>
        private string GetId(long id)
        {
            return id.ToString().PadLeft(20, '0');
        }
    }
}
