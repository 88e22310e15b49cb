/*
 * Logs entries through a background queue. Callers build LogEntry objects, EndMessage filters them
 * by level and queues the finished event, and ProcessWorkItem on the queue's worker pretty-prints
 * the XML and passes it to a combined delegate of sinks: console, rolling dated files, an HTTP
 * post or a stored procedure. Per-type log files sit in a dictionary keyed by a type string. Their
 * names carry the day and a counter, roll over past a size limit, and trigger zipping and deletion
 * of old files in the same folder. Sink failures go to an optional listener, a "backup" file and
 * the Windows event log. The namespace also holds an exception-to-XML serializer, a name/value
 * lookup table and a socket stream wrapper with optional TLS.
 */
namespace WelsaLor.Utilities
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.IO;
	using System.Data;
	using System.Diagnostics;
	using System.Net;
	using System.ServiceModel;
	using System.ServiceModel.Activation;
	using System.Dynamic;
	using ZENLEVIO.SiO.Common.Database;
    using System.Text;
    using System.Data.SqlClient;
	using System.Net.Mail;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.Security.Authentication;
    using MsrLib.Logging;

	/// <summary>
	/// The base queue hands each queued event to ProcessWorkItem. eventLog and isDebug are static,
	/// so the most recently constructed Logger sets them for all instances and for the static
	/// WriteEventLog methods.
	/// </summary>
	public class Logger : ProducerConsumerQueue<QueuedLogEvent>, IMsrLogger
	{
		/// <summary>
		/// Wraps the listener given to the constructor. Every On... hook goes through it, and
		/// cookies returned at a start notification are handed back at the matching end
		/// notification.
		/// </summary>
		private readonly LoggerEventListenerHelper _eventListener;
        private static EventLogWriter eventLog;
        private static bool isDebug;
        /// <summary>
        /// Null until the first AddSink. Invoking it runs the added sinks in the order they were
        /// added, and an exception from one stops the later ones for that event.
        /// </summary>
        private LogSink logSink;
        /// <summary>
        /// Set only by AddWebSink, from the DNS lookup of the host part of the URL.
        /// </summary>
        private IPAddress logServiceAddr;               // IP address of logging service
        private string logServicePage;                  // page of logging service to use
        /// <summary>
        /// WillLog passes a level when it is less than or equal to this value. Until the setter is
        /// called, it holds the enum's default value.
        /// </summary>
        public MsrLogLevel LogThreshold
        {
            get
            {
                return _threshold;
            }
            set
            {
                _threshold = value;
            }
        }
        MsrLogLevel _threshold;
        /// <summary>
        /// Size limit in bytes, read once from config with a default of 1,000,000.
        /// MakeCurrentFileName moves to the next counter file once the current file is larger than
        /// this.
        /// </summary>
        static int maxFileLength = ConfigurationManagerEx.GetIntSetting("logMaxFileLength", 1000000);

        /// <summary>
        /// A null params argument makes logFileNames null, so the constructor falls back to the
        /// "logFileName" setting and uses no listener.
        /// </summary>
        public Logger(bool isDebug)
            : this(null, isDebug, null)
        {
        }


        /// <summary>
        /// logFileNames holds pairs: the even entry is the type key that FileSink matches against
        /// the event type, and the odd entry is the base file name. For example, ("E", "logs/err",
        /// "backup", "logs/bak") maps "E" to logs/err and "backup" to logs/bak.
        /// </summary>
        public Logger(ILoggerEventListener eventListener, bool isDebug, params string[] logFileNames)
		{
			Logger.isDebug = isDebug;
            _eventListener = new LoggerEventListenerHelper(eventListener);
            // maxQueueDepth is inherited from the queue base class; only its value is set here,
            // with a default of 1000.
            maxQueueDepth = ConfigurationManagerEx.GetIntSetting("maxLoggingQueueDepth", 1000);
            // The console sink is added before the file sink, so each event reaches the console
            // first.
            if (isDebug && ConfigurationManagerEx.GetBooleanSetting("showConsole", true))
                AddSink(LogSinkType.Console, null);

            eventLog = new EventLogWriter(ConfigurationManagerEx.GetStringSetting("EventLogName", "FCCServerSvc"), "Application");

            // With no names given, at most one file is configured, under the key "default", and
            // only when the setting is non-empty.
            if (logFileNames == null || logFileNames.Length == 0)
            {   // use default LogFile
                string fname = ConfigurationManagerEx.GetStringSetting("logFileName", "");
                if (!string.IsNullOrEmpty(fname))
                    logFiles["default"] = new LogFile { baseFileName = fname };
            }
            else for (int i = 0; i < logFileNames.Length; i += 2)      // specified names
            {
                // A pair with an empty file name is skipped, so that type has no file and FileSink
                // ignores it.
                if (string.IsNullOrEmpty(logFileNames[i + 1])) continue;
                LogFile lf = new LogFile { baseFileName = logFileNames[i + 1] };
                logFiles[logFileNames[i]] = lf;         // store it under the logging type letter
                // In debug mode this removes today's first file for the type, so each debug run
                // starts that file empty. On a fresh LogFile, MakeCurrentFileName always yields
                // counter 1.
                if (isDebug)        // remove the current file
                {
                    MakeCurrentFileName(lf);
                    if (File.Exists(lf.curFileName))
                        File.Delete(lf.curFileName);
                }
            }
            // The file sink is added even when logFiles is empty; FileSink then returns early for
            // every event.
            AddSink(LogSinkType.File, null);
        }
        /// <summary>
        /// The creation and queue cookies are stored on the event itself, so the worker thread can
        /// pair them with the later notifications.
        /// </summary>
        protected void OnLogEventCreated(QueuedLogEvent logEvent)
        {
            logEvent.CreationCookie = _eventListener.LogEventCreated();
        }
        protected void OnLogEventQueued(QueuedLogEvent logEvent)
        {
            logEvent.QueueCookie = _eventListener.LogEventQueued();
        }
        protected void OnLogEventDequeued(QueuedLogEvent logEvent)
        {
            _eventListener.LogEventDequeued(logEvent.QueueCookie);
        }
        protected void OnLogEventProcessed(QueuedLogEvent logEvent)
        {
            _eventListener.EventProcessingComplete(logEvent.CreationCookie);
        }
        protected void OnExceptionDuringLogging(QueuedLogEvent logEvent, string context, Exception ex)
        {
            _eventListener.ExceptionDuringLogging(context, ex);
        }
        protected LogEventCookie OnLogEventProcessing(QueuedLogEvent logEvent)
        {
            return _eventListener.EventProcessingStarting();
        }
        /// <summary>
        /// Called at the end of ProcessWorkItem even when the sinks threw. It closes the processing
        /// notification and then the creation notification.
        /// </summary>
        protected void OnLogEventProcessed(QueuedLogEvent logEvent, LogEventCookie processingCookie)
        {
            _eventListener.EventProcessingComplete(processingCookie);
            _eventListener.LogEventFinished(logEvent.CreationCookie);
        }

        /// <summary>
        /// Prefixes the numeric code to the message and always writes it as an Error entry.
        /// </summary>
        public static void WriteEventLog(int code, string message)
        {
            WriteEventLog(code.ToString() + " " + message, EventLogEntryType.Error);
        }

        // to force logging output to go to the windows event log (only while the program is running)
        public static void WriteEventLog(string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            // Writes nothing in debug mode, and nothing before the first Logger has been
            // constructed, because eventLog is still null then.
            if (eventLog != null && !isDebug)      // not in debug mode
                eventLog.WriteEvent(message, type);
        }
        /// <summary>
        /// param is used only for the web sink. Any other unlisted sink type throws
        /// NotImplementedException.
        /// </summary>
        public void AddSink(LogSinkType st, object param = null)
        {
            switch (st)
            {
                case LogSinkType.Console:
                    AddSink(new LogSink(ConsoleSink));
                    break;

                case LogSinkType.File:
                    AddFileSink();
                    break;
              
                case LogSinkType.WebService:
                    AddWebSink(param);
                    break;

                case LogSinkType.Database:
                    AddSink(new LogSink(DatabaseSink));
                    break;
                default:
                    throw new System.NotImplementedException();
            }
        }
        private void AddWebSink(object param)       // Param can be:  http://10.10.10.222 (uses HTTP port 80)
                                                    //          or    http://10.10.10.222/pagename/with/extras/I/like
        {
            AddSink(new LogSink(WebSink));
            string addrString = (string)param;
            int addrStart = addrString.IndexOf(':') + 3;    // skip http:// part
            if (addrString.IndexOf('/', addrStart) < 0)
                addrString += "/";                          // no page given
            int pageStart = addrString.IndexOf('/', addrStart);
            logServicePage = addrString.Substring(pageStart + 1);
            logServiceAddr = Dns.GetHostAddresses(addrString.Substring(addrStart, pageStart - addrStart))[0];
        }
        /// <summary>
        /// A new client is built for every event. It always uses port 80 and posts the raw message,
        /// not the pretty-printed one.
        /// </summary>
        private void WebSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            HttpClient web = new HttpClient(logServiceAddr, 80);
            web.Post(logServicePage, logEvent.message);
        }
        /// <summary>
        /// Computes the current name of every configured file and creates its directory up front,
        /// so the first write finds the folder in place.
        /// </summary>
        private void AddFileSink()
        {
            foreach (var lf in logFiles)
            {
                MakeCurrentFileName(lf.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(lf.Value.curFileName));
            }
            AddSink(new LogSink(FileSink));
        }
        public void AddSink(LogSink sink)
        {
            if (logSink == null)
                logSink = sink;
            else
                logSink += sink;
        }

        /// <summary>
        /// End a message by putting it onto the queue of items to be logged.
        /// </summary>
        /// <param name="message">LogEntry to put in queue.</param>
        public void EndMessage(LogEntry message)
		{
            if (!WillLog(message.LogLevel))
                return;
            if (message.DontLog)
                return;
            QueuedLogEvent evt = message.EndMessage();
            OnLogEventCreated(evt);
            OnLogEventQueued(evt);
            QueueWorkItem(evt);
		}

        public bool WillLog(MsrLogLevel level)
        {
            return (level <= LogThreshold);
        }

        public void LogMessage(LogEntry message, string type, string contents)
		{
			LogMessage(message, type, new string[] {}, contents);
		}
		/// <summary>
		/// A "Critical" type goes to the event log at once, whatever the threshold. With no entry
		/// given, a standalone entry is built and queued. With an existing entry, contents are only
		/// appended to it: attributes are ignored and nothing is queued until the caller ends that
		/// entry.
		/// </summary>
		public void LogMessage(LogEntry message, string type, string[] attributes, string contents)
		{
            if (type == "Critical")
                WriteEventLog(contents, EventLogEntryType.Error);
            if (message == null)
			{
				message = new LogEntry(type, "LogEntry");
				message.AddAttributes(attributes);		// add the attributes to the xml element
				message.LogMessage(contents);
				EndMessage(message);
			}
			else
			{
				message.LogMessage(contents);
			}
		}

        public void LogMessage(string type, string[] attributes, string message)
        {
            LogMessage(null, type, attributes, message);
        }

        /// <summary>
        /// The exception's type name is passed as the attribute pair ("type", name). The body is
        /// the XML fragment built by LogUtil.SerializeException.
        /// </summary>
        public void LogMessage(LogEntry message, Exception ex)
        {
            LogMessage(message, "Exception",
                new string[] { "type", ex.GetType().Name },
                LogUtil.SerializeException(ex));
        }
        // Logging functions

        public void LogMessage(MsrLogLevel level, string contents)
        {
            // LOG_VERBOSE is logged with the type "Info", which DatabaseSink stores in its short
            // form. Every other level uses its enum name as the type.
            if (WillLog(level))
                LogMessage(null, level == MsrLogLevel.LOG_VERBOSE ? "Info" : level.ToString(), contents);
        }
        public void LogMessage(MsrLogLevel level, string format, params object[] parms)
        {
            // Formatting happens only after the level passes, so disabled levels skip the cost of
            // string.Format.
            if (WillLog(level))
                LogMessage(level, string.Format(format, parms));
        }

		/// <summary>
		/// Function used by the message queue thread to log a message stored in the queue.
		/// Single threaded function; volatile memory objects can be safely used.
		/// </summary>
		/// <param name="ev">
		/// Object stored in message queue that is to be logged
		/// </param>
		protected override void ProcessWorkItem(QueuedLogEvent ev)
		{
            // Dequeue and processing-start notifications come first, so listener timings include
            // parsing and all sinks.
            OnLogEventDequeued(ev);
            LogEventCookie processingCookie = OnLogEventProcessing(ev);
            string message = ev.message;
            XmlDocumentEx xmlDoc;
            try
            {
                // If the message is not valid XML, the constructor throws. doc is then null and
                // the raw text is passed on unchanged to the sinks.
                xmlDoc = new XmlDocumentEx(ev.message, true);
                message = xmlDoc.ToString();        // pretty print it
            }
            catch
            {
                xmlDoc = null;      // not xml so make it so
            }

            // An exception from any sink stops the remaining sinks for this event. It is reported,
            // then copied to the backup file with code 3012. The processed notification below
            // still runs.
            try
            {
                ev.doc = xmlDoc;
                ev.formattedMessage = message;
                if (logSink != null)
                    logSink(ev, _eventListener);
            }
            catch (Exception ex)
            {                                                   // logging to a remote service failed
                OnExceptionDuringLogging(ev, "logSink invocation", ex);
                Backup(ev, message, 3012, ex);
            }
            OnLogEventProcessed(ev, processingCookie);
        }

        /// <summary>
        /// Both limits are configured in days and converted to hours, so 7 becomes 168 hours. A
        /// value of 0 turns the matching step in ArchiveOldFiles off.
        /// </summary>
        private TimeSpan archivalLimit = new TimeSpan(ConfigurationManagerEx.GetIntSetting("logArchivalInterval", 7) * 24, 0, 0);
        private TimeSpan deletionLimit = new TimeSpan(ConfigurationManagerEx.GetIntSetting("logDeleteInterval", 30) * 24, 0, 0);
        /// <summary>
        /// Keyed by event type. The key "backup" is also read by Backup as the fallback file.
        /// </summary>
        private Dictionary<string, LogFile> logFiles = new Dictionary<string, LogFile>();       // For writing to individual logs

        /// <summary>
        /// Returns silently when no "backup" file is configured. It uses the backup file's last
        /// computed name and does not recompute it here. Any failure is reported to the listener
        /// and not rethrown, so a failing backup never stops the worker.
        /// </summary>
        public void Backup(QueuedLogEvent logEvent, string formattedMessage, int errorCode, Exception ex)
        {
            LogFile backupFile;
            if (!logFiles.TryGetValue("backup", out backupFile))
                return;
            try
            {
                // Append the current log entry to the end of the backup log
                File.AppendAllText(backupFile.curFileName, formattedMessage + "\r\n");
                // Add an <Exception> node
                string exceptionDetails = "<Exception>" + XmlDocumentEx.GetInnerXml(ex.ToString()) + "\r\n</Exception>\r\n";
                // The exception text is escaped into an Exception element after the message, so
                // the backup file pairs each entry with its cause.
                File.AppendAllText(backupFile.curFileName, exceptionDetails);
                WriteEventLog(errorCode, ex.ToString());
            }
            catch (Exception exSecondary)
            {
                OnExceptionDuringLogging(logEvent, "Backup()", exSecondary);
            }
        }
        private void ConsoleSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            Console.WriteLine(logEvent.formattedMessage);
        }

        /// <summary>
        /// Writes nothing for an event whose type is empty or has no configured file. A failed
        /// write is caught here, so the sinks added after this one still run for the event.
        /// </summary>
        private void FileSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            LogEventCookie fileWriteCookie = eventListener.EventWriteStarting();
            string type = logEvent.type;
            string message = logEvent.formattedMessage;
            LogFile lf;
            if (string.IsNullOrEmpty(type) || !logFiles.TryGetValue(type, out lf))
                return;
            // The name is recomputed before every write, so a new day or an oversized file takes
            // effect on the next entry.
            MakeCurrentFileName(lf);
            try
            {
                // Append the current log entry to the end of the log
                File.AppendAllText(lf.curFileName, message + "\r\n");
            }
            catch (Exception exPrimary)
            {
                OnExceptionDuringLogging(logEvent, "FileSink write", exPrimary);
                Backup(logEvent, message, 3012, exPrimary);
            }	
            eventListener.EventWrittenToFile(fileWriteCookie);
        }

        /// <summary>
        /// Names take the form base_yyyy-MM-dd_counter.xml. On the first call, oldName is null, so
        /// the counter resets to 1 and the directory is created. Later calls on the same day keep
        /// the name until the file is over maxFileLength, then move to _2, _3 and so on. The first
        /// call on a new day produces a different name, so the counter goes back to 1. After a
        /// restart, writing resumes at _1 and moves on only after the next size check.
        /// </summary>
        private void MakeCurrentFileName(LogFile lf)
        {
            string oldName = lf.curFileName;
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", today, lf.counter);

            if (oldName == lf.curFileName)
            {
                FileInfo fileSize = new FileInfo(lf.curFileName);
                // Only one step is taken per call. If the next file is also over the limit, the
                // following write moves on again.
                if (fileSize.Exists && fileSize.Length > maxFileLength)      // make a new file
                    lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", today, ++lf.counter);
            }
            else
            {
                lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", today, lf.counter = 1);
                Directory.CreateDirectory(Path.GetDirectoryName(lf.curFileName));
            }
            // Archival runs only when the name changed, so the directory scan happens at most once
            // per rollover or new day, not on every write.
            if (oldName != lf.curFileName)
                ArchiveOldFiles(lf.curFileName);
        }
        /// <summary>
        /// Scans the whole folder of the current file, so other logs in the same folder are
        /// affected too. XML files older than archivalLimit are zipped. Then any file, including
        /// zips, older than deletionLimit is deleted. Per-file errors are swallowed.
        /// </summary>
        private void ArchiveOldFiles(string currentFileName)
        {
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(currentFileName));
            DateTime now = DateTime.Now;
            if (archivalLimit != new TimeSpan(0))
                foreach (var f in dir.GetFiles("*.xml"))
                {
                    try
                    {
                        if ((now - GetFileDate(f.FullName) > archivalLimit))
                            Compress.CompressToZip(f);
                    }
                    catch
                    {
                        // file might be open, or not in the correct name format
                    }
                }

            if (deletionLimit != new TimeSpan(0))       // 0 means no deletion
                foreach (var f in dir.GetFiles("*.*"))
                {
                    try
                    {
                        if ((now - GetFileDate(f.FullName) > deletionLimit))
                            File.Delete(f.FullName);
                    }
                    catch
                    {
                        // file might be open, or not in the correct name format
                    }
                }
        }
        private DateTime GetFileDate(string fullName)
        {
            string fname = Path.GetFileNameWithoutExtension(fullName);
            // Takes the 10 characters from the first "20" in the name. In "app_yyyy-MM-dd_3" with
            // a year in the 2000s, that is the date part. A name with no "20" makes Substring
            // throw, and the caller then skips the file.
            string date = fname.Substring(fname.IndexOf("20"), 10);
            return DateTimeEx.StringToDate(date);
        }

        /// <summary>
        /// Reads the type and timeStamp attributes from the root of the parsed event. "Info"
        /// entries store the root's inner XML as the request. Every other type needs PosRequest and
        /// PosResponse elements. Any exception, including a null doc for a non-XML message, is
        /// written to the event log with code 3006 and not rethrown, so this sink never calls
        /// Backup.
        /// </summary>
        void DatabaseSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            XmlDocumentEx log = logEvent.doc;
            try
            {
                using (var db = new DataAccessBase("FCC"))
                {
                    XmlAttributeCollection attrs = log.DocumentElement.Attributes;
                    string etype = attrs.GetNamedItem("type").InnerText;
                    DateTime startTime = DateTimeEx.StringToDate(attrs.GetNamedItem("timeStamp").InnerText);
                    if (!etype.Equals("Info"))
                    {
                        string requestId = null, message = null, responseCode = null;
                        DateTime originDate = DateTimeEx.XmlNodeToDate(attrs.GetNamedItem("OriginDate"));
                        DateTime finishTime = DateTimeEx.XmlNodeToDate(attrs.GetNamedItem("finishTime"));
                        long? tranId = null;
                        long resvNameId = ConvertEx.XmlNodeToInt64(attrs.GetNamedItem("ResvNameID"));
                        string merchantReferenceCode = null, requestType = null;

                        // Non-Info entries must carry PosRequest and PosResponse; an element the
                        // response lacks (a refused request has no RequestId) is written as NULL.
                        using (XmlTextReader r = new XmlTextReader(new StringReader(log.InnerXml("PosRequest"))))
                        {
                            //Don't want to deal with XML namespaces
                            r.Namespaces = false;
                            // A null XmlResolver stops the reader from fetching external entities
                            // or DTDs named in the logged XML.
                            r.XmlResolver = null;
                            XmlDocument requestDoc = new XmlDocument();
                            requestDoc.Load(r);

                            // RequestType is required: when it is missing, Item(0) is null, the
                            // access throws, and the entry goes only to the event log.
                            requestType = requestDoc.GetElementsByTagName("RequestType").Item(0).InnerText;
                        }
                        using (XmlTextReader r = new XmlTextReader(new StringReader(log.InnerXml("PosResponse"))))
                        {
                            r.Namespaces = false;
                            r.XmlResolver = null;
                            XmlDocument responseDoc = new XmlDocument();
                            responseDoc.Load(r);

                            requestId = responseDoc.GetElementsByTagName("RequestId").Item(0)?.InnerText;
                            message = responseDoc.GetElementsByTagName("Message").Item(0)?.InnerText;
                            responseCode = responseDoc.GetElementsByTagName("ErrorCode").Item(0)?.InnerText;
                            string tid = responseDoc.GetElementsByTagName("TransactionId").Item(0)?.InnerText;
                            // A TransactionId that is not numeric makes Convert.ToInt64 throw, and
                            // the entry is dropped to the event log.
                            tranId = tid == null ? (long?)null : Convert.ToInt64(tid);
                            merchantReferenceCode = responseDoc.GetElementsByTagName("MerchantReferenceCode").Item(0)?.InnerText;
                        }
                        db.ExecuteNonQuery(CommandType.StoredProcedure, "Log_Add",
                            new SqlParameter("@startDate", startTime),
                            new SqlParameter("@entryType", etype),
                            new SqlParameter("@transactionNumber", tranId.HasValue ? (object)tranId : DBNull.Value),
                            new SqlParameter("@merchantReferenceCode", merchantReferenceCode != null ? (object)merchantReferenceCode : DBNull.Value),
                            new SqlParameter("@processorTime", (long)(ConvertEx.XmlNodeToDouble64(attrs.GetNamedItem("ProcessorTime")) * 1000)),
                            new SqlParameter("@requestId", requestId != null ? (object)requestId : DBNull.Value),
                            new SqlParameter("@finishDate", finishTime == DateTime.MaxValue ? DBNull.Value : (object)finishTime),
                            new SqlParameter("@fccRequest", log.InnerXml("PosRequest")),
                            new SqlParameter("@fccResponse", log.InnerXml("PosResponse")),
                            new SqlParameter("@processorRequest", GetProcessorEntry(log, "ClientRequest", "FreewayRequest")),
                            new SqlParameter("@processorResponse", GetProcessorEntry(log, "ClientResponse", "FreewayResponse")),
                            new SqlParameter("@errorMessage", message != null ? (object)message : DBNull.Value),
                            new SqlParameter("@responseCode", responseCode != null ? (object)responseCode : DBNull.Value),
                            new SqlParameter("@requestType", requestType != null ? (object)requestType : DBNull.Value));
                    }
                    else
                    {
                        db.ExecuteNonQuery(CommandType.StoredProcedure, "Log_Add",
                        new SqlParameter("@startDate", startTime),
                        new SqlParameter("@entryType", etype),
                        new SqlParameter("@fccRequest", log.DocumentElement.InnerXml),     // logs that don't have a request are in PosInfo
                        new SqlParameter("@processorRequest", DBNull.Value),                  // so the processorXXX things are null
                        new SqlParameter("@processorResponse", DBNull.Value));
                    }
                }
            }
            catch (Exception e)
            {
                WriteEventLog(3006, e.Message);
            }
        }
        /// <summary>
        /// Returns the inner XML of the first element name unless it is empty; otherwise returns
        /// that of the second name.
        /// </summary>
        internal static string GetProcessorEntry(XmlDocumentEx doc, string nameA, string nameB)
        {
            string r = doc.InnerXml(nameA);
            if (r != "")
                return r;
            return doc.InnerXml(nameB);
        }
    }
    public static class LogUtil
    {
        static XmlElement AppendElement(XmlNode node, string elementName)
        {
            // The new element is the last child right after AppendChild, so LastChild returns it.
            node.AppendChild(node.OwnerDocument.CreateElement(elementName));
            return (XmlElement)node.LastChild;
        }
        static XmlElement AppendTextElement(XmlNode node, string elementName, string elementText)
        {
            XmlElement element = AppendElement(node, elementName);
            element.AppendChild(node.OwnerDocument.CreateTextNode(elementText));
            return element;
        }
        /// <summary>
        /// Appends Message, plus ExtraMessage for DatabaseException and an Errors list for
        /// SqlException. StackTrace appears only when the exception was thrown. Inner exceptions
        /// nest recursively as InnerException elements with a type attribute, one level per link in
        /// the chain.
        /// </summary>
        static void SerializeExceptionTo(XmlNode parent, Exception ex)
        {
            XmlDocument doc = parent.OwnerDocument;
            AppendTextElement(parent, "Message", ex.Message);
            if (ex is DatabaseException)
            {
                AppendTextElement(parent, "ExtraMessage", ((DatabaseException)ex).GetExtraMessage());
            }
            if (ex is SqlException)
            {
                XmlElement errs = AppendElement(parent, "Errors");
                foreach (SqlError err in ((SqlException)ex).Errors)
                {
                    XmlElement sqlErr = AppendTextElement(errs, "SqlError", err.Message);
                    sqlErr.SetAttribute("number", err.Number.ToString());
                    sqlErr.SetAttribute("class", err.Class.ToString());
                    sqlErr.SetAttribute("state", err.State.ToString());
                    sqlErr.SetAttribute("lineNumber", err.LineNumber.ToString());
                    // Procedure, server and source are written only when non-empty, while number,
                    // class, state and lineNumber are always written.
                    if (!string.IsNullOrEmpty(err.Procedure))
                        sqlErr.SetAttribute("procedure", err.Procedure);
                    if (!string.IsNullOrEmpty(err.Server))
                        sqlErr.SetAttribute("server", err.Server);
                    if (!string.IsNullOrEmpty(err.Source))
                        sqlErr.SetAttribute("source", err.Source);
                }
            }
            if (ex.StackTrace != null)
                AppendTextElement(parent, "StackTrace", ex.StackTrace);
            if (ex.InnerException != null)
            {
                XmlElement iEx = AppendElement(parent, "InnerException");
                iEx.SetAttribute("type", ex.InnerException.GetType().Name);
                SerializeExceptionTo(iEx, ex.InnerException);
            }
        }
        public static string SerializeException(Exception ex)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("Exception"));
                SerializeExceptionTo(doc.DocumentElement, ex);
                // Returns the content without the Exception wrapper, so the caller's entry
                // supplies the enclosing element.
                return doc.DocumentElement.InnerXml;
            }
            catch
            {   // if building the document fails--just surround the string with tags and make all special characters into entities
                //      do the toString:  It has the same information, but has newlines and some extra information such as how many milliseconds
                //        have elapsed since...the beginning of the server.  Seems to be useful.
                return XmlDocumentEx.GetInnerXml(ex.ToString());
            }
        }
    }
	/// <summary>
	/// Each lookup is a linear scan, and the first match wins when names or values repeat. A
	/// missing name or value throws a plain Exception. Find(T) calls value.Equals, so a null value
	/// throws NullReferenceException.
	/// </summary>
	class Lookup<T>
	{
		public struct FindStruct
		{
			public string name;
			public T value;
			public FindStruct(string name, T value)
			{
				this.name = name;
				this.value = value;
			}
		}
		FindStruct[] list;
		public Lookup(params FindStruct[] list)
		{
			this.list = list;
		}
		public T Find(string name)
		{
			foreach (FindStruct fs in list)
				if (fs.name == name)
					return fs.value;
			throw new Exception(name + " not found in list");
		}
		public string Find(T value)
		{
			foreach (FindStruct fs in list)
				if (value.Equals(fs.value))
					return fs.name;
			throw new Exception(value.ToString() + " not found in list");
		}
	}
    /// <summary>
    /// Wraps a connected socket. stream points to the TLS stream when a certificate is given, and
    /// to the plain network stream otherwise.
    /// </summary>
    public class NetworkStreamEx
    {
        Stream stream;              // plain stream
        NetworkStream ns;           // network stream
        SslStream ss;               // ssl stream
        Socket s;                   // output socket
        public Socket Socket
        {
            get { return s; }
        }
        public EndPoint RemoteEndPoint
        {
            get { return s.RemoteEndPoint; }
        }
        public NetworkStreamEx(Socket s, X509Certificate2 cert = null)
        {
            this.s = s;
            // Passing true gives the network stream ownership of the socket, so closing the stream
            // also closes the socket.
            stream = ns = new NetworkStream(s, true);
            if (cert != null)
            {
                ss = new SslStream(ns, false);
                // Performs a blocking server-side TLS 1.2 handshake with no client certificate
                // required and with revocation checking on. A failed handshake throws out of the
                // constructor.
                ss.AuthenticateAsServer(cert, false, SslProtocols.Tls12, true);
                stream = ss;
            }
        }

        /// <summary>
        /// The TLS stream was created without leaving its inner stream open, so disposing it also
        /// releases the network stream. The plain path waits up to 30000 ms for unsent data.
        /// </summary>
        public void Close()
        {
            if (ss != null)
                ss.Dispose();
            else
                ns.Close(30000);    // wait up to 30 seconds for pending data to be sent
        }

        public void Write(string message)
        {
            byte[] buf = StringEx.GetBytes(message);
            stream.Write(buf, 0, buf.Length);
        }
        /// <summary>
        /// Keeps reading until exactly len bytes have arrived. With len 10, reads of 6 and then 4
        /// return all 10 bytes. If a read returns 0 first, for example 6 bytes and then 0, the
        /// partial bytes are dropped and "" is returned.
        /// </summary>
        public string Read(int len)
        {
            byte[] buf = new byte[len];
            int total = 0, bytes;
            string r;
            while (true)
            {
                bytes = stream.Read(buf, total, len - total);
                total += bytes;
                if (total == len)
                {
                    r = StringEx.GetString(buf, total);
                    break;
                }
                if (bytes == 0)
                {
                    r = "";
                    break;      // ignore the error
                }
            }
            return r;
        }
        // for the client, arbitrary lengths 
        public string Read()
        {
            byte[] buf = new byte[4096];
            int len = stream.Read(buf, 0, 4096);
            if (len == 0)
                return "";
            return StringEx.GetString(buf, len);
        }

        static public bool IsConnected(Socket s)
        {
            try
            {
                // Poll returns true for readable data or a closed connection. True with no bytes
                // available means the peer closed, so the method returns false. Only
                // SocketException is caught.
                return !(s.Poll(1, SelectMode.SelectRead) && (s.Available == 0));
            }
            catch (SocketException) { return false; }
        }

        public bool IsConnected()
        {
            return IsConnected(s);
        }
    }
}
