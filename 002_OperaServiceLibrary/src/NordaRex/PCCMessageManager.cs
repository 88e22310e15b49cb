/*
 * Creates the stream and reader objects for this protocol and maps command type tokens to readable
 * request names.
 */
namespace OperaServiceLibrary.NordaRex
{
    using System.Collections.Generic;
    using System.IO;
    using WelsaLor;

    #region IStreamMessageManager Members

    public class PCCMessageManager : IStreamMessageManager
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards; keys are the full
        /// command field, such as "&amp;UM4".
        /// </summary>
        private static Dictionary<string, string> requestTypeLookup;

        static PCCMessageManager()
        {
            requestTypeLookup = new Dictionary<string, string>();
            requestTypeLookup["&UM4"] = "SALE/AUTH REQUEST";
            requestTypeLookup["&UM9"] = "VOID";
            requestTypeLookup["&UM19"] = "GRATUITY";
            requestTypeLookup["&UM8"] = "CREDIT";
            requestTypeLookup["&UM13"] = "POST AUTH";
            requestTypeLookup["&UM10"] = "VOID CREDIT";
            requestTypeLookup["&UM50"] = "LOYALTY POINTS INCREMENT";
            requestTypeLookup["&UM51"] = "LOYALTY REDEEM VALUE";
            requestTypeLookup["&UM52"] = "LOYALTY DECREMENT POINTS";
            requestTypeLookup["&UM60"] = "ATOMIC TRANSACTION";
            requestTypeLookup["&UM61"] = "ATOMIC INQUIRY";
            requestTypeLookup["&UM62"] = "ATOMIC VOID";
            requestTypeLookup["&UM80"] = "ISSUE GIFT CARD";
            requestTypeLookup["&UM81"] = "INCREMENT GIFT CARD";
            requestTypeLookup["&UM94"] = "DEBIT REQUEST";
            requestTypeLookup["&UM98"] = "Startup Message";
        }

        public static string GetRequestTypeName(string reqtype)
        {
            string result;
            // TryGetValue leaves result null on a miss, so an unknown command type gives null
            // instead of throwing.
            requestTypeLookup.TryGetValue(reqtype, out result);
            return result;
        }

        /// <summary>
        /// Create a message stream from the specified base stream.
        /// </summary>
        /// <param name="baseStream">Host stream</param>
        /// <returns>Message stream</returns>
        public IMessageStream GetStream(Stream baseStream)
        {
            return new PCCMessageStream(baseStream);
        }

        /// <summary>
        /// Create a message parser.
        /// </summary>
        /// <returns>Message parser</returns>
        public IMessageReader GetReader()
        {
            // Each call returns a new reader with its own parse state, so using one reader per
            // stream keeps partial messages from different streams apart.
            return new PCCMessageReader();
        }

        #endregion
    }
}
