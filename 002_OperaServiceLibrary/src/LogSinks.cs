/*
 * Static logging sinks plus a shared card range lookup. Start reads the refresh time, file
 * location, download URL and file age from configuration, then builds one ForeignBinRangeManager
 * and starts it. IsForeignCard and BinRangeSink use that same instance, so Start must run before
 * either. DatabaseLogSink writes one log document as a row through the Log_Add stored procedure,
 * taking request and response fields from embedded XML fragments. Logger is shared state: it is
 * copied into the manager during Start and used for error reporting, so it must be assigned first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using ZENLEVIO.SiO.Common.Database;
using WelsaLor.Utilities;
using MsrLib.Logging;

namespace OperaServiceLibrary
{
    class LogSinks
    {
        /// <summary>
        /// Set by the service before Start, because Start copies it into the range manager and
        /// DatabaseLogSink reports failures through it.
        /// </summary>
        public static Logger Logger { get; set; }
        /// <summary>
        /// Stays null until Start runs, so IsForeignCard or BinRangeSink called earlier throws
        /// NullReferenceException.
        /// </summary>
        private static ForeignBinRangeManager BinRange { get; set; }

        public static bool IsForeignCard(String cardNo)
        {
            return BinRange.isForeignCard(cardNo);
        }

        public static void Start()
        {
            // The setting is "hour:minute" and defaults to "2:30". Split always yields at least
            // one element, so parts[0] exists even for an empty string.
            String[] parts = ConfigurationManagerEx.GetStringSetting("binRefreshTime", "2:30").Split(':');
            int checkHour;
            int checkMinute;
            // An unparsable hour resets both parts to 02:30, and a missing or bad minute keeps the
            // parsed hour with minute 30. For example, "3" gives 03:30 and "x:15" gives 02:30.
            // Neither part is range-checked here.
            if (!Int32.TryParse(parts[0], out checkHour))
            {
                checkHour = 2;
                checkMinute = 30;
            }
            else if (parts.Length >= 2 && Int32.TryParse(parts[1], out checkMinute))
            { }
            else
            {
                checkMinute = 30;
            }
            string lclBinRangeFile = ConfigurationManagerEx.GetStringSetting("binRangeFile",
                                                                             @"C:\ProgramData\PellaRen\Freeway Commerce Connect\HFEX.DAT"
                );
            // A relative path is replaced by the built-in default rather than resolved against the
            // working directory.
            if (!Path.IsPathRooted(lclBinRangeFile))
                lclBinRangeFile = @"C:\ProgramData\PellaRen\Freeway Commerce Connect\HFEX.DAT";
            // checkTime uses the four-argument TimeSpan constructor (days, hours, minutes,
            // seconds), so binRangeFileAge counts days with a default of 1. timeOffset is the time
            // of day parsed above.
            BinRange = new ForeignBinRangeManager()
            {
                logger = Logger,
                url = ConfigurationManagerEx.GetStringSetting("binRangeURL", ""),
                file = lclBinRangeFile,
                checkTime = new TimeSpan(ConfigurationManagerEx.GetIntSetting("binRangeFileAge", 1), 0, 0, 0),
                timeOffset = new TimeSpan(checkHour, checkMinute, 0),
            };
            BinRange.Start();
        }

        /// <summary>
        /// All three sink arguments are ignored. Any message routed here only triggers a range
        /// update.
        /// </summary>
        internal static void BinRangeSink(string message, XmlDocumentEx doc, string formattedMessage)
        {
            BinRange.Update();
        }

        /// <summary>
        /// Every failure in here is caught below and reported to the event log, so a bad entry
        /// produces no row and the caller never sees an exception.
        /// </summary>
        internal static void DatabaseLogSink(String message, XmlDocumentEx doc, string formattedMessage)
        {
            try
            {
                using (DataAccessBase dal = new DataAccessBase("FCC"))
                {
                    XmlAttributeCollection attrs = doc.DocumentElement.Attributes;
                    // GetNamedItem returns null for a missing attribute, so an entry without type
                    // or timeStamp ends in the catch block.
                    String entryType = attrs.GetNamedItem("type").InnerText;
                    DateTime startDate = DateTimeEx.StringToDate(attrs.GetNamedItem("timeStamp").InnerText);
                    // Info entries store the whole root inner XML as the request and leave both
                    // processor columns NULL. The other columns are not passed at all.
                    if (entryType.Equals("Info"))
                        dal.ExecuteNonQuery(CommandType.StoredProcedure, "Log_Add",
                                            new SqlParameter("@startDate", startDate),
                            new SqlParameter("@entryType", entryType),
                            new SqlParameter("@fccRequest", doc.DocumentElement.InnerXml),
                            new SqlParameter("@processorRequest", DBNull.Value),
                            new SqlParameter("@processorResponse", DBNull.Value));
                    else
                    {
                        string requestId = null;
                        DateTime originDate = DateTimeEx.XmlNodeToDate(attrs.GetNamedItem("OriginDate"));
                        DateTime finishTime = DateTimeEx.XmlNodeToDate(attrs.GetNamedItem("finishTime"));
                        long? transactionNumber = null;
                        long resvNameId = ConvertEx.XmlNodeToInt64(attrs.GetNamedItem("ResvNameID"));
                        String message2 = null;
                        String errorCode = null;
                        String merchantReferenceCode = null;
                        String requestType = null;

                        // The request and response are held as XML fragments inside the log
                        // document and are reparsed on their own. Namespaces are turned off so
                        // prefixed tags match by plain tag name. A null XmlResolver stops the
                        // reader from resolving external resources.
                        XmlTextReader tr = new XmlTextReader(
                                new StringReader(doc.InnerXml("PosRequest")));
                        tr.Namespaces = false;
                        tr.XmlResolver = null;
                        XmlDocument rd = new XmlDocument();
                        rd.Load(tr);
                        // Indexing [0] on an empty node list gives null, so a fragment without any
                        // of these tags throws here. No row is written in that case.
                        requestType = rd.GetElementsByTagName("RequestType")[0].InnerText;

                        XmlTextReader tr2 = new XmlTextReader(
                                new StringReader(doc.InnerXml("PosResponse")));
                        tr2.Namespaces = false;
                        tr2.XmlResolver = null;
                        XmlDocument rd2 = new XmlDocument();
                        rd2.Load(tr2);

                        requestId = rd2.GetElementsByTagName("RequestId")[0].InnerText;
                        message2 = rd2.GetElementsByTagName("Message")[0].InnerText;
                        errorCode = rd2.GetElementsByTagName("ErrorCode")[0].InnerText;
                        // Convert.ToInt64 throws on non-numeric text, which also sends the entry
                        // to the catch block.
                        transactionNumber = Convert.ToInt64(rd2.GetElementsByTagName("TransactionId")[0].InnerText);
                        merchantReferenceCode = rd2.GetElementsByTagName("MerchantReferenceCode")[0].InnerText;

                        // Save into the database
                        dal.ExecuteNonQuery(CommandType.StoredProcedure, "Log_Add",
                                            new SqlParameter("@startDate", startDate),
                                            new SqlParameter("@entryType", entryType),
                                            new SqlParameter("@transactionNumber", transactionNumber.HasValue ? transactionNumber : (object)DBNull.Value),
                                            new SqlParameter("@merchantReferenceCode", merchantReferenceCode ?? (object)DBNull.Value),
                                            new SqlParameter("@processorTime",
                                                (long)(1000 * ConvertEx.XmlNodeToDouble64(attrs.GetNamedItem("ProcessorTime")))
                                            ),
                                            new SqlParameter("@requestId", requestId ?? (object)DBNull.Value),
                                            new SqlParameter("@finishDate", (finishTime==DateTime.MaxValue)? DBNull.Value : (object) finishTime),
                                            new SqlParameter("@fccRequest", doc.InnerXml("PosRequest")),
                                            new SqlParameter("@fccResponse", doc.InnerXml("PosResponse")),
                                            new SqlParameter("@processorRequest", GetProcessorEntry(doc, "ClientRequest", "FreewayRequest")),
                                            new SqlParameter("@processorResponse", GetProcessorEntry(doc, "SynolixResponse", "FreewayResponse")),
                                            new SqlParameter("@errorMessage", message2 ?? (object)DBNull.Value),
                                            new SqlParameter("@responseCode", errorCode ?? (object)DBNull.Value),
                                            new SqlParameter("@requestType", requestType ?? (object)DBNull.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                // 3006 is the event id under which every database logging failure is reported,
                // with only the exception message.
                Logger.WriteEventLog(3006, ex.Message);
            }
        }

        /// <summary>
        /// Returns the inner XML of nameA unless it is the empty string, and otherwise the inner
        /// XML of nameB. This lets one column hold whichever processor fragment the entry carries.
        /// </summary>
        internal static String GetProcessorEntry(XmlDocumentEx doc, String nameA, String nameB)
        {
            String ret = doc.InnerXml(nameA);
            if (ret != "") return ret;
            else return doc.InnerXml(nameB);
        }
       
        #region Linq Based XML Parsing 
        /// <summary>
        /// Walks the tree depth first. A leaf that carries xsi:nil and has no content loses all of
        /// its attributes, not only the nil one. Any other element is left as is and its child
        /// elements are visited.
        /// </summary>
        private static void RemoveNils(XElement elem)
        {
            String nilNamespace = "{http://www.w3.org/2001/XMLSchema-instance}nil";
            // Attribute names are compared in expanded "{namespace}local" form, so the match
            // depends on the schema-instance namespace URI and not on the prefix used in the
            // document.
            if (elem.Attributes().Any(name => name.Name == nilNamespace) &&
                elem.Elements().Count() == 0 &&
                elem.IsEmpty)
            {
                elem.Attributes().Remove();
            }
            else
                foreach (XElement child in elem.Elements())
                    RemoveNils(child);
        }
        /// <summary>
        /// Gathers every element named key anywhere in the document under one wrapper element of
        /// that name. For example, two elements Item holding "a" and "b" yield
        /// "&lt;Item&gt;ab&lt;/Item&gt;". Nested elements of the same name are appended once for
        /// each level.
        /// </summary>
        internal static String GetElementList(XmlDocumentEx doc, string key)
        {
            XmlNodeList list = doc.GetElementsByTagName(key);
            // No match returns an empty string rather than an empty wrapper element.
            if (list.Count == 0) return "";
            String ret = "<" + key + ">";

            foreach (XmlNode node in list)
                ret += node.InnerXml.ToString();
            return ret + "</" + key + ">";
        }
        #endregion
    }
}
