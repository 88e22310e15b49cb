/*
 * Turns error codes and exceptions into POS error responses and decides whether a response counts
 * as an offline result. Each Response overload yields a POSResponse with decision "E", or passes
 * one through; along the way, codes in systemErrors are written to the event log. The
 * IsOfflineResponse overloads all end in the string version, which parses the error code with
 * Convert.ToInt32, so a non-numeric code throws there. IsFreewayOffline parses first, so it avoids
 * that throw.
 */
using System;
using System.Collections.Generic;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    public class Error
    {
        /// <summary>
        /// IsSystemException checks membership here; only these codes reach Logger.WriteEventLog
        /// from the Response overloads.
        /// </summary>
        internal static List<ErrorCode> systemErrors = new List<ErrorCode>
            {
                ErrorCode.TimeoutReversalFailure,
                ErrorCode.NoWorkstationIdSpecified,
                ErrorCode.WorkstationIDUnknown,
                ErrorCode.UnsupportedOperaMessage,
                ErrorCode.TransactionIdNotFound,
                ErrorCode.DatabaseAccessFailure,
                ErrorCode.InternalError,
                ErrorCode.WppClientCommError,
                ErrorCode.OperaConnectionLost,
                ErrorCode.TokenDecryptionFailure,
                ErrorCode.MultipleWPPClientRequests,
                ErrorCode.InvoiceServiceCommError,
                ErrorCode.InvoiceServiceSumError
            };

        /// <summary>
        /// Read once when the type initializes. When true, a decision of "F" counts as offline in
        /// IsOfflineResponse even with no offline error code.
        /// </summary>
        private static bool offlineFailureEnabled = ConfigurationManagerEx.GetBooleanSetting("offlineFailureEnabled", true);
        
        /// <summary>
        /// The decision must be "A", so the "F" rule in IsOfflineResponse can never make this true.
        /// Only the three offline error codes can.
        /// </summary>
        public static bool WasApprovedOffline(RequestStateInfo rsi)
        {
            // did they actually answer with an approval?
            if (rsi.prsp.Decision != "A") return false;
            // Was this actually approved offline?
            if (!IsOfflineResponse(rsi.prsp.Decision, rsi.prsp.ErrorCode)) return false;
            return true;
        }

        public static bool IsOfflineResponse(TransactionResponse trsp, bool isOffline = false)
        {
            return IsOfflineResponse(trsp.Decision, trsp.ErrorCode, isOffline);
        }

        internal static bool IsOfflineResponse(POSResponse prsp)
        {
            return IsOfflineResponse(prsp.Decision, prsp.ErrorCode);
        }

        /// <summary>
        /// Example: decision "F" with error code "0" and offlineFailureEnabled false gives false.
        /// Passing isOffline true for the same input gives true. Any decision with OfflineAccept,
        /// OfflineDecline or RequestNotAllowedOffline gives true.
        /// </summary>
        public static bool IsOfflineResponse(string decisionCode, string errorCode, bool isOffline = false)
        {
            var ec = (ErrorCode)Convert.ToInt32(errorCode);
            var rv = ec == ErrorCode.OfflineAccept ||
                      ec == ErrorCode.OfflineDecline ||
                      ec == ErrorCode.RequestNotAllowedOffline;

            if (offlineFailureEnabled || isOffline)
                rv = decisionCode == "F" || rv;
    
            return rv;
        }

        public static string ErrorNo(ErrorCode ec)
        {
            return ((int)ec).ToString();
        }
	
        public static POSResponse Response(ErrorCode ec)
        {
            POSResponse prsp = new POSResponse();
	    
            prsp.Decision = "E";
            prsp.ErrorCode = Error.ErrorNo(ec);
            prsp.Message = ec.ToString();
	    
            return prsp;
        }

        internal static POSResponse Response(POSResponse prsp)
        {
            // The ErrorCode string must be numeric, or Convert.ToInt32 throws before any logging.
            int ec = Convert.ToInt32(prsp.ErrorCode);

            if (IsSystemException((ErrorCode)ec))
                Logger.WriteEventLog(ec, prsp.Message);

            return prsp;
        }

        internal static POSResponse Response(Exception ex)
        {
            int ec;
            // these will be coming from a different assembly so we can't key off of the exception type
            if (ex is FigaroException)
            {
                FigaroException figaroEx = (FigaroException)ex;
                ec = (int)figaroEx.errorCode;

                if (figaroEx.IsSystemException())
                    Logger.WriteEventLog(ec, ex.ToString());
            }
            else
            {
                // Messages built in the "<code> <text>" form parse back to their code, e.g. "3005
                // Timeout" gives 3005. A message whose first word is not a number falls back to
                // 3012.
                var splits = ex.Message.Split(' ');
                if (!int.TryParse(splits[0], out ec))
                    ec = 3012;
            }

            POSResponse prsp = new POSResponse();
            prsp.Decision = "E";
            prsp.ErrorCode = ec.ToString();
            prsp.Message = ex.Message;
            return prsp;
        }
    
        internal static bool IsFreewayOffline(TransactionResponse trsp)
        {
            int ec;
            // TryParse runs first, so a non-numeric code returns false before IsOfflineResponse
            // can throw. Example: "2005" passes this check, but "3012" does not.
            bool good = int.TryParse(trsp.ErrorCode, out ec) && ec < 3000;  // any ec < 3000 is Freeway or Merc

            return good && IsOfflineResponse(trsp);
        }

        internal static bool IsSystemException(ErrorCode errorCode)
        {
            return systemErrors.Contains(errorCode);
        }
    }
}
