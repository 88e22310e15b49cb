/*
 * Turns POS payment requests into gateway or lane-device transactions, turns the results back into
 * POS responses, and runs the offline store-and-forward replay passes. RunRequest(POSRequest, ctx)
 * logs a masked copy and sets up the per-call objects. The core RunRequest then fills the instance
 * field rsi in MakeRequestStateInfo and sends a special request to its handler, or a transaction
 * to RunFreewayRequest or RunSynolixRequest. It builds rsi.prsp in MakeResponse, with database
 * reads before and writes after. Nearly every private method reads and writes rsi, so
 * MakeRequestStateInfo must run before MakeRequest or MakeResponse. The static offlineState,
 * database and configuration values are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using WelsaLor;
using WelsaLor.SynolixConn;
using WelsaLor.Utilities;
using WelsaLor.Util;

using Freeway.Clients.SoapWebReference;

namespace OperaServiceLibrary {
	using global::Freeway.Clients;
	using global::MsrLib;

	using OperaServiceLibrary.SyroLix;
	using OperaServiceLibrary.ReceiptData;

	using ZENLEVIO.SiO.Common.Database;

    using MsrLib.Logging;

    public class RequestProcessor {

		private FigaroRequestPerfCounterHelper perfmon;

		/// <summary>
		/// Shared by every instance in the process. GoOnline and GoOffline set userOffline, and
		/// replay and CardStor results set realOffline. MakeRequestStateInfo clears verbalOffline
		/// at the start of each request and sets it again for verbal authorizations.
		/// </summary>
		internal static OfflineState offlineState = new OfflineState();

		/// <summary>
		/// Static hook used by ForceReplayOffline, which calls ReplayNow on it. It has to be
		/// assigned before that request arrives, or the call throws a NullReferenceException.
		/// </summary>
		public static ISafControl _safControl;

		private FigaroFreewayDispatcher freewayDispatcher;
		private static readonly IConfigProvider configProvider = new AppSettingsConfigProvider();
		private static readonly FigaroReceiptSettings figaroReceiptSettings = new FigaroReceiptSettings();
		/// <summary>
		/// Built once when the type initializes. With an empty freewayServer setting, the URL is
		/// only the relative path starting at /CardStor.
		/// </summary>
		private static string cardstorUrl = ConfigurationManagerEx.GetStringSetting("freewayServer", "") + "/CardStor/CardStorService.asmx";
		/// <summary>
		/// Passed to SubmitTransactionRequest on lane connections; it is 110 when the clientTimeout
		/// setting is absent.
		/// </summary>
		private static int clientTimeout = ConfigurationManagerEx.GetIntSetting("clientTimeout", 110);

		private const char emvSep = (char)0x7c; // '|'

		/// <summary>
		/// Each new FigaroFreewayDispatcher wraps this one provider in a fresh ConfigHelper.
		/// </summary>
		private BasicConfigProvider freewayConfigProvider = new BasicConfigProvider(null);


		/// <summary>
		/// Mutable state of the request being processed, read and written by almost every private
		/// method. The replay daemons replace it for every table row and carry over only the log
		/// entry, so values from one row do not reach the next.
		/// </summary>
		private RequestStateInfo rsi;

		/// <summary>
		/// Lane connection registry used by GetSynolixConnection. GetAllowDcc skips the DCC inquiry
		/// while it is null, but the other lane paths dereference it directly.
		/// </summary>
		public static SynolixConnectionManager connMgr { get; set; }

		/// <summary>
		/// Static, so one instance is shared by all RequestProcessor objects; the POS entry point
		/// replaces it with a new SqlServer on every call.
		/// </summary>
		private static IDatabase database = new SqlServer();

		public static Logger logger;

		/// <summary>
		/// Age in days after which ReplayOfflineDeclines prunes a declined row instead of replaying
		/// it. ReplayOffline also treats 0 as "finalize every row on its first pass".
		/// </summary>
		private static int declineDays = ConfigurationManagerEx.GetIntSetting("offlineDeclinePurgeAge", 10);
		/// <summary>
		/// Days after which ReplayOffline stops retrying a non-approved offline row and records its
		/// final outcome.
		/// </summary>
		private static int offlineFailurePurgeAge = ConfigurationManagerEx.GetIntSetting("offlineFailurePurgeAge", 2);
		/// <summary>
		/// Days of history kept by PruneOldEntries. With 90, the cutoff passed for deletion is
		/// UtcNow minus 90 days.
		/// </summary>
		private static int databasePurgeAge = ConfigurationManagerEx.GetIntSetting("databasePurgeAge", 90);
		/// <summary>
		/// Days of log history kept, handed to Log_DeleteBeforeDate the same way.
		/// </summary>
		private static int databaseLogPurgeAge = ConfigurationManagerEx.GetIntSetting("databaseLogPurgeAge", 90);

		/// <summary>
		/// When true, ReplayOfflineDeclines still prunes rows older than declineDays but no longer
		/// resubmits the younger ones.
		/// </summary>
		public bool RejectedTransactionReplayDisabled;
        private HttpRequestContext context;

        /// <summary>
        /// Subclass hook. When it returns false, SanityCheckRequest puts the
        /// CustomSanityCheckResponce result into rsi.prsp and still returns true.
        /// </summary>
        protected virtual bool CustomSanityCheck() {
			return true;
		}

		public virtual POSResponse CustomSanityCheckResponce() {
			return null;
		}

		/// <summary>
		/// Picks the floor limit for one request: the POSRequest's own FloorLimit when present,
		/// otherwise the configured FloorLimit. Two request values are remapped only when
		/// useBrokenFloorLimitCheck is on: 0.00 becomes the configured limit and -1.00 becomes
		/// decimal.MaxValue, which no charge can exceed. Without that flag a request limit of 0.00
		/// stays 0.00, so in ProcessOfflineResponse any positive charge is declined offline.
		/// </summary>
		public static decimal CurrentFloorLimit(RequestStateInfo rsi) {  
			if (rsi.preq.FloorLimit.HasValue) {

				decimal d = rsi.preq.FloorLimit.Value;
				if (UseBrokenFloorLimitCheck) {
					if (d == 0.00M)
						return FloorLimit;
					if (d == -1.00M)
						return decimal.MaxValue;
				}
				return d;
			} else
				return FloorLimit;
		}

		/// <summary>
		/// Relies on enum order. Every TransactionType at or after Tor, and every refund, skips the
		/// offline floor-limit check, so inserting members before Tor in that enum changes which
		/// types are checked.
		/// </summary>
		public static bool TransactionRequiresFloorLimitCheck(RequestStateInfo rsi) {
			if (rsi.treq.TransactionType >= TransactionType.Tor)
				return false;
			else if (rsi.treq.TransactionMode == TransactionMode.Refund)
				return false;
			else
				return true;
		}

		public static System.Version Version {
			get {
				return AssemblyInfo.Version;
			}
		}

		/// <summary>
		/// Recomputed on each read from the main module of the running process; a module named
		/// Host.exe gives Host. MakeRequest and RunEodRequest send it as the client application
		/// name.
		/// </summary>
		public static string ProductName {
			get {
				var module = System.Diagnostics.Process.GetCurrentProcess().MainModule;
				return System.IO.Path.GetFileNameWithoutExtension(module.ModuleName);
			}
		}

		public static decimal FloorLimit { get; set; }

		private static bool UseBrokenFloorLimitCheck { get; set; }

		/// <summary>
		/// Loads the floor-limit settings once per process. A negative floorLimit setting is
		/// replaced by decimal.MaxValue when useBrokenFloorLimitCheck is on, otherwise by 0.00; so
		/// -5 with the flag off becomes 0.00.
		/// </summary>
		static RequestProcessor() {
			UseBrokenFloorLimitCheck = ConfigurationManagerEx.GetBooleanSetting("useBrokenFloorLimitCheck", false);
			FloorLimit = ConfigurationManagerEx.GetDecimalSetting("floorLimit", 0.00M);
			if (FloorLimit < 0.00M) {
				FloorLimit = UseBrokenFloorLimitCheck ? decimal.MaxValue : 0.00M;
			}
		}

		/// <summary>
		/// The stored context supplies the log entry for rsi in the POS path and for the messages
		/// written by ProcessOfflineResponse.
		/// </summary>
		public RequestProcessor(HttpRequestContext context) {
			this.context = context;
		}

		/// <summary>
		/// Dispatches on the runtime type of the request object. A RequestMessage goes to the
		/// adapter overload with the context's log entry; any other type yields null.
		/// </summary>
		internal object RunRequest(object preq, HttpRequestContext ctx) {
			if (preq is POSRequest)
				return RunRequest((POSRequest)preq, ctx);
			else if (preq is RequestMessage)
				return RunRequest((RequestMessage)preq, ctx.entry);
			else return null;
		}


		/// <summary>
		/// Entry point for a POS request. A missing RequestGuid is generated so the response can
		/// echo it. Logging uses a clone in which PIN block, PIN KSN, track 2 (via
		/// ScrubCardNumberFromTrack2) and gift-card numbers are replaced, so the original preq
		/// keeps its real values for processing. The dispatcher and database are rebuilt before the
		/// core RunRequest runs. The response is logged through a masked clone, and the caller
		/// receives the unmasked one.
		/// </summary>
		internal POSResponse RunRequest(POSRequest preq, HttpRequestContext ctx) {
            if (!preq.RequestGuid.HasValue)
                preq.RequestGuid = Guid.NewGuid();

            POSRequest ntReq = ObjectCopier.Clone(preq);
            if (!String.IsNullOrEmpty(ntReq.pinBlock))
            {
                ntReq.pinBlock = "MaskedForSecurity";
            }
            if (!String.IsNullOrEmpty(ntReq.pinKSN))
            {
                ntReq.pinKSN = "MaskedForSecurity";
            }
            if (!String.IsNullOrEmpty(ntReq.Pos_track2))
            {
                ntReq.Pos_track2 = Utilities.ScrubCardNumberFromTrack2(ntReq.Pos_track2);
            }

            if (ntReq.CardType == "gc" && !String.IsNullOrEmpty(ntReq.CardNumber))
            {
                ntReq.CardNumber = "MaskedForSecurity";
            }

            Utilities.LogRequest(ctx.entry, ntReq);
			// Registers POSRequestWriteError so that a failure while writing the reply still logs
			// the request and the response.
			ctx.OnWriteError += new WriteErrorCallback(POSRequestWriteError);
			perfmon = (FigaroRequestPerfCounterHelper)ctx.ContextData;
            // Fresh state for this call, tied to the constructor's context entry rather than
            // ctx.entry.
            rsi = new RequestStateInfo() { entry = context.entry };
			freewayDispatcher = new FigaroFreewayDispatcher(new ConfigHelper(freewayConfigProvider), logger, context.entry);
            database = new SqlServer();
			POSResponse rsp = RunRequest(preq);
            rsp.RequestGuid = preq.RequestGuid;
            Utilities.LogResponse(ctx.entry, MaskSensitiveData(rsp));
			return rsp;
		}

		/// <summary>
		/// Write-error callback; each argument may arrive as an object or as serialized XML. For
		/// response text, everything before the &lt;POSResponse&gt; tag is dropped before
		/// deserializing. If the tag is absent, IndexOf gives -1 and Substring throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private void POSRequestWriteError(object oreq, object orsp) {
			POSRequest req = oreq as POSRequest;
			if (req == null) {
				req = Serialize.Deserialize<POSRequest>((string)oreq);
			}

			POSResponse rsp = orsp as POSResponse;
			if (rsp == null) {
				string xml = (string)orsp;
				int idx = xml.IndexOf("<POSResponse>");  // exception details prepended to XML, we can't deserialize that
				xml = xml.Substring(idx);
				rsp = Serialize.Deserialize<POSResponse>(xml);
			}

            // The request is cloned, and its PIN block, PIN KSN and track 2 are replaced before
            // logging; the response is logged as received.
            var ntReq = ObjectCopier.Clone(req);
            if (!String.IsNullOrEmpty(ntReq.pinBlock))
            {
                ntReq.pinBlock = "MaskedForSecurity";
            }
            if (!String.IsNullOrEmpty(ntReq.pinKSN))
            {
                ntReq.pinKSN = "MaskedForSecurity";
            }
            if (!String.IsNullOrEmpty(ntReq.Pos_track2))
            {
                ntReq.Pos_track2 = Utilities.ScrubCardNumberFromTrack2(ntReq.Pos_track2);
            }

            Utilities.LogRequest(context.entry, ntReq);
			Utilities.LogResponse(context.entry, rsp);
		}


		#region Main Processing

		/// <summary>
		/// Core pipeline for one POS request: build rsi and run special requests directly.
		/// Otherwise it reads database info, runs the sanity check and the transaction, converts
		/// the response, writes database info, optionally reverses, and stores offline approvals.
		/// Any exception, including one stored in rsi.ex and rethrown, is logged and turned into an
		/// error response by Error.Response.
		/// </summary>
		internal POSResponse RunRequest(POSRequest preq) {
			try {
				MakeRequestStateInfo(preq);
				// Special requests return here, so they skip the database reads and writes, the
				// sanity check and the offline storage below.
				if (rsi.rw.IsSpecialRequest)
					return RunSpecialRequest();

				//	set up info from database access, if any
				database.AccessDatabaseBefore(rsi);
				// Any exception that AccessDatabaseBefore left in rsi.ex is rethrown here, before
				// any transaction is sent.
				ThrowIfException();

				//	sanity check the request
				if (SanityCheckRequest()) {
                    // Taken only when SAF is enabled, the request is a follow-up, and its
                    // RequestId already has a row in the offline table. The follow-up is then
                    // stored offline with a locally built accept instead of being sent anywhere.
                    if (!StringEx.ToBool(rsi.preq.DisableSAF, false) && rsi.rw.IsFreewayFollowupRequest && IsTransactionInOfflineTable(rsi.preq.RequestId)) {
                        // We already know the follow-up should be applied to this transaction, because it's in the
                        // offline table.  To avoid exposing an incomplete->approved transaction without an o->c as well
                        // (on a follow-up with offline transactions); let it go into the table, and be approved later.
                        rsi.treq = MakeRequest(rsi.rw);
                        database.OfflineAdd(rsi);
                        rsi.trsp = new TransactionResponse { Decision = "A", ErrorCode = "100", RequestId = rsi.preq.RequestId };
                    } else if (rsi.isFreewayRequest)
                        RunFreewayRequest();
                    else
                        RunSynolixRequest(rsi.rw);

                    //	process response
                    MakeResponse();
				}

				//	write any database info
				rsi.updateDatabaseInfo = rsi.isInitialRequest;
				// Database info is rewritten only for initial requests. A write failure is
				// rethrown with voidTransaction true, so the transaction just sent is reversed
				// before the error response is returned. A set rsi.tor flag likewise sends a
				// reversal after a successful write.
				database.WriteDatabaseAfter(rsi);
				ThrowIfException(true);

				//	send forced reversal if necessary
				if (rsi.tor)
					VoidTransaction();

				//	place approved offline transactions in the database
				if (!StringEx.ToBool(rsi.preq.DisableSAF, false) && Error.WasApprovedOffline(rsi)) {
					rsi.treq.UseDcc = false;
					database.OfflineAdd(rsi);
					rsi.prsp.RequestId = rsi.fccRequestId;
				}

				// Error.Response receives the finished rsi.prsp here; the catch below passes it
				// the exception instead.
				return Error.Response(rsi.prsp);
			} catch (Exception e) {
				rsi.entry.LogMessage(e);
				return Error.Response(e);
			}
		}


        /// <summary>
        /// Returns false for a null id without touching the database. Otherwise one
        /// stored-procedure call on a new FCC connection decides, and any returned row means true.
        /// </summary>
        private bool IsTransactionInOfflineTable(string requestID)
        {
            if (requestID == null) return false;
			using (var da = new DataAccessBase("FCC")) {

				var row = da.ExecuteDataRow(CommandType.StoredProcedure, "GetOfflineTransactionByID", 
					new SqlParameter("@requestID", requestID));
				
				return (row != null);				
			}
        }

        private void ThrowIfException(bool voidTransaction = false) {
			ThrowIfException(null, voidTransaction);
		}

		/// <summary>
		/// Does nothing when rsi.ex is null. Otherwise it optionally reverses the transaction
		/// through VoidTransaction first, then throws the stored exception; the parameterless
		/// overload uses the current rsi.
		/// </summary>
		private void ThrowIfException(RequestStateInfo rsi, bool voidTransaction = false) {
			if (rsi == null)
				rsi = this.rsi;
			if (rsi.ex == null)
				return;
			if (voidTransaction)
				VoidTransaction();
			throw rsi.ex;
		}

		/// <summary>
		/// Database-backed requests are routed first; then the internal request type picks a
		/// handler. An unlisted type throws NotImplementedException, which the core RunRequest
		/// turns into an error response.
		/// </summary>
		private POSResponse RunSpecialRequest() {
			if (rsi.rw.IsDatabaseRequest)
				return RunDatabaseRequest();

			switch (rsi.rw.req) {
				case POSInternalRequestType.Heartbeat:
					return AcceptResponse("HEARTBEAT");
				
				case POSInternalRequestType.CreateTokenOnly:
					return RunCardStorRequest(POSInternalRequestType.CreateTokenOnly);

				case POSInternalRequestType.RefreshTokenAndReturnType:
					return RunCardStorRequest(POSInternalRequestType.RefreshTokenAndReturnType);

				case POSInternalRequestType.UpdateTokenAndReturnType:
					return RunCardStorRequest(POSInternalRequestType.UpdateTokenAndReturnType);

				case POSInternalRequestType.Eod:
					return RunEodRequest();

				case POSInternalRequestType.Query:
					return RunQueryRequest();

                case POSInternalRequestType.ReplayStatusQuery:
                    return RunGetReplayStatus();

                case POSInternalRequestType.ForceReplayOffline:
                    return ForceReplayOffline();

				case POSInternalRequestType.ReplayOffline:
					return ReplayOffline();

				case POSInternalRequestType.ReplayOfflineDeclines:
					return ReplayOfflineDeclines();

				// The flag lives in the static offlineState, so each switch applies to every later
				// request in the process until changed again.
				case POSInternalRequestType.GoOnline:
					offlineState.userOffline = false;
					return AcceptResponse("GoOnline");

				case POSInternalRequestType.GoOffline:
					offlineState.userOffline = true;
					return AcceptResponse("GoOffline");

				case POSInternalRequestType.Followup:
					return RunFollowupRequest();

                case POSInternalRequestType.DccRateLookupRequest:
                    return RunDccRateLookupRequest();

                case POSInternalRequestType.Cancel:
					return RunCancelRequest();

                case POSInternalRequestType.RequestSignature:
                    return RunSignatureRequest();

                case POSInternalRequestType.ForceDeviceUpdate:
                    return ForceDeviceUpdate();

                case POSInternalRequestType.CardRead:
                    return RunCardStorRequest(POSInternalRequestType.CardRead);

                // The POS gets a fixed accept with message Abort. Abort's own return value is not
                // used, but an exception thrown by Abort still propagates.
                case POSInternalRequestType.Abort:
                    Abort();
                    return AcceptResponse("Abort");

				default:
					throw new NotImplementedException();
			}
		}

        /// <summary>
        /// Asks the SAF control to replay now and answers with an empty POSResponse, whatever the
        /// replay does.
        /// </summary>
        private POSResponse ForceReplayOffline() {
            _safControl.ReplayNow();
            return new POSResponse { };
        }

        /// <summary>
        /// Builds a DCC-only RequestMessage. The BIN is the first six characters of CardNumber, so
        /// a null or shorter card number throws, and the core RunRequest turns that into an error
        /// response. A missing ChargeAmount becomes an empty amount string, since a null nullable
        /// prints as empty.
        /// </summary>
        private POSResponse RunDccRateLookupRequest() {
            RequestMessage freewayMsg = new RequestMessage {
                storeId = rsi.preq.StoreId,
                terminalId = rsi.preq.TerminalId,
                clientEnvironment = rsi.preq.ClientEnvironment,
                dccService = new DccService() {
                    run = "true",
                    bin = rsi.preq.CardNumber.Substring(0,6),
                    amount = rsi.preq.ChargeAmount.ToString()
                }
            };

            var rsp = freewayDispatcher.RunFreewayRequest(freewayMsg, false);
            var rtrn = ReplyMessageToPosResponse(rsp);

            // Add DCC specific fields
            rtrn.Margin = rsp.dccReply.margin;
            rtrn.ForeignAmount = rsp.dccReply.foreignAmount;
            rtrn.ForeignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
            rtrn.ExchangeRate = rsp.dccReply.rate;
            rtrn.RateLifetime = rsp.dccReply.rateLifetime;
            rtrn.RateSource = rsp.dccReply.rateSource;

            return rtrn;
        }

        /// <summary>
        /// MakeRequest turns this type into a TransactionRequest carrying only GetSignature and
        /// LaneId for the lane device; MakeResponse then fills rsi.prsp from the reply.
        /// </summary>
        private POSResponse RunSignatureRequest() {
            RunSynolixRequest(rsi.rw);
            MakeResponse();

            return rsi.prsp;
        }

        /// <summary>
        /// Same path as RunSignatureRequest, with a request carrying only ForceDeviceUpdate and
        /// LaneId.
        /// </summary>
        private POSResponse ForceDeviceUpdate() {
            RunSynolixRequest(rsi.rw);
            MakeResponse();

            return rsi.prsp;
        }

        /// <summary>
        /// Sends an abort to the connection for this workstation and lane. An unknown workstation
        /// throws WorkstationIDUnknown, and any AbortRequest failure is logged and replaced by
        /// WppClientCommError. ProcessorTime is recorded in both cases through the finally block.
        /// </summary>
        private POSResponse Abort() {
            var conn = GetSynolixConnection(rsi.preq, CreateUnknownWorkstationException);
            var start = DateTime.Now;
            try {
                conn.AbortRequest();
            } catch (Exception e) {
                rsi.entry.LogMessage(e);
                throw new FigaroException(ErrorCode.WppClientCommError, "Unknown error");
            } finally {
                rsi.entry.AddAttribute("ProcessorTime", (DateTime.Now - start).TotalSeconds.ToString("0.###"));
            }

            MakeResponse();
            return rsi.prsp;
        }

        /// <summary>
        /// Cancels by merchant reference code: the stored procedure returns the matching record and
        /// sets its reversal bit. No match still answers accept. A void is sent only for ids that
        /// IsFreewayRequestId accepts.
        /// </summary>
        private POSResponse RunCancelRequest() {
			using (var da = new DataAccessBase("FCC")) {
				var row = da.ExecuteDataRow(CommandType.StoredProcedure, "GetByMerchantReferenceCodeAndSetTorBit",
					new SqlParameter("@merchantReferenceCode", rsi.preq.MerchantReferenceCode));
				if (row == null)
					return AcceptResponse();

				var r = new DataRowEx(row);

				var requestId = r.ToString("requestId");
                // Here, we test if the requestId is of a valid FreewayRequestID. Those have length 32.
                // If the requestId is coming from chipdnaclient, or some other source
                // that is not a valid Freeway RequestID, then it is most likely an FCCRequestId
                // We don't want to try to void if the requestId refers to an FCCRequestId
                // as that leads to an infinite forced retry situation on the way back up, as the POSResponse
                // will snip off the "F" and return garbage
				if (IsFreewayRequestId(requestId))
					VoidTransaction(requestId: requestId);
			}

			return AcceptResponse();
		}

        /// <summary>
        /// Only the length is checked. A 32-character id counts as a gateway id, while shorter
        /// ones, such as the numeric local ids parsed by FccRequestId, do not.
        /// </summary>
        private bool IsFreewayRequestId(string requestId)
        {
            return ((requestId != null) && (requestId.Length == 32));
        }

        private void RunDatabaseRequest(POSInternalRequestType getRequestInfoByMerchantReferenceCode)
        {
            rsi.rw = new POSRequestWrapper(POSInternalRequestType.GetRequestInfoByMerchantReferenceCode);
            RunDatabaseRequest();
        }

        private POSResponse NotAllowedOfflineResponse() {
			return MakeResponse("R", ErrorCode.RequestNotAllowedOffline, "Request Not Allowed When in Offline Mode");
		}

		/// <summary>
		/// Builds a response from scratch; Error.ErrorNo converts the enum into the string code
		/// placed in the response.
		/// </summary>
		private POSResponse MakeResponse(string decision, ErrorCode code, string message) {
			return new POSResponse {
				Decision = decision,
				ErrorCode = Error.ErrorNo(code),
				Message = message
			};
		}

		/// <summary>
		/// Decision A with error code 100, the same pair used for the locally built accepts
		/// elsewhere in this class.
		/// </summary>
		private POSResponse AcceptResponse(string message) {
			return new POSResponse {
				Decision = "A",
				ErrorCode = "100",
				Message = message
			};
		}

		private POSResponse AcceptResponse() {
			return AcceptResponse("ACCEPT");
		}

		/// <summary>
		/// Saves signature and chip data against the request id through the Followup procedure. The
		/// POS gets an accept whatever the procedure changed.
		/// </summary>
		private POSResponse RunFollowupRequest() {
			using (var da = new DataAccessBase("FCC")) {
				da.ExecuteNonQuery(CommandType.StoredProcedure, "Followup",
					new SqlParameter("@sigData", rsi.preq.SigData),
					new SqlParameter("@chipData", rsi.preq.Pos_chipData),
					new SqlParameter("@requestId", rsi.preq.RequestId));
			}

			return AcceptResponse();
		}

        /// <summary>
        /// Maps a gateway reply to a POS response. The decision becomes its first character, so
        /// ACCEPT gives A, and a null decision gives R; the reason code is carried as Message.
        /// </summary>
        private POSResponse ReplyMessageToPosResponse(ReplyMessage rsp) {
            return new POSResponse {
                Decision = (rsp.decision != null) ? rsp.decision[0].ToString() : "R",
                RequestId = rsp.requestID,
                Message = rsp.reasonCode,
                MerchantReferenceCode = rsp.merchantReferenceCode
            };
        }

		#endregion

		#region More Complex Special Requests

		/// <summary>
		/// Declined-transaction daemon pass. Old database and log rows are purged first; then each
		/// Decline_Process row is pruned for age, left alone when replay is disabled, or
		/// resubmitted. An offline-type reply ends the pass and leaves the remaining rows for the
		/// next one; otherwise the outcome is recorded and approved rows are pruned. Errors end the
		/// pass and are logged under DeclineDaemon, and the caller always gets an accept.
		/// </summary>
		private POSResponse ReplayOfflineDeclines() {
			try {
				using (var da = new DataAccessBase("FCC")) {
					da.ExecuteNonQuery(CommandType.StoredProcedure, "PruneOldEntries",
						new SqlParameter("@pruneDate", DateTime.UtcNow - new TimeSpan(databasePurgeAge, 0, 0, 0)));
					da.ExecuteNonQuery(CommandType.StoredProcedure, "Log_DeleteBeforeDate",
						new SqlParameter("@deleteDate", DateTime.UtcNow - new TimeSpan(databaseLogPurgeAge, 0, 0, 0)));

					DataTable t = da.ExecuteDataTable(CommandType.StoredProcedure, "Decline_Process");
					foreach (DataRow r in t.Rows) {
                        var ib = new InputBase(new HttpRequestContext(null, "DeclineDaemon"));
						// Per-row state; only the log entry survives from the previous row.
						rsi = new RequestStateInfo() { entry = rsi.entry };
						// A row older than declineDays days is pruned without replay. With the
						// default 10, a row dated 11 days ago is pruned.
						if (DateTime.Now - (DateTime)r["dateUtc"] > new TimeSpan(declineDays, 0, 0, 0)) {
							DeclinePrune(da, r, ib);
                            ib.context.entry.LogMessage("Request " + (string)r["requestId"] + " pruned due to date");
                        } else if (!RejectedTransactionReplayDisabled) {
							var transactionId = ProcessOfflineRow(da, ib, r);
							// An offline-type reply stops the loop here rather than sending every
							// remaining row into the same result.
							if (Error.IsOfflineResponse(rsi.trsp, false)) {
								break;
							} else {
								// OfflineUpdate builds rsi.prsp from the replay result and records
								// it before any prune happens.
								OfflineUpdate(ib.context.entry, da, r, transactionId);
								if (rsi.trsp.Decision == "A") {
									ib.context.entry.AddAttribute("status", "Approved");
									DeclinePrune(da, r, ib);
                                    ib.context.entry.LogMessage("Request " + (string)r["requestId"] + " pruned due to approval");
								}
							}
						}

						// Emits this row's log entry as its own message.
						logger.EndMessage(ib.context.entry);
					}
				}
			} catch (Exception e) {
				new LogEntry("DeclineDaemon").LogMessageAndEmit(logger, e);
			}
			return AcceptResponse();
		}

		/// <summary>
		/// Replays one stored transaction. The stored TransactionRequest is deserialized,
		/// ForceOffline is cleared so the dispatcher sends it out, and Offline is set to mark it as
		/// a replay. A numeric RequestId is swapped for the requestId returned by
		/// GetRequestInfoByAtlasRequestId, while a 32-character id stays. Follow-ups go through
		/// UpdateFreewayRequest and everything else through AuthorizeFreewayRequest. The reply
		/// lands in rsi.trsp, and the row's transactionId is returned.
		/// </summary>
		private long ProcessOfflineRow(DataAccessBase da, InputBase ib, DataRow row) {
            // A new dispatcher per row, so that its log lines go into this row's entry.
            freewayDispatcher = new FigaroFreewayDispatcher(new ConfigHelper(freewayConfigProvider), logger, ib.context.entry);
			var r = new DataRowEx(row);
			rsi.treq = Serialize.Deserialize<TransactionRequest>((string)row["transRequest"]);
			//	we're going to forward the db-stored transaction request to Freeway
			long tid = (long)r["transactionId"];
			string requestXml = (string)r["transRequest"];
			rsi.treq = Serialize.Deserialize<TransactionRequest>(requestXml);
			var oreq = new DataRowEx(da.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByRequestId",
				new SqlParameter("@requestId", r.ToString("requestId"))));
			var trans = new DataRowEx(da.ExecuteDataRow(CommandType.StoredProcedure, "GetByTransactionId",
				new SqlParameter("@id", tid)));

			// Stored card data makes AuthorizeFreewayRequest route this request through
			// EmulateSynolix instead of live swipe data.
			rsi.cardData = (string)r["cardData"];
			rsi.treq.ForceOffline = false;
			long rt = FccRequestId(rsi.treq.RequestId);
			if (rt > 0) {
				var requestInfoRow = da.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByAtlasRequestId",
					new SqlParameter("@id", rt));
				rsi.treq.RequestId = (string)requestInfoRow["requestId"];
			}

			Utilities.LogRequest(ib.context.entry, rsi.treq, "TransactionRequest");
			// The stored requestType column is a long holding a POSRequestType value.
			rsi.rw = new POSRequestWrapper((POSRequestType)(long)r["requestType"]);
			rsi.treq.Offline = true;

			if (rsi.rw.IsFreewayFollowupRequest) {
				rsi.trsp = UpdateFreewayRequest("FreewayFollowup", rsi.treq);
			} else {
				rsi.trsp = AuthorizeFreewayRequest("Transaction", rsi.treq);
			}
			Utilities.LogResponse(ib.context.entry, rsi.trsp);
			// A reply that is not offline-type clears realOffline. A re-auth replay then goes to
			// VoidReAuth using the stored store and terminal ids.
			if (!Error.IsOfflineResponse(rsi.trsp, true)) {
				offlineState.realOffline = false;
				rsi.isReAuth = rsi.rw.IsAuthRequest && !string.IsNullOrEmpty(rsi.treq.RequestId);
				//	Void reauth if made
				rsi.preq.StoreId = rsi.treq.StoreId;
				rsi.preq.TerminalId = rsi.treq.TerminalId;
				VoidReAuth(rsi.treq.RequestId);
			}
			return tid;
		}

        /*
         * Tries to flag a row as completed in the offline database. If it fails to do so after the row's replay was
         * approved, it calls VoidTransaction as a last-ditch effort, since the merchant could not record this transaction
         * in the offline table locally. A row pruned by age was never replayed, so its failure is only logged.
         */
		private void DeclinePrune(DataAccessBase da, DataRow row, InputBase ib) {
			try {
				da.ExecuteNonQuery(CommandType.StoredProcedure, "Decline_prune",
					new SqlParameter("@id", row["id"]));
			} catch (Exception e) {
				ib.context.entry.LogMessage(e);
				if (rsi.trsp.Decision == "A")
					VoidTransaction();
			}
		}

		#endregion

		#region Offline Processing

        /*
         * Goes through all transactions in the offline transactions database table that have not been processed yet.
         * (i.e. where there is no entry in the db marking it as processed.)
         * 
         * Offline responses from the FreewayDispatcher leave the transaction in the table, to be re-processed
         * on a later pass.
         */
		private POSResponse ReplayOffline() {
			try {
				using (var da = new DataAccessBase("FCC")) {
					var table = da.ExecuteDataTable(CommandType.StoredProcedure, "Offline_Process");
					// transactionId values that failed or came back offline in this pass. Later
					// rows with the same transactionId are skipped until the next pass.
					var rejectedTransactions = new DictionaryEx<long, bool>();

					foreach (DataRow row in table.Rows) {
						var r = new DataRowEx(row);
						long transactionId = r.ToLong("transactionId");
						var ib = new InputBase(new HttpRequestContext("", "OfflineDaemon"));
						rsi = new RequestStateInfo() { entry = rsi.entry };
						if (rejectedTransactions.HasEntry(transactionId))
							continue;
						bool errorSeen = false;
						try {
							ProcessOfflineRow(da, ib, row);
						} catch (Exception e) {
							ib.context.entry.LogMessage(e);
							rejectedTransactions[transactionId] = true;
							errorSeen = true;
						}
						// A replay exception is recorded as a rejected response built without
						// MakeResponse, since rsi.trsp may not have been filled.
						if (errorSeen) {
							rsi.prsp = new POSResponse() {
								Decision = "R",
								ErrorCode = Error.ErrorNo(ErrorCode.OfflineProcessingError)
							};
							OfflineUpdate(ib.context.entry, da, row, transactionId, false);
						} else if (rsi.trsp.Decision == "A" || declineDays == 0 ||
								DateTime.Now - (DateTime)row["dateUtc"] > new TimeSpan(offlineFailurePurgeAge, 0, 0, 0)) {
							//	approved OR has expired
							try {
								// Finalized when approved, when declineDays is 0, or when the row
								// is older than offlineFailurePurgeAge days; with the default 2, a
								// declined row dated three days ago is recorded as Declined. If
								// recording fails, the transaction is reversed with the log title
								// Offline Database error.
								OfflineUpdate(ib.context.entry, da, row, transactionId);
								ib.context.entry.AddAttribute("status", rsi.trsp.Decision == "A" ? "Approved" : "Declined");
							} catch (Exception e) {
								ib.context.entry.LogMessage(e);
								VoidTransaction("Offline Database error");
							}
						} else if (Error.IsOfflineResponse(rsi.trsp, false)) {
							// Still offline: the row stays for the next pass, and its
							// transactionId is skipped for the rest of this one.
							rejectedTransactions[transactionId] = true;
							ib.context.entry.LogMessage("Info", "Offline replay failure. Trans reponse:" + rsi.trsp.ErrorCode, false, true);
							rsi.prsp = AcceptResponse();
						} else if (rsi.trsp.Decision == "R" || rsi.trsp.Decision == "E") {
							// A decline or error younger than the purge age moves to the decline
							// table with its POS response, where ReplayOfflineDeclines picks it
							// up. Any other decision leaves the row untouched.
							MakeResponse();
							da.ExecuteNonQuery(CommandType.StoredProcedure, "Offline_MoveToDecline",
								new SqlParameter("@id", row["id"]),
								new SqlParameter("@posResponse", Serialize.SerializeToXml(rsi.prsp)));
							ib.context.entry.AddAttribute("Status", "Moved to decline");
						}
						logger.EndMessage(ib.context.entry);
					}
				}
			} catch (Exception e) {
                var le = new LogEntry("OfflineDaemon");
                le.LogMessageAndEmit(logger, e);
			}

			return AcceptResponse();
		}

		/// <summary>
		/// Records a replay outcome. With makeResponse true, MakeResponse first builds rsi.prsp
		/// from rsi.trsp so that the stored POS response matches. ErrorCode goes through
		/// Convert.ToInt32, so null gives 0 and non-numeric text throws FormatException. Any
		/// failure is logged to the row's entry and rethrown.
		/// </summary>
		private void OfflineUpdate(LogEntry entry, DataAccessBase da, DataRow row, long transactionId, bool makeResponse = true) {
			try {
				if (makeResponse)
					MakeResponse();

				var r = new DataRowEx(row);
				da.ExecuteNonQuery(CommandType.StoredProcedure, "Offline_Update",
					new SqlParameter("@offlineId", r["id"]),
					new SqlParameter("@wppRequestId", r["requestId"]),
					new SqlParameter("@freewayRequestId", rsi.trsp.RequestId),
					new SqlParameter("@transactionId", transactionId),
					new SqlParameter("@errorCode", Convert.ToInt32(rsi.trsp.ErrorCode)),
					new SqlParameter("@approvalCode", rsi.trsp.ApprovalCode),
					new SqlParameter("@approvedAmount", rsi.trsp.ApprovedAmount),
					new SqlParameter("@posResponse", Serialize.SerializeToXml(rsi.prsp))
					);
			} catch (Exception e) {
				entry.LogMessage(e);
				throw;
			}
		}

		private bool IsFccRequestId(string requestId) {
			return FccRequestId(requestId) != -1;
		}

		/// <summary>
		/// Parses a local numeric request id; null, empty or non-numeric text gives -1. "0" parses
		/// to 0, which the rt &gt; 0 test in ProcessOfflineRow treats like no id.
		/// </summary>
		private long FccRequestId(string requestId) {
			if (string.IsNullOrEmpty(requestId))
				return -1;
			long id;
			if (long.TryParse(requestId, out id))
				return id;
			return -1;
		}

		#endregion

		#region CardStor

        /**
         * Entry point for processing all Card Storage requests
         * CreateTokenOnly            = TokenApiVersion1 | RequestTypeCreateTokenOnly
         * RefreshTokenAndReturnType  = TokenApiVersion1 | RequestTypeRefreshTokenAndReturnType
         * UpdateTokenAndReturnType   = TokenApiVersion1 | RequestTypeUpdateTokenAndReturnType
         * CardRead                   = TokenApiVersion1 | RequestTypeCardRead
         **/ 
        private POSResponse RunCardStorRequest(POSInternalRequestType rt) {

			// Refreshing (or other actions involving external token retrieval) should be prevented when offline
			if (offlineState.userOffline && rt != POSInternalRequestType.CardRead)
				return NotAllowedOfflineResponse();

			POSResponse rsp = null;

			// With neither a card number nor an encrypted track 2, the card must be read at the
			// lane device, so the Synolix path is used; otherwise the CardStor web service is
			// called directly.
			if (string.IsNullOrEmpty(rsi.preq.CardNumber) && string.IsNullOrEmpty(rsi.preq.Pos_track2e))
				rsp = RunSynolixCardstorRequest(rt);
			else
				rsp = RunFreewayCardstorRequest(rt);

			// An offline-type result marks the process as really offline for later requests and is
			// replaced by the not-allowed-offline response.
			if (Error.IsOfflineResponse(rsp)) {
				offlineState.realOffline = true;
				rsp = NotAllowedOfflineResponse();
			}

			return rsp;
		}

        /**
         * Translates Synolix POS requests to a standard Freeway Request for card-not-present transactions.
         *
         * CreateTokenOnly:
         *      CardStorRequest { operation: 'create', type: tokenType, dynExp: dynExp, token: 'Null', card or pos }
         * 
         * RefreshTokenAndReturnType:
         *      CardStorRequest { operation: 'update', type: tokenType, dynExp: dynExp, token: tokenId, card }
         *      
         * UpdateTokenAndReturnType:
         *      CardStorRequest { operation: 'refresh', type: tokenType, dynExp: dynExp, token: tokenId }
         **/
         private POSResponse RunFreewayCardstorRequest(POSInternalRequestType rt) {
			try {
				// CardNumber extracts token, expiry and token type from the POS request, and its
				// TokenType wins over the request's own. The operation is create for
				// CreateTokenOnly and refresh for UpdateTokenAndReturnType. Every other type,
				// RefreshTokenAndReturnType and CardRead included, sends update.
				var cn = new CardNumber(rsi.preq);

                /* Construct a CardStor request */
				var csRequest = new CardStorRequest {
					storeId = rsi.preq.StoreId,
					terminalId = rsi.preq.TerminalId,
					type = cn.TokenType ?? rsi.preq.TokenType,
                    dynExp = rsi.preq.TokenDynExp.GetValueOrDefault() ? "Y" : "N",
                    operation = ((rt == POSInternalRequestType.CreateTokenOnly) ? "create" : (rt == POSInternalRequestType.UpdateTokenAndReturnType) ? "refresh" : "update"),
					token = (rt == POSInternalRequestType.CreateTokenOnly) ? null : cn.Token
				};

                /* Setup the Card/Pos data in the Card Storage request */
				if (rt == POSInternalRequestType.CreateTokenOnly) {
					// A keyed number is sent as the account number. Otherwise the encrypted track
					// data is sent, with register number 0 when none is given.
					if (!string.IsNullOrEmpty(rsi.preq.CardNumber)) {
						csRequest.card = new Card {
							accountNumber = cn.Token,
							expirationMonth = cn.ExpiryMonth,
							expirationYear = cn.ExpiryYear
						};
					} else {
						csRequest.pos = new Pos {
							registerNumber = rsi.preq.RegisterNumber ?? "0",
							entryMode = rsi.preq.Pos_entryMode,
							trackKsn = rsi.preq.Pos_trackKsn,
							track2e = rsi.preq.Pos_track2e,
							track2len = rsi.preq.Pos_track2len,
							encMode = rsi.preq.Pos_encMode,
							msrType = rsi.preq.Pos_msrType
						};
					}
				} else if (rt == POSInternalRequestType.RefreshTokenAndReturnType)
                    csRequest.card = new Card {
                        expirationMonth = cn.ExpiryMonth,
                        expirationYear = cn.ExpiryYear
                    };

                /* Submit the request to Freeway Card Storage Service */
                var cardstor = new CardStorService { Url = cardstorUrl };
				// Synchronous SOAP call to cardstorUrl. The POS decision is the first character of
				// the reply decision, and Message is filled only for token creation. A null reply
				// decision, like any call failure, lands in the catch and becomes decision F with
				// WppClientCommError and the exception text.
				CardStorResponse csResponse = cardstor.Submit(csRequest);

                /* Translate the response from Freeway to a Synolix POS response */
				POSResponse rsp = new POSResponse {
					Decision = csResponse.decision.Substring(0, 1),
					ErrorCode = csResponse.reasonCode,
					Message = ((rt == POSInternalRequestType.CreateTokenOnly)
						? csResponse.tokenInformation?.token != null
							? "Token Returned"
							: "Error"
						: ""),
					RequestId = csResponse.requestId,
					Token = csResponse.tokenInformation?.token,
					MaskedCardNumber = csResponse.tokenInformation?.accountNumberMasked,
					IssuerName = csResponse.tokenInformation?.cardIssuerName,
					TokenExpiration = csResponse.tokenInformation?.tokenExpiration
				};

				return rsp;
			} catch (Exception e) {
				return MakeResponse("F", ErrorCode.WppClientCommError, e.ToString());
			}
		}

		/// <summary>
		/// MakeRequest sets CreateTokenOnly or CardRead on the TransactionRequest sent to the lane
		/// device.
		/// </summary>
		private POSResponse RunSynolixCardstorRequest(POSInternalRequestType rt) {
			RunSynolixRequest(new POSRequestWrapper(rt));
			MakeResponse();

			return rsi.prsp;
		}

		#endregion
		#region Database

		/// <summary>
		/// Works on a separate local RequestStateInfo holding only the request id, so this.rsi is
		/// left as it was; GetDatabaseInfo fills the response.
		/// </summary>
		private POSResponse RunQueryRequest() {
			var rsi = new RequestStateInfo() { preq = new POSRequest() { RequestType = POSRequestType.Query, RequestId = this.rsi.preq.RequestId }, rw = new POSRequestWrapper(POSRequestType.Query) };
			database.GetDatabaseInfo(rsi);
			return rsi.prsp;
		}

        private POSResponse RunGetReplayStatus()
        {
            var rsi = new RequestStateInfo() { preq = new POSRequest() { RequestType = POSRequestType.ReplayStatusQuery, RequestId = this.rsi.preq.RequestId }, rw = new POSRequestWrapper(POSRequestType.ReplayStatusQuery) };
            database.GetDatabaseInfo(rsi);
            return rsi.prsp;
        }

        /*
         * Handles all other types of Database Requests, anything that needs to access the database.
         */
		private POSResponse RunDatabaseRequest() {
			// Verbal authorizations are recorded locally as approved without contacting the
			// gateway. The approval code is VerbalAuthCode or, when that is absent, the six
			// characters of UserData starting at index 4, so UserData shorter than ten characters
			// throws. A missing ChargeAmount throws as well.
			if (rsi.rw.req == POSInternalRequestType.VerbalAuth) {
				rsi.isInitialRequest = true;
				database.AccessDatabaseBefore(rsi);
				rsi.prsp.MerchantReferenceCode = rsi.preq.MerchantReferenceCode;
				rsi.prsp.ApprovedAmount = rsi.preq.ChargeAmount.Value;
				rsi.prsp.RequestId = rsi.preq.RequestId;
				rsi.prsp.ErrorCode = "100";
				rsi.prsp.Decision = "A";
				rsi.trsp.ChipData = rsi.preq.Pos_chipData;
				rsi.updateDatabaseInfo = true;
				rsi.cn = new CardNumber(rsi.preq);
				rsi.prsp.ApprovalCode = rsi.preq.VerbalAuthCode ?? rsi.preq.UserData.Substring(4, 6);
				database.WriteDatabaseAfter(rsi);
			} else {
				database.GetDatabaseInfo(rsi);
			}
			// Errors that the database layer left in rsi.ex go into the response. A
			// FigaroException writes its own code; anything else becomes decision F with
			// DatabaseAccessFailure and the exception text.
			if (rsi.ex != null) {
				if (rsi.ex is FigaroException) {
					((FigaroException)rsi.ex).ToPosResponse(rsi.prsp);
				} else {
                    rsi.prsp.Decision = "F";
					rsi.prsp.ErrorCode = Error.ErrorNo(ErrorCode.DatabaseAccessFailure);
					rsi.prsp.Message = rsi.ex.ToString();
				}
			}

			return rsi.prsp;
		}

		#endregion

		#region Freeway Request Setup

		/// <summary>
		/// Fills rsi from the POS request and validates it, throwing FigaroException with
		/// InvalidPOSRequest at the first failed rule. Voucher and QR-code requests are first
		/// rewritten into ordinary card fields, so later steps see a plain card request.
		/// </summary>
		private void MakeRequestStateInfo(POSRequest preq) {
			// Cleared on every request, because offlineState is static and would otherwise keep
			// the previous request's verbal flag.
			offlineState.verbalOffline = false;

			if (preq.Pos_entryMode == "pccvoucher") {
				AirlineVoucherData avd = AirlineVoucherData.Parse(preq.QRCodeData);
				preq.Pos_entryMode = avd.EntryMode;
				preq.CardNumber = avd.CardNumber;
				preq.ExpiryDate = avd.ExpDate;
			} else if (!String.IsNullOrEmpty(preq.QRCodeData)) {
				// Other QR data is base64 chip data. It is transcribed into POS chip data, track 2
				// loses its leading zeros, and the entry mode becomes cpqr.
				var qrCode = Convert.FromBase64String(preq.QRCodeData);
				global::OperaServiceLibrary.SyroLix.ChipData origChipData = new global::OperaServiceLibrary.SyroLix.ChipData(qrCode);
				Chqrpay.PosChipData pcd = new Chqrpay.PosChipData();
				Chqrpay.Transcribe(pcd, origChipData);
				var pcdOut = new global::OperaServiceLibrary.SyroLix.ChipData(pcd.TransactionTags);
				preq.Pos_chipData = Convert.ToBase64String(pcdOut.Serialize());
				preq.Pos_track2 = pcd.Track2.TrimStart('0');
				preq.Pos_entryMode = "cpqr";
			}

			this.rsi.preq = preq;
			this.rsi.rw = new POSRequestWrapper(preq.RequestType);
			// Query requests need only preq and rw, so card parsing and validation are skipped.
			if (rsi.rw.req == POSInternalRequestType.Query)  // special case
				return;
			rsi.cn = new CardNumber(preq);

			rsi.isVerbalAuth = !string.IsNullOrEmpty(preq.VerbalAuthCode);

			rsi.allowIncrAuth = true;

			var reqid = !string.IsNullOrEmpty(preq.RequestId);
			var transid = !string.IsNullOrEmpty(preq.TransactionId) && StringEx.IsDigit(preq.TransactionId[0]);
			// A request is initial when it has no request id, or a TransactionId starting with a
			// digit, and is in either case an auth or a refund. An auth with RequestId set and no
			// TransactionId is a follow-on; the same auth with TransactionId 7A is initial again.
			// KeepOriginalAuth forces initial.
			rsi.isInitialRequest = (!reqid | transid) && (rsi.rw.IsAuthRequest || rsi.rw.IsRefundRequest);
            if (preq.KeepOriginalAuth)
                rsi.isInitialRequest = true;

            rsi.isFreewayRequest = preq.IsFreewayRequest;

			// Store, terminal and client environment are required only for initial requests or for
			// types flagged as needing them.
			if ((rsi.isInitialRequest || rsi.rw.IsRequiresInitialRequestFields) &&
				 StringEx.AnyNullOrEmpty(preq.StoreId, preq.TerminalId, preq.ClientEnvironment))
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "StoreId, TerminalId and ClientEnvironment are required fields for an initial request");

			if (rsi.isVerbalAuth) {
				offlineState.verbalOffline = true;
			}

			if (rsi.isVerbalAuth && preq.VerbalAuthCode.Length > 6)
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "Invalid verbal auth code");

			// Special requests stop after the common checks and get no further validation here.
			if (rsi.rw.IsSpecialRequest)
				return;

			//	refunds with a request ID are not validated further here
			if (rsi.rw.IsRefundRequest & reqid)
				return;

			// The remaining rules apply only to ordinary transactions: offline-forbidden types,
			// invoice numbers longer than 20 characters, merchant reference, charge amount, and a
			// request id on follow-ons.
			if (offlineState.isOffline && rsi.rw.NotAllowedOffline)
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "Request is not allowed when offline");

			if (!string.IsNullOrEmpty(rsi.preq.InvoiceNumber) && rsi.preq.InvoiceNumber.Length > 20)
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "Invoice number must be less than 20 characters in length");

			if (string.IsNullOrEmpty(preq.MerchantReferenceCode))
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "Missing MerchantReferenceCode");

			if (!preq.ChargeAmount.HasValue && RequestProcessorUtilities.DoesSynolixRequestNeedChargeAmount(preq))
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "Missing ChargeAmount");

			if (!rsi.isInitialRequest && !reqid)
				throw new FigaroException(ErrorCode.InvalidPOSRequest, "A follow-on request requires a request ID");

			// Industry type hotel, in any letter case, requires a folio number. Every other type
			// requires an invoice number and forbids a folio number. This branch is also the only
			// place isReAuth is set, for a non-initial, non-verbal auth.
			if ("hotel".Equals(rsi.preq.IndustryType, StringComparison.InvariantCultureIgnoreCase)) {
				if (string.IsNullOrEmpty(rsi.preq.Hotel_FolioNumber))
					throw new FigaroException(ErrorCode.InvalidPOSRequest, "Missing folio number");
			} else {
				rsi.isReAuth = rsi.rw.IsAuthRequest && !rsi.isInitialRequest && !rsi.isVerbalAuth;
				if (string.IsNullOrEmpty(rsi.preq.InvoiceNumber))
					throw new FigaroException(ErrorCode.InvalidPOSRequest, "Missing invoice number");
				if (!string.IsNullOrEmpty(rsi.preq.Hotel_FolioNumber))
					throw new FigaroException(ErrorCode.InvalidPOSRequest, "Folio number should not be specified unless the industry type is hotel");
			}
		}
        
		#endregion

		#region Response Parsing

		/// <summary>
		/// Converts the captured signature to the format the POS asked for, or to SigCap when it
		/// asked for none. The same format, or a source other than SigCap, returns the data
		/// unchanged; Gateway returns NoSignatureData. Otherwise the base64 SigCap data is decoded
		/// and re-serialized, and any failure is logged and returns the original data.
		/// </summary>
		private SerializedSignatureData ConvertSignature(TransactionResponse trsp) {
			var ssig = new SerializedSignatureData(trsp.SignatureFormat, trsp.Signature);

			var format = GetPreferredSignatureFormat();

			if (format == SignatureFormatType.None)
				format = SignatureFormatType.SigCap;

			if (trsp.SignatureFormat == format)
				return ssig;

			if (trsp.SignatureFormat != SignatureFormatType.SigCap)
				return ssig; // We can't deal with anything else
			try {
				if (format == SignatureFormatType.Gateway) {
					return SerializedSignatureData.NoSignatureData;  // gateway doesn't get signature, only proof
				}

				var rawSig = Convert.FromBase64String(trsp.Signature);
				ISigCapData sig_c;
				
				sig_c = new MsrLib.SigCap.SigCapDataEncoding308200().Decode(rawSig);

				string s = SignatureUtil.SerializeSignature(sig_c, format);
				return new SerializedSignatureData(format, s);

			} catch (Exception e) {
				rsi.entry.LogMessage(e);
				return ssig; // Return the SigCap BLOB
			}
		}

		/// <summary>
		/// Decides whether MakeResponse fills receipt fields. A gift card with a receipt message
		/// always does. Otherwise only Synolix-sourced responses that were not signature requests
		/// do. A card data parse error is swallowed and also leads to true.
		/// </summary>
		private static bool ShouldGenerateReceiptData(TransactionRequest treq, TransactionResponse trsp) {
			try {
				var cardBlock = trsp.CardData != null ? CardDataBlock.Parse(trsp.CardData) : new CardDataBlock();
				if ((treq.CardType == "gc" || cardBlock[CardDataField.CardType] == "gc") && trsp.ReceiptMessage != null) {
					// If this is a GC behaviour, always generate reply messages
					return true;
				}
				
				if (!trsp.IsFromSynolix)
					return false;

				if (treq.GetSignature)
					return false;

			} catch (Exception) { }
			return true;
		}


		private static bool IsCardTypeGiftCard(TransactionRequest treq, TransactionResponse trsp) {
			if (treq.CardType == "gc") { 
				return true;
			} else {
				var cardBlock = CardDataBlock.Parse(trsp.CardData);
				if (cardBlock != null) {
					if (cardBlock[CardDataField.CardType] == "gc") {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the named setting from the app settings provider and converts it to the enum,
		/// falling back to defaultValue.
		/// </summary>
		private static T GetEnumSetting<T>(string name, T defaultValue) {
			var cp = configProvider;
			var s = cp.GetSetting(name);
			return ConfigHelper.ConvertEnumSetting(s, name, defaultValue);
		}

		/// <summary>
		/// Copies rsi.trsp into rsi.prsp. CardNumber is rebuilt from request and response first,
		/// because the masked number, expiry, card type and token fallback all come from it.
		/// Amounts, approval code and DCC figures are copied only for approvals. Other decisions go
		/// through ProcessOfflineResponse or error-code normalization, and receipt data is added
		/// last.
		/// </summary>
		private void MakeResponse() {
			rsi.prsp.MerchantReferenceCode = rsi.preq.MerchantReferenceCode;
			rsi.cn = new CardNumber(rsi.preq, rsi.trsp);
			rsi.prsp.ExpiryDate = rsi.cn.ExpiryDate;
			rsi.prsp.MaskedCardNumber = rsi.cn.MaskedCardNumber;
			rsi.prsp.Token = rsi.trsp.Token;
			rsi.prsp.Decision = rsi.trsp.Decision;
			rsi.prsp.Message = rsi.trsp.Message;
			rsi.prsp.ErrorCode = rsi.trsp.ErrorCode ?? Error.ErrorNo(ErrorCode.GenericError);
			// Only a 32-character gateway id replaces the id already in prsp.
			var replyingFreeway = IsFreewayRequestId(rsi.trsp.RequestId);
			if (replyingFreeway) {
				rsi.prsp.RequestId = rsi.trsp.RequestId;
			}  //else keep the FCC one.
			rsi.prsp.PrevRequestId = rsi.trsp.PrevRequestId;
			rsi.prsp.NameOnCard = rsi.trsp.NameOnCard;
			rsi.prsp.LaneId = rsi.trsp.LaneId;
			rsi.prsp.TokenExpiration = rsi.trsp.TokenExpiration;
			rsi.prsp.EncMode = rsi.trsp.EncMode;
			rsi.prsp.EntryMode = rsi.trsp.EntryMode;
			rsi.prsp.MsrType = rsi.trsp.MsrType;
			rsi.prsp.Track1 = rsi.trsp.Track1;
			rsi.prsp.Track1e = rsi.trsp.Track1e;
			rsi.prsp.Track1m = rsi.trsp.Track1m;
			rsi.prsp.Track1len = rsi.trsp.Track1len;
			rsi.prsp.Track2 = rsi.trsp.Track2;
			rsi.prsp.Track2e = rsi.trsp.Track2e;
			rsi.prsp.Track2m = rsi.trsp.Track2m;
			rsi.prsp.Track2len = rsi.trsp.Track2len;
			rsi.prsp.Tracke = rsi.trsp.Tracke;
			rsi.prsp.TrackKsn = rsi.trsp.TrackKsn;
			rsi.prsp.DCCAccepted = rsi.trsp.DccElected;
			rsi.prsp.DCCDisclaimer = rsi.trsp.DCCDisclaimer;
			rsi.prsp.CardType = rsi.cn.CardType;
			if (rsi.prsp.Token == null && rsi.cn.IsToken) {
				rsi.prsp.Token = rsi.cn.Token;
			}
			rsi.prsp.EntryMode = rsi.trsp.EntryMode;
			rsi.prsp.AvsCode = rsi.trsp.AvsCode;
			rsi.prsp.CvCode = rsi.trsp.CvCode;
			rsi.prsp.AvsCodeRaw = rsi.trsp.AvsCodeRaw;
			rsi.prsp.CvCodeRaw = rsi.trsp.CvCodeRaw;
			rsi.prsp.SerializedSignatureData = ConvertSignature(rsi.trsp);
			if (rsi.prsp.Decision == "A") {
				rsi.prsp.AccountBalance = rsi.trsp.AccountBalance;
				rsi.prsp.ApprovedAmount = rsi.trsp.ApprovedAmount;
				rsi.prsp.ApprovalCode = rsi.trsp.ApprovalCode;
				rsi.prsp.TipAmount = rsi.trsp.TipAmount;
				rsi.prsp.CashBackAmount = rsi.trsp.CashBackAmount;
				rsi.prsp.ExchangeRate = rsi.trsp.ExchangeRate;
				rsi.prsp.ForeignCurrencyAlpha = rsi.trsp.ForeignCurrencyAlpha;
				rsi.prsp.ForeignCurrency = rsi.trsp.ForeignCurrency;
				rsi.prsp.ForeignAmount = rsi.trsp.ForeignAmount;
				rsi.prsp.Margin = rsi.trsp.Margin;
				// Chip data is returned only for live requests, not for offline replays.
				if (!rsi.preq.Offline)
					rsi.prsp.ChipData = rsi.trsp.ChipData;
			} else {
				// Offline-type replies may replace rsi.prsp entirely in ProcessOfflineResponse.
				if (Error.IsOfflineResponse(rsi.trsp.Decision, rsi.trsp.ErrorCode, false)) {
					ProcessOfflineResponse();
				} else {
					// Normalizes the error code to digits. Empty gives 3012, and one leading
					// letter is stripped, so E201 becomes 201. A code still starting with a
					// letter, such as XY becoming Y, also becomes 3012. Code 204 keeps the account
					// balance.
					if (String.IsNullOrEmpty(rsi.prsp.ErrorCode)) {
						rsi.prsp.ErrorCode = "3012";
					} else {
						if (StringEx.IsAlpha(rsi.prsp.ErrorCode[0]))
							rsi.prsp.ErrorCode = rsi.prsp.ErrorCode.Substring(1); //strip off the leading letter
					}
					if (StringEx.IsAlpha(rsi.prsp.ErrorCode[0])) {
						rsi.prsp.ErrorCode = "3012";
					}
					if (rsi.prsp.ErrorCode == "204")
					{
						rsi.prsp.AccountBalance = rsi.trsp.AccountBalance;
					}
				}
			}
			if (ShouldGenerateReceiptData(rsi.treq, rsi.trsp)) {
				// PinVerified is true only for an explicit true. A signature is required when the
				// reply says so, or when it is silent and the PIN was not verified: both null
				// gives true, and PinVerified true with SignatureRequired null gives false.
				rsi.prsp.PinVerified = (rsi.trsp.PinVerified == true);
				rsi.prsp.SignatureRequired = rsi.trsp.SignatureRequired == true ||
					(rsi.trsp.SignatureRequired == null && rsi.trsp.PinVerified != true);
				// A request format equal to the enum's default value falls back to the
				// receiptFormatter setting, which itself defaults to None and picks the legacy
				// formatter. Unlisted formats use the US formatter.
				var preferredReceiptFormat = rsi.preq.ReceiptFormat.GetValueOrDefault();
				if (preferredReceiptFormat == default(ReceiptDataFormat))
					preferredReceiptFormat = GetEnumSetting("receiptFormatter", ReceiptDataFormat.None);
				IReceiptResponseFormatter formatter;
				switch (preferredReceiptFormat) {
					case ReceiptDataFormat.None:
						formatter = new LegacyReceiptResponseFormatter(figaroReceiptSettings);
						break;
					case ReceiptDataFormat.US:
						formatter = new UsReceiptResponseFormatter(figaroReceiptSettings);
						break;
					case ReceiptDataFormat.GlobalEastCanada:
						formatter = new GlobalEastCanadaReceiptResponseFormatter(figaroReceiptSettings);
						break;
					default:
						formatter = new UsReceiptResponseFormatter(figaroReceiptSettings);
						break;
				}

				// Formatter and issuer lookup errors are only logged, so a receipt problem does
				// not fail the payment response.
				try {
					formatter.PopulateReceiptData(rsi.preq, rsi.prsp, rsi.treq, rsi.trsp);

					// The issuer name lookup runs only when the formatter left it empty and
					// alwaysReturnIssuerName is exactly true.
					if (rsi.prsp.IssuerName == null && "true".Equals(configProvider.GetSetting("alwaysReturnIssuerName"))) {
						rsi.prsp.IssuerName = ReceiptUtil.TryGetIssuerName(figaroReceiptSettings, rsi.trsp.CardData, rsi.trsp.MaskedCardNumber);
					}
				} catch (Exception e) {
					logger.LogMessage(null, e);
				}
			}

		}

		/// <summary>
		/// Decides locally what an offline reply means, and the first matching rule wins. SAF
		/// disabled, gift card, debit or PIN entry, and forced-offline keyed cards are declined. A
		/// charge above the floor limit is declined. Everything else is approved offline.
		/// </summary>
		private void ProcessOfflineResponse() {

			if (StringEx.ToBool(rsi.preq.DisableSAF, false)) {
				rsi.prsp = MakeResponse("R", ErrorCode.OfflineDecline, "Declined - Offline and DisableSAF was true");
				rsi.prsp.MaskedCardNumber = rsi.cn?.MaskedCardNumber;
				context.entry.LogMessage("Info", "FailSafe DisableSAF code in RequestProcessor - ProcessOfflineResponse was triggered", false, true);
			} else if (rsi.prsp.CardType == "gc") {
				rsi.prsp = MakeResponse("R", ErrorCode.OfflineDecline, "Declined - GiftCard not Allowed in offline");
				rsi.prsp.MaskedCardNumber = rsi.cn?.MaskedCardNumber;
				context.entry.LogMessage("Info", "FailSafe GC code in RequestProcessor - ProcessOfflineResponse was triggered", false, true);
			} else if ("debit".Equals(rsi.preq.CardType) || !string.IsNullOrEmpty(rsi.preq.pinBlock)) {
				rsi.prsp = MakeResponse("R", ErrorCode.OfflineDecline, "Declined - Debit not Allowed in offline");
				rsi.prsp.MaskedCardNumber = rsi.cn?.MaskedCardNumber;
				context.entry.LogMessage("Info", "FailSafe DEBIT code in RequestProcessor - ProcessOfflineResponse was triggered", false, true);
			} else if (rsi.treq.CardNumber != null && rsi.treq.CardType != "token") {
				// For a card number that is not a token, prsp changes only under ForceOffline.
				// Otherwise it stays as MakeResponse copied it, and the floor-limit and approval
				// rules below are not reached.
				if (rsi.treq.ForceOffline) {
					rsi.prsp = NotAllowedOfflineResponse();
					rsi.prsp.MaskedCardNumber = rsi.cn?.MaskedCardNumber;
					context.entry.LogMessage("Info", "FailSafe TOKEN code in RequestProcessor - ProcessOfflineResponse was triggered", false, true);
				}
			} else if (TransactionRequiresFloorLimitCheck(rsi) && rsi.preq.ChargeAmount > CurrentFloorLimit(rsi)) {
				// With a floor limit of 50.00, a 75.00 charge is declined here. A null
				// ChargeAmount compares false and falls through to approval.
				rsi.prsp = MakeResponse("R", ErrorCode.OfflineDecline, "Declined - Exceeds floor limit");
				rsi.prsp.MaskedCardNumber = rsi.cn?.MaskedCardNumber;
				context.entry.LogMessage("Info", "FailSafe FLOORLIMIT code in RequestProcessor - ProcessOfflineResponse was triggered", false, true);
			} else {
				// Offline approval: the approved amount is the requested charge, the approval code
				// is the verbal code if there is one, and the response card data is rebuilt from
				// the POS track fields.
				rsi.prsp.Decision = "A";
				rsi.prsp.ErrorCode = Error.ErrorNo(ErrorCode.OfflineAccept);
				rsi.prsp.Message = "ACCEPTED";
				rsi.prsp.ApprovalCode = rsi.preq.VerbalAuthCode;
				rsi.prsp.SerializedSignatureData = ConvertSignature(rsi.trsp);
				if (rsi.preq.ChargeAmount.HasValue)
					rsi.prsp.ApprovedAmount = rsi.preq.ChargeAmount.Value;
				rsi.trsp.CardData = MakeCardDataFromPosRequest();
				if (rsi.preq.Pos_originalChipData != null)
					rsi.trsp.OriginalChipData = rsi.preq.Pos_originalChipData;
			}
		}

		/// <summary>
		/// Sends an end-of-day request for the group code and level. The reply is logged with
		/// unneeded fields stripped, and its decision, request id and reason code go to the POS.
		/// </summary>
		private POSResponse RunEodRequest() {
			var req = new RequestMessage {
				storeId = rsi.preq.StoreId,
				terminalId = rsi.preq.TerminalId,
				merchantReferenceCode = rsi.preq.MerchantReferenceCode,
				clientApplication = ProductName,
				clientApplicationVersion = Version.ToString(),
				eodService = new EodService {
					run = "true",
					groupCode = rsi.preq.EodGroupCode,
					level = rsi.preq.eodLevel
				}
			};

			var rp = freewayDispatcher.RunFreewayRequest(req, false);
			LogStripping("FreewayResponse", Serialize.StripUselessFields(Serialize.SerializeToXml(rp)));

			rsi.prsp.Decision = rp.decision.Substring(0, 1);
			rsi.prsp.RequestId = rp.requestID;
			rsi.prsp.Message = rp.reasonCode;

			return rsi.prsp;
		}

		private string VoidTransaction(string messageType = "Info", string requestId = null) {
			return VoidTransaction(false, messageType, requestId);
		}

		/// <summary>
		/// Reverses a transaction. A Return request is built from the current rsi through
		/// MakeRequest, aimed at requestId or else rsi.trsp.RequestId, and sent straight to
		/// AuthorizePayment. With threadedLog, the request and reply go into a separate TOR entry
		/// that is emitted at once; otherwise the reply is logged to rsi.entry. messageType is the
		/// log title, and the reply decision is returned.
		/// </summary>
		private string VoidTransaction(bool threadedLog, string messageType = "Info", string requestId = null) {
			var t = MakeRequest(new POSRequestWrapper(POSRequestType.Return));
			t.RequestId = requestId ?? rsi.trsp.RequestId;
			TransactionResponse orsp = freewayDispatcher.AuthorizePayment(t);
			if (threadedLog) {
				//	the daemons don't nec. synchronize with events, i.e. LogEntry et al.  So do it here
				var le = new LogEntry("TOR");
				le.LogMessage(messageType, Serialize.SerializeToXmlWithScrubbing(t, "<CardNumber>", "<CvNumber>"), false, true);
				le.LogMessage(messageType, Serialize.SerializeToXmlWithScrubbing(orsp, "<Token>"), false, true);
				logger.EndMessage(le);
			} else {
				LogStripping(messageType, Serialize.SerializeToXmlWithScrubbing(orsp, "<Token>"));
			}
			return orsp.Decision;
		}

		private void VoidTransactionWithThread(string messageType = "Info", string requestId = null) {
			var t = MakeRequest(new POSRequestWrapper(POSRequestType.Return));
			t.RequestId = requestId ?? rsi.trsp.RequestId;
			var thread = new System.Threading.Thread(() => VoidTransaction(true, messageType, requestId));
			thread.Start();
		}

        /// <summary>
        /// Capture requests with a UseDCC value are rejected with decision E and false. The core
        /// RunRequest then skips the transaction but still writes database info and returns that
        /// response.
        /// </summary>
        private bool SanityCheckRequest()
        {
			if (rsi.preq.RequestType == POSRequestType.Capture) {
				if (!string.IsNullOrEmpty(rsi.preq.UseDCC)) {
					rsi.prsp = MakeResponse("E", ErrorCode.InvalidPOSRequest, "Capture requests may not include the UseDCC flag");
					return false;
				}
			}
			if (!CustomSanityCheck()) {
				rsi.prsp = CustomSanityCheckResponce();
			}
			return true;
		}

		/// <summary>
		/// Runs a gateway transaction, with the DCC inquiry first so that MakeRequest sees its
		/// election. A verbal auth while offline gets a locally built F/3022 reply carrying the
		/// verbal approval code. Offline mode, or a request id already in the offline table, gets a
		/// local offline decline. Only online requests reach the gateway; a non-follow-up then goes
		/// to VoidReAuth.
		/// </summary>
		private void RunFreewayRequest() {
			GetAllowDcc();
			rsi.treq = MakeRequest(rsi.rw);
			if (rsi.isVerbalAuth && offlineState.isOffline) {
				rsi.trsp = new TransactionResponse { Decision = "F", ErrorCode = "3022", ApprovalCode = rsi.preq.VerbalAuthCode, RequestId = rsi.preq.RequestId, ApprovedAmount = rsi.preq.ChargeAmount.Value };
				VoidReAuth(rsi.preq.RequestId);
			} else if (offlineState.isOffline || IsTransactionInOfflineTable(rsi.preq.RequestId)) {
				rsi.trsp = new TransactionResponse { Decision = "R", ErrorCode = Error.ErrorNo(ErrorCode.OfflineDecline) };
				VoidReAuth(rsi.preq.RequestId);
			} else {
				if (!rsi.allowIncrAuth && rsi.rw.IsAuthRequest) {
					throw new FigaroException(ErrorCode.IncrementalAuthorizationNotAllowedOnThisCard, "Incremental Authorization not allowed on this card");
				}

				if (rsi.rw.IsFreewayFollowupRequest) {
					rsi.trsp = UpdateFreewayRequest("Update", rsi.treq);
				} else {
					rsi.trsp = AuthorizeFreewayRequest("Transaction", rsi.treq);
					VoidReAuth(rsi.preq.RequestId);
				}
			}
		}

		/// <summary>
		/// Sends a follow-up carrying only the request, terminal and store ids and the signature,
		/// after logging the request with card number and CVV scrubbed.
		/// </summary>
		private TransactionResponse UpdateFreewayRequest(string entryName, TransactionRequest treq) {
			LogStripping(entryName + "Request", Serialize.SerializeToXmlWithScrubbing(treq, "<CardNumber>", "<CvNumber>"));
			var start = DateTime.Now;
			var data = new PaymentStateData();
			data.RequestID = treq.RequestId;
			data.TerminalId = treq.TerminalId;
			data.StoreId = treq.StoreId;
			data.Signature = treq.SigData;
			return freewayDispatcher.PerformFollowupRequest(data);
		}

		/// <summary>
		/// Logs a scrubbed clone with gift-card numbers masked, then sends the request either
		/// through EmulateSynolix or directly to AuthorizePayment, as decided below. ProcessorTime
		/// and a masked copy of the reply are logged before the unmasked reply is returned.
		/// </summary>
		private TransactionResponse AuthorizeFreewayRequest(string entryName, TransactionRequest treq) {
			TransactionResponse trsp;

			var treqMasked = ObjectCopier.Clone(treq);
			
			if (treqMasked.CardType == "gc" && !String.IsNullOrEmpty(treqMasked.CardNumber)) {
				treqMasked.CardNumber = "MaskedForSecurity";
			}
			
			LogStripping(entryName + "Request", Serialize.SerializeToXmlWithScrubbing(treqMasked, "<CardNumber>", "<CvNumber>"));

			var start = DateTime.Now;
			// The request's own treq goes through terminal emulation, which sends rsi.treq, when
			// the request carries card data, encrypted track 2 or clear track 2. All others, such
			// as the void of a re-auth, go straight to the gateway.
			if (treq == rsi.treq && (!(string.IsNullOrEmpty(rsi.cardData) && string.IsNullOrEmpty(rsi.preq.Pos_track2e)) || !string.IsNullOrEmpty(rsi.preq.Pos_track2)))
				trsp = EmulateSynolix();
			else {
				trsp = freewayDispatcher.AuthorizePayment(treq);
				// With lts1VoidMode on, a void answered with code 246 is reported as approved.
				if (treq.TransactionType == TransactionType.Void && trsp.ErrorCode == "246" && ConfigurationManagerEx.GetBooleanSetting("lts1VoidMode", false)) {
					trsp.Decision = "A"; //allows real voids on Host credit in all cases with the lts1VoidMode flag set.
				}
			}

			rsi.entry.AddAttribute("ProcessorTime", (DateTime.Now - start).TotalSeconds.ToString("0.###"));
			var k = Utilities.MaskCardData(trsp);
			LogStripping(entryName + "Response", Serialize.SerializeToXmlWithScrubbing(k, "<Token>"));

			return trsp;
		}

        /**
         * We should void a re-auth if all the following conditions are met:
         *  - The transaction was approved
         *  - The request was a reauth
         *  - The POSRequest was not marked with a KeepOriginalAuth = true
         *  - The TransactionRequest was not marked with a KeepOriginalAuth = true
         **/
		private void VoidReAuth(string requestId) {
			if (!(rsi.isReAuth && (rsi.trsp.Decision == "A") && !rsi.preq.KeepOriginalAuth) || rsi.treq.KeepOriginalAuth)
				return;
			POSRequestWrapper rwt = new POSRequestWrapper(POSRequestType.Return);
			// A new object, so AuthorizeFreewayRequest sends it straight to AuthorizePayment. It
			// carries only ids and the Return type, with token as the payment source.
			TransactionRequest treq = new TransactionRequest {
				RequestId = requestId,
				TransactionType = rwt.ToTransactionType(),
				TransactionMode = rwt.ToTransactionMode(),
				IsRefund = rwt.IsRefundRequest,
				TransactionTime = DateTime.Now.ToString(),
				PaymentDataSource = PaymentDataSource.Token,
				StoreId = rsi.preq.StoreId,
				TerminalId = rsi.preq.TerminalId,
				IndustryDataType = rsi.preq.IndustryType
			};

			AuthorizeFreewayRequest("Void", treq);
		}

        /** Emulates Synolix by running the request through the freewayDispatcher directly, then
         * fills in the masked card number from the swipe data when the dispatcher did not return one.
         **/
		private TransactionResponse EmulateSynolix() {
			// Without stored card data, the card data block is built from the POS track fields.
			if (string.IsNullOrEmpty(rsi.cardData))
				rsi.cardData = MakeCardDataFromPosRequest();
			var e = MakeCardSwipeEventsFromCardData(rsi.cardData);
			// Refund requests run in refund mode; all others run as purchases.
			var psd = new PaymentStateData { PaymentMode = rsi.rw.IsRefundRequest ? PaymentMode.Refund : PaymentMode.Purchase };
			var rsp = freewayDispatcher.AuthorizePayment(rsi.treq, psd, e);
			var trsp = freewayDispatcher.TransactionResponseFromAuthorizeResponseData(rsp);

			// When the dispatcher returns no masked number or card data, these are filled from the
			// swipe data that was used.
			MakeMaskedCardNumber(trsp, e);
			if (string.IsNullOrEmpty(trsp.CardData))
				trsp.CardData = rsi.cardData;

			return trsp;
		}

		/// <summary>
		/// Only fills an empty masked number, from clear track 2. The part before = is the card
		/// number, and the next four digits are the expiry as YYMM, reordered to MMYY, so =2512
		/// gives 1225. A track 2 without = throws IndexOutOfRangeException.
		/// </summary>
		private void MakeMaskedCardNumber(TransactionResponse trsp, CardSwipeEvents e) {
			if (!string.IsNullOrEmpty(trsp.MaskedCardNumber))
				return;

			if (!string.IsNullOrEmpty(e.pos.track2)) {
				var s = e.pos.track2.Split('=');
				var cn = new CardNumber(s[0], s[1].Substring(2, 2) + s[1].Substring(0, 2));
				trsp.MaskedCardNumber = cn.MaskedCardNumber;
				trsp.ExpiryDate = cn.ExpiryDate;
			}
		}

        /**
         * Builds the card data block from the track data in the POS request
         **/
		private string MakeCardDataFromPosRequest() {
			// Track fields take priority; otherwise the response's card data is reused, and
			// failing that the result is null.
			if (!string.IsNullOrEmpty(rsi.preq.Pos_track2e) || !string.IsNullOrEmpty(rsi.preq.Pos_track2)) {
				var sb = new CardDataBlock {
					[CardDataField.CardType] = rsi.preq.CardType,
					[CardDataField.EncMode] = rsi.preq.Pos_encMode,
					[CardDataField.EntryMode] = rsi.preq.Pos_entryMode,
					[CardDataField.MsrType] = rsi.preq.Pos_msrType,
					[CardDataField.Track2e] = rsi.preq.Pos_track2e,
					[CardDataField.TrackKsn] = rsi.preq.Pos_trackKsn,
					[CardDataField.Track2] = rsi.preq.Pos_track2,
					[CardDataField.Track2Len] = rsi.preq.Pos_track2len
				};
				return sb.Serialize();
			}
			else if (rsi.trsp.CardData != null)
				return rsi.trsp.CardData;
			else
				return null;
		}

		/// <summary>
		/// Card data starting with V= is in the CardDataBlock format; anything else is in the
		/// pipe-separated format.
		/// </summary>
		private CardSwipeEvents MakeCardSwipeEventsFromCardData(string cardData) {
			if (cardData.StartsWith("V="))
				return MakeCardSwipeEventsFromNewCardData(cardData);
			else
				return MakeCardSwipeEventsFromOldCardData(cardData);
		}

		private CardSwipeEvents MakeCardSwipeEventsFromNewCardData(string cardData) {
			var sb = CardDataBlock.Parse(cardData);
			var csEvents = new CardSwipeEvents(sb);
			// Chip data missing from the block falls back to the POS request, then to the
			// transaction request.
			if (csEvents.pos.chipData == null)
				csEvents.pos.chipData = rsi.preq.Pos_chipData ?? rsi.treq.ChipData;
			return csEvents;
		}

		/// <summary>
		/// Two pipe fields are track1|track2 from a swipe. Any other count is read by position as
		/// cardType|encMode|entryMode|msrType|track2e|trackKsn|track2, with chip data and PIN
		/// fields taken from the current request.
		/// </summary>
		private CardSwipeEvents MakeCardSwipeEventsFromOldCardData(string cardData) {
			var csEvents = new CardSwipeEvents { pos = new Pos() };
			var s = cardData.Split('|');
			if (s.Length == 2) {
				csEvents.pos = new Pos {
					track1 = s[0],
					track2 = s[1],
					entryMode = "swiped",
					fallbackReason = rsi.preq.FallBackReason
				};
			} else {
				string cardType = s[0];
				string encMode = s[1];
				string entryMode = s[2];
				string msrType = s[3];
				string track2e = s[4];
				string trackKsn = s[5];
				string track2 = s[6];
				csEvents.pos = new Pos {
					trackKsn = trackKsn,
					track2e = track2e,
					msrType = msrType,
					entryMode = entryMode,
					encMode = encMode,
					fallbackReason = rsi.preq.FallBackReason,
					track2 = track2
				};
				csEvents.TrackKsn = trackKsn;
				csEvents.CardType = cardType;
				csEvents.MsrType = msrType;
				csEvents.pos.chipData = rsi.preq.Pos_chipData ?? rsi.treq.ChipData;
				csEvents.PinBlock = rsi.preq.pinBlock;
				csEvents.PinKsn = rsi.preq.pinKSN;
			}

			return csEvents;
		}

		/// <summary>
		/// Logs under the given title after StripUselessFields removes unneeded fields and LaneId.
		/// </summary>
		private void LogStripping(string title, string s) {
			rsi.entry.LogMessage(title, Serialize.StripUselessFields(s, "LaneId"), false, true);
		}

        private static Exception CreateUnknownWorkstationException(string wskey)
        {
            return new FigaroException(ErrorCode.WorkstationIDUnknown, "Unknown workstation ID: " + wskey);
        }

        /**
         * Retrieves the open connection for the request's workstation and lane.
         * If that connection does not exist, the exceptionFormatter supplies the exception to throw.
         **/
        private SynolixConnection GetSynolixConnection(POSRequest preq, Func<string, Exception> exceptionFormatter) {
			return connMgr.GetConnection(preq.WorkstationId, preq.LaneId, exceptionFormatter);
		}

        /// <summary>
        /// Runs a DCC inquiry on the lane device only for an initial request, with a connection
        /// registry, a connection found for this workstation, a foreign card, UseDCC true and a
        /// non-refund type. The device's answer becomes Accepted or Declined; otherwise the state
        /// is Unknown and MakeRequest falls back to the UseDCC flag. The inquiry leaves rsi.treq
        /// and rsi.trsp set, and MakeRequest builds on them.
        /// </summary>
        private void GetAllowDcc() {
			if (!rsi.isInitialRequest || connMgr == null)
				return;
			var conn = GetSynolixConnection(rsi.preq, null);

			if (conn != null &&
				LogSinks.IsForeignCard(rsi.cn.MaskedCardNumber) &&
				StringEx.ToBool(rsi.preq.UseDCC, false) &&
				rsi.preq.RequestType != POSRequestType.Refund) {
				RunSynolixRequest(new POSRequestWrapper(POSInternalRequestType.DccInquiry), conn);
				rsi.dccElected = (rsi.trsp.DccElected) ? DCCState.Accepted : DCCState.Declined;
			} else
				rsi.dccElected = DCCState.Unknown;
		}

        private SignatureFormatType GetPreferredSignatureFormat() {
			if (rsi.preq.SignatureFormat != SignatureFormatType.None) { 
				return rsi.preq.SignatureFormat;
			}

			return SignatureFormatType.None;
		}

        /// <summary>
        /// Builds the TransactionRequest for a request type. Signature, device update and abort
        /// commands carry only their flag and LaneId. Follow-ups clone the previous rsi.treq and
        /// overwrite ids, signature and type. Everything else clones the previous rsi.treq, which
        /// holds the inquiry request after a DCC inquiry, and overwrites it from rsi.preq, rsi.cn
        /// and configuration.
        /// </summary>
        private TransactionRequest MakeRequest(POSRequestWrapper rw) {
			if (rw.req == POSInternalRequestType.RequestSignature)
				return new TransactionRequest { GetSignature = true, LaneId = rsi.preq.LaneId };
			else if (rw.req == POSInternalRequestType.ForceDeviceUpdate)
				return new TransactionRequest { ForceDeviceUpdate = true, LaneId = rsi.preq.LaneId };
			else if (rw.req == POSInternalRequestType.Abort)
				return new TransactionRequest { Abort = true, LaneId = rsi.preq.LaneId };
			else if (rw.IsFreewayFollowupRequest) {
				var f = ObjectCopier.Clone(rsi.treq);
				f.SigData = rsi.preq.SigData;
                f.StoreId = rsi.preq.StoreId;
				f.RequestId = rsi.preq.RequestId;
				f.TerminalId = rsi.preq.TerminalId;
				f.TransactionType = rw.ToTransactionType();

				return f;
			} else {
				var t = ObjectCopier.Clone(rsi.treq);
				// A missing charge amount becomes 0.00, which is also sent as OriginalAmount.
				var chargeAmount = GetDecimal(rsi.preq.ChargeAmount);
				var tipAmount = rsi.preq.TipAmount;
				t.SignatureFormat = GetPreferredSignatureFormat();
				var hstAmount = rsi.preq.HSTAmount;
				var gstAmount = rsi.preq.GSTAmount;
				var pstAmount = rsi.preq.PSTAmount;
				var qstAmount = rsi.preq.QSTAmount;

				t.Items = rsi.preq.Items;
				t.TransactionAmount = chargeAmount;
				// Currency defaults to 840 when the request gives none.
				t.Currency = rsi.preq.Currency ?? "840";
				t.QuickServeFloorLimit = rsi.preq.QuickServeFloorLimit;
				t.TaxAmount = rsi.preq.TaxAmount;

				/** Customer and tax fields **/
				t.CustomerPONumber = rsi.preq.CustomerPONumber;
				t.CustomerPODate = rsi.preq.CustomerPODate;
				t.CustomerCode = rsi.preq.CustomerCode;
				t.HSTAmount = hstAmount;
				t.GSTAmount = gstAmount;
				t.PSTAmount = pstAmount;
				t.QSTAmount = qstAmount;
				t.TipAmount = tipAmount;

				/** Transaction Modes **/
				t.TransactionType = rw.ToTransactionType();
				t.TransactionMode = rw.ToTransactionMode();
				t.CreateTokenOnly = rw.req == POSInternalRequestType.CreateTokenOnly;
				t.CardRead = rw.req == POSInternalRequestType.CardRead;

                /** Synolix and Freeway Specific fields **/
                t.TokenDynExp = rsi.preq.TokenDynExp;
                t.MerchantReferenceCode = rsi.preq.MerchantReferenceCode;
                t.ClientApplication = ProductName;
			    t.ClientApplicationVersion = Version.ToString();
				t.ClientEnvironment = rsi.preq.ClientEnvironment;

                /** Reference data **/
				t.InvoiceNumber = rsi.preq.InvoiceNumber;
				DateTime invoiceDate;
				// A parseable invoice date is resent in the universal sortable u format; an
				// unparseable one leaves the cloned value.
				if (DateTime.TryParse(rsi.preq.InvoiceDate, out invoiceDate)) {
					t.InvoiceDate = invoiceDate.ToString("u");
				}
				// The sequenceNumberSetToInvoiceNumber setting sends the invoice number as the POS
				// sequence number instead of Pos_sequenceNumber.
				if (ConfigurationManagerEx.GetBooleanSetting("sequenceNumberSetToInvoiceNumber", false)) {
					t.PosSequenceNumber = rsi.preq.InvoiceNumber;
				} else {
					t.PosSequenceNumber = rsi.preq.Pos_sequenceNumber;
				}
				
				/** Card and EMV data **/
				if (!String.IsNullOrEmpty(rsi.preq.TokenType)) {
					// An explicit token type is sent as given. Otherwise the parsed card's token
					// type is used, and its card type is also written back into rsi.preq.
					t.TokenType = rsi.preq.TokenType;
                    t.CardType = rsi.cn.CardType;
                } else {
					t.TokenType = rsi.cn.TokenType;
					t.CardType = rsi.cn.CardType;
					rsi.preq.CardType = rsi.cn.CardType;
				}
				t.OriginalAmount = chargeAmount.ToString();
				t.IsRefund = rw.IsRefundRequest;
				t.TransactionTime = DateTime.Now.ToString();
				t.CardNumber = rsi.cn.Token;
				t.ExpiryDate = rsi.cn.ExpiryDate;
				t.CvNumber = rsi.cn.CvNumber;
                t.KeepOriginalAuth = rsi.preq.KeepOriginalAuth;

                /** Payment Data source **/
				t.PaymentDataSource = !string.IsNullOrEmpty(rsi.preq.RequestId) &&
									  string.IsNullOrEmpty(rsi.preq.VerbalAuthCode)
					? PaymentDataSource.Token
					: PaymentDataSource.Swiped;
                
                /** Only include EMV ChipData on the initial request, every time for capture, and never again otherwise **/
				if (rw.IsCaptureRequest) {
					// Captures take Pos_chipData and initial requests take Pos_originalChipData,
					// each only when the cloned request has no chip data. Every other request
					// sends null.
					if (String.IsNullOrEmpty(t.ChipData))
						t.ChipData = rsi.preq.Pos_chipData;
				} else if (rsi.isInitialRequest) {
					if (String.IsNullOrEmpty(t.ChipData))
						t.ChipData = rsi.preq.Pos_originalChipData;
				} else {
					t.ChipData = null;
				}
				
                /** Partial pre-authorization **/
				t.AllowPartial = rsi.preq.AllowPartial;

				// Signature data is sent only with captures.
				t.SigData = rw.IsCaptureRequest  ? rsi.sigCapData : null;

                /** Set the request ID based on whether or not this is a verbal authorization **/
                if (!String.IsNullOrEmpty(rsi.preq.VerbalAuthCode)) {
                    // Verbal authorizations are sent without a request id.
                    t.RequestId = null;
				} else
					t.RequestId = rsi.preq.RequestId;

                /** Boolean flags **/
				if (rsi.dccElected == DCCState.Unknown) {
					// Without a DCC inquiry result the UseDCC flag decides; otherwise the device's
					// election does.
					t.UseDcc = StringEx.ToBool(rsi.preq.UseDCC, false);
				} else {
					t.UseDcc = rsi.dccElected == DCCState.Accepted;
				}
				t.DisableSAF = StringEx.ToBool(rsi.preq.DisableSAF, false);
				t.IsToken = rsi.cn.IsToken;
				t.UpdateToken = StringEx.ToBool(rsi.preq.UpdateToken, false);

				/** Store and Terminal ID's for route-to-terminal **/
                t.StoreId = rsi.preq.StoreId;
				t.TerminalId = rsi.preq.TerminalId;

				/** Tells the Dispatcher that this transaction should be emulated offline **/
				t.ForceOffline = offlineState.userOffline;
				t.VerbalAuthCode = rsi.preq.VerbalAuthCode;
				t.IndustryDataType = rsi.preq.IndustryType;
				SetupHotelData(t);
				SetupBillData(t);
				t.ClerkId = rsi.preq.ClerkId;
				t.LaneId = rsi.preq.LaneId;
                t.FloorLimit = CurrentFloorLimit(rsi);
                // Marked offline when the POS says so, when rsi flags an offline transaction, or
                // for any verbal authorization.
                t.Offline = rsi.preq.Offline || rsi.isOfflineTransaction || rsi.isVerbalAuth;
                

				if (!string.IsNullOrEmpty(rsi.preq.RegisterNumber))
					t.RegisterNumber = rsi.preq.RegisterNumber;

                //Multi-Currency
				if (rw.req == POSInternalRequestType.DccInquiry) {
					t.DCCInquiryOnly = true;
					t.MaskedCardNumber = rsi.cn.MaskedCardNumber;
				}

				// A reply from an earlier step, such as the DCC inquiry, supplies the exchange
				// rate, foreign amount, margin and currency.
				if (rsi.trsp != null) {  // only when recommit
					t.ExchangeRate = rsi.trsp.ExchangeRate;
					t.ForeignAmt = rsi.trsp.ForeignAmount;
					t.Margin = rsi.trsp.Margin;
					t.ForeignCurrency = rsi.trsp.ForeignCurrency;
					t.ForeignCurrencyAlpha = rsi.trsp.ForeignCurrencyAlpha;
				}

				return t;
			}
        }

        /** Set hotel specific fields in the Freeway TransactionRequest **/
        private void SetupHotelData(TransactionRequest treq) {
			// Hotel fields are set only for industry type hotel, in any letter case. ParseAnyDate
			// results equal to DateTime.MaxValue are treated as no date. With both dates present,
			// a check-out two days after check-in gives ExpectedDuration 2.
			if (!String.IsNullOrEmpty(rsi.preq.IndustryType) &&
				 rsi.preq.IndustryType.Equals("hotel", StringComparison.InvariantCultureIgnoreCase)) {
				treq.IndustryDataType = "hotel";
				treq.FolioNumber = rsi.preq.Hotel_FolioNumber;
				DateTime c = DateTimeEx.ParseAnyDate(rsi.preq.Hotel_CheckInDate);
				DateTime e = DateTimeEx.ParseAnyDate(rsi.preq.Hotel_CheckOutDate);

				treq.CheckinDate = c == DateTime.MaxValue ? null : c.ToString("yyyy-MM-dd");
				treq.CheckoutDate = e == DateTime.MaxValue ? null : e.ToString("yyyy-MM-dd");
				if (c != DateTime.MaxValue && e != DateTime.MaxValue)
					treq.ExpectedDuration = (e - c).Days.ToString();

				treq.RoomRate = rsi.preq.Hotel_RoomRate;
			}
        }

        /** Setup the Avs Data fields if present in the Synolix Request **/
        private void SetupBillData(TransactionRequest treq) { 
			// Every billing field is copied as is, null values included.
			treq.FirstName = rsi.preq.BillTo_FirstName;
			treq.LastName = rsi.preq.BillTo_LastName;
            treq.Street1 = rsi.preq.BillTo_Street1;
            treq.Street2 = rsi.preq.BillTo_Street2;
			treq.City = rsi.preq.BillTo_City;
			treq.State = rsi.preq.BillTo_State;
			treq.PostalCode = rsi.preq.BillTo_PostalCode;
			treq.CustomerId	= rsi.preq.CustomerId;
			treq.EnableAVS = rsi.preq.EnableAVS;
		}

		#endregion
		#region Synolix Emulation

		private void RunSynolixRequest(POSRequestWrapper rw) {
			RunSynolixRequest(rw, null);
		}

		/// <summary>
		/// Card data or a track KSN sends the request through EmulateSynolix, and the card number
		/// is re-read from its reply. Otherwise the request goes to the lane connection. An already
		/// locked connection fails with MultipleWPPClientRequests, and a send failure disposes the
		/// connection and becomes WppClientCommError. ProcessorTime is recorded either way, and the
		/// reply is logged through a masked copy.
		/// </summary>
		private void RunSynolixRequest(POSRequestWrapper rw, SynolixConnection existingConn) {
			rsi.treq = MakeRequest(rw);

            /* If the POSRequest looks like an EMV request or a fallback is involved, then emulate Synolix. 
             * The Merchant is responsible for doing a lot of the same processing that Synolix does normally,
             * which is why we have EMV heavy code in both places.
             */
			if (!string.IsNullOrEmpty(rsi.preq.Pos_trackKsn) || !string.IsNullOrEmpty(rsi.cardData)) {
				rsi.trsp = EmulateSynolix();
				rsi.cn = new CardNumber(rsi.trsp);
			} else {
				LogStripping("ClientRequest", Serialize.SerializeToXmlWithScrubbing(rsi.treq, "<CardNumber>", "<CvNumber>"));
				var conn = existingConn ?? GetSynolixConnection(rsi.preq, CreateUnknownWorkstationException);

				if (!conn.TryLock())
					throw new FigaroException(ErrorCode.MultipleWPPClientRequests, $"Connection {conn} already in use");

				var start = DateTime.Now;
				try {
					rsi.trsp = conn.SubmitTransactionRequest(rsi.entry, rsi.treq, clientTimeout);
				}
				catch (Exception e) {
					rsi.entry.LogMessage(e);
					try { conn.Dispose(); } catch { }
					throw new FigaroException(ErrorCode.WppClientCommError, $"Connection to '{conn}' lost");
				}
				finally {
					rsi.entry.AddAttribute("ProcessorTime", (DateTime.Now - start).TotalSeconds.ToString("0.###"));
				}

				var m = MaskSensitiveData(rsi.trsp);
				LogStripping("ClientResponse", Serialize.SerializeToXmlWithScrubbing(m, "<Token>"));
			}
		}

		/// <summary>
		/// Returns a clone with track 1 and track 2 replaced, for logging; the caller's response
		/// keeps its values.
		/// </summary>
		private TransactionResponse MaskSensitiveData(TransactionResponse response) {
			var cp = response.Clone();
			if (cp.Track2 != null)
				cp.Track2 = "MaskedForSecurity";
			if (cp.Track1 != null)
				cp.Track1 = "MaskedForSecurity";
			return cp;
		}

		/// <summary>
		/// Same masking for POSResponse logging.
		/// </summary>
		private POSResponse MaskSensitiveData(POSResponse response) {
			var cp = response.Clone();
			if (cp.Track2 != null)
				cp.Track2 = "MaskedForSecurity";
			if (cp.Track1 != null)
				cp.Track1 = "MaskedForSecurity";
			return cp;
		}

		private decimal GetDecimal(decimal? p) {
			var m = p;
			return m.HasValue ? m.GetValueOrDefault() : 0.00M;
		}

		#endregion
		#region FccMsrAdapter

		/// <summary>
		/// Any decision other than A, null included, counts as declined.
		/// </summary>
		public bool Declined() {
			return rsi.prsp.Decision != "A";
		}

		/// <summary>
		/// Adapter path for a raw RequestMessage. The message is mapped into rsi, database info is
		/// read, and the original message goes to the dispatcher. The reply is converted into a
		/// TransactionResponse so that MakeResponse can build rsi.prsp for the database write. The
		/// caller receives the raw ReplyMessage, not the POSResponse.
		/// </summary>
		internal ReplyMessage RunRequest(RequestMessage req, LogEntry entry) {
			Utilities.LogRequest(entry, req);
			rsi = new RequestStateInfo { entry = entry };
			freewayDispatcher = new FigaroFreewayDispatcher(new ConfigHelper(freewayConfigProvider), logger, entry);
			RequestMessageToPosRequest(req, rsi);
			database.AccessDatabaseBefore(rsi);
			ReplyMessage rsp = freewayDispatcher.RunFreewayRequest(req, false);
			var x = freewayDispatcher.MakeAuthorizeResponseData(rsp);
			rsi.trsp = freewayDispatcher.TransactionResponseFromAuthorizeResponseData(x);
			MakeResponse();
			database.WriteDatabaseAfter(rsi);
			return rsp;
		}

		private void RequestMessageToPosRequest(RequestMessage req, RequestStateInfo rsi) {
			// The services present become request-type flags. Both services give Authorize
			// combined with Capture, and neither gives 0.
			POSRequestType rt = 0;
			if (req.ccAuthService != null)
				rt |= POSRequestType.Authorize;
			if (req.ccCaptureService != null)
				rt |= POSRequestType.Capture;
			rsi.rw = new POSRequestWrapper(rt);
			// No orderRequestID means an initial request.
			rsi.isInitialRequest = req.orderRequestID == null;
			rsi.updateDatabaseInfo = true;
			if (req.pos != null) {
				// Without track 1, the card data is
				// cardType|encMode|entryMode|msrType|track2e|trackKsn. With track 1 it is the
				// two-field track1|track2 form, which MakeCardSwipeEventsFromOldCardData treats as
				// a swipe.
				if (req.pos.track1 == null) {
					string cardType = req.card == null ? "" : req.card.cardType, encMode = req.pos.encMode,
						entryMode = req.pos.entryMode, msrType = req.pos.msrType, track2e = req.pos.track2e, trackKsn = req.pos.trackKsn;
					rsi.cardData = cardType + "|" + encMode + "|" + entryMode + "|" + msrType + "|" + req.pos.track2e + "|" + req.pos.trackKsn;
				} else {
					rsi.cardData = req.pos.track1 + "|" + req.pos.track2;
				}
			}
			rsi.preq.Hotel_FolioNumber = req.hotelData == null ? null : req.hotelData.folioNumber;
			rsi.preq.MerchantReferenceCode = req.merchantReferenceCode;
			rsi.preq.StoreId = req.storeId;
			rsi.preq.TerminalId = req.terminalId;
			rsi.preq.ClientEnvironment = req.clientEnvironment;
			rsi.preq.VerbalAuthCode = req.ccAuthService == null ? null : req.ccAuthService.verbalAuthCode;
			// purchaseTotals is read unconditionally; a tip is parsed with Convert.ToDecimal when
			// present.
			if (!string.IsNullOrEmpty(req.purchaseTotals.tipAmount))
				rsi.preq.TipAmount = Convert.ToDecimal(req.purchaseTotals.tipAmount);
			rsi.cn = new CardNumber(req);
		}


		#endregion

	}
}
