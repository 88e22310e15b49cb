/*
 * Carries the request and response objects and flags for one transaction. The four request and
 * response fields start as new objects, while rw, cn and entry start null.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary
{
    using ResponseBase = WelsaLor.ResponseBase;

    //
    // Used to hold state between requests
    //
    public class RequestStateInfo
    {
        public WelsaLor.TransactionRequest treq = new WelsaLor.TransactionRequest();
        public WelsaLor.TransactionResponse trsp = new WelsaLor.TransactionResponse();
        public WelsaLor.POSRequestWrapper rw;
        public WelsaLor.POSRequest preq = new WelsaLor.POSRequest();
        public WelsaLor.POSResponse prsp = new WelsaLor.POSResponse();
        public WelsaLor.Utilities.CardNumber cn;
        public bool updateDatabaseInfo;
        public string cardData;
        public bool allowIncrAuth { get; set; }
        public string sigCapData { get; set; }
        public Exception ex { get; set; }
        public bool isInitialRequest { get; set; }
        public bool isReAuth { get; set; }
        public WelsaLor.Utilities.LogEntry entry;
        public DCCState dccElected { get; set; }
        public bool isOfflineTransaction { get; set; }
        /// <summary>
        /// Only code in this assembly can set isVerbalAuth and tor; anyone can read them.
        /// </summary>
        public bool isVerbalAuth { get; internal set; }
        public bool isFreewayRequest { get; set; }
        public bool tor { get; internal set; }
        /// <summary>
        /// Starts at 0 until code assigns it.
        /// </summary>
        public int prevError;

        public string fccRequestId;
    }
}
