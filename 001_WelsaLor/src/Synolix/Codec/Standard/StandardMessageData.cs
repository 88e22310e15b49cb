/*
 * Raw form of one message: header, function code, lane id, key/value arguments and an optional
 * Exception.
 */
using System;
using System.Collections.Generic;

namespace Synolix.Codec.Standard
{
    public class StandardMessageData
    {
        public string HeaderData { get; set; }
        public string FunctionCode { get; set; }
        /// <summary>
        /// A list rather than a dictionary, so argument order is kept and a key may repeat.
        /// </summary>
        public List<KeyValuePair<string, string>> Arguments { get; set; }
        public int LaneId { get; set; }

        public Exception Exception { get; set; }
    }
}
