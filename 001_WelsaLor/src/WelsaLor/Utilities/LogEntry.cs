/*
 * Builds one XML-shaped log record in memory and turns it into a QueuedLogEvent. The constructor
 * records type and timestamp attributes, the LogMessage overloads append child elements or raw
 * text to a UTF-8 stream over a MemoryStream, and EndMessage wraps that buffered text in a root
 * element that carries every attribute. LogMessageAndEmit adds an exception, raises the level to
 * Error and passes the entry to the logger's EndMessage.
 */
using MsrLib.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;

namespace WelsaLor.Utilities
{
    public class LogEntry
    {
        StreamWriter sw;
        MemoryStream ms;
        string rootName;
        public bool DontLog { get; set; }
        /// <summary>
        /// Local time to the millisecond, used for the root's timeStamp attribute and for each
        /// child element.
        /// </summary>
        static string timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Keyed by attribute name, so adding a name again replaces its value. EndMessage writes
        /// the attributes in the dictionary's enumeration order.
        /// </summary>
        Dictionary<string, string> attributes = new Dictionary<string, string>();

        public string LogType { get; set; }
        /// <summary>
        /// Starts at Info; within this class only LogMessageAndEmit changes it, to Error.
        /// </summary>
        private MsrLogLevel _logLevel = MsrLogLevel.Info;
        public MsrLogLevel LogLevel
        {
            get { return _logLevel; }
        }

        public LogEntry(string type, string rootName = "LogEntry")
        {
            // LogType is always "default" here; the type argument goes only into the "type"
            // attribute.
            this.LogType = "default";
            this.DontLog = false;
            this.ms = new MemoryStream();
            sw = new StreamWriter(ms, Encoding.UTF8);
            AddAttribute("type", type);
            AddAttribute("timeStamp", DateTime.Now.ToString(timeFormat));
            this.rootName = rootName;
        }

        public void AddAttributes(params string[] pairs)
        {
            // Pairs are read as name, value, name, value; ("a","1","b","2") adds a=1 and b=2. The
            // loop expects an even count.
            for (int i = 0; i < pairs.Length; i += 2)
                AddAttribute(pairs[i], pairs[i + 1]);
        }

        public void AddAttribute(string attribute, string value)
        {
            attributes[attribute] = value;
        }

        internal QueuedLogEvent EndMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<" + rootName);
            foreach (KeyValuePair<string, string> pair in attributes)
                sb.AppendFormat(" {0}=\"{1}\"", pair.Key, pair.Value);
            sb.Append(">");
            // Flush pushes the writer's buffered text into the MemoryStream before it is rewound;
            // without it, recent children would be missing from the record.
            sw.Flush();
            ms.Position = 0;
            // With root "LogEntry" and type "X", the result is <LogEntry type="X" timeStamp="...">
            // followed by the buffered children and </LogEntry> plus CRLF.
            StreamReader sr = new StreamReader(ms);
            return new QueuedLogEvent()
            {
                message = sb.ToString() + sr.ReadToEnd() + string.Format("</{0}>\r\n", rootName),
                type = LogType
            };
        }

        public void LogMessage(string name, string message, bool encode = false, bool skipHeader = true)
        {
            // Drops everything up to and including the first "?>", so an embedded document does
            // not place an XML declaration inside the record.
            if (skipHeader && message.StartsWith("<?xml"))
                message = message.Substring(message.IndexOf("?>", 1) + 2);
            if (encode)
                message = XmlDocumentEx.GetInnerXml(message);
            // name is used as both the opening and the closing tag, and each child gets its own
            // write-time timestamp.
            sw.Write(string.Format("<{0} timeStamp=\"{1}\">{2}</{0}>\r\n", name, DateTime.Now.ToString(timeFormat), message));
        }

        public void LogMessageAndEmit(Logger logger, Exception ex)
        {
            LogMessage(ex);
            // The level is set before handing off, so logger.EndMessage sees Error.
            this._logLevel = MsrLogLevel.Error;
            logger.EndMessage(this);
        }

        public void LogMessage(Exception ex)
        {
            LogMessage("Exception", LogUtil.SerializeException(ex), false /*no encoding*/);
        }
        public void LogMessage(string contents)
        {
            // Writes the text as is, with no wrapping element or timestamp.
            sw.Write(contents);
        }

    }
}
