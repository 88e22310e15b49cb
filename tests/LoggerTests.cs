using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using MsrLib.Logging;
using WelsaLor.Utilities;
using ZENLEVIO.SiO.Common.Database;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        static string NewLogBase()
        {
            string dir = Path.Combine(Path.GetTempPath(), "loggertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "svc");
        }

        static string TodaysFile(string logBase)
        {
            return logBase + "_" + DateTime.Now.ToString("yyyy-MM-dd") + "_1.xml";
        }

        // As 007 Program.Main builds it: the "default" file, written by the consumer thread.
        [Fact]
        public void WritesAtTheLevelSetAndDropsBelowIt()
        {
            string logBase = NewLogBase();
            using (Logger logger = new Logger(null, false, "default", logBase))
            {
                logger.LogThreshold = MsrLogLevel.Information;
                logger.LogMessage(MsrLogLevel.Information, "kept {0}", 1);
                logger.LogMessage(MsrLogLevel.Verbose, "dropped {0}", 2);
            }
            string text = File.ReadAllText(TodaysFile(logBase));
            Assert.Contains("kept 1", text);
            Assert.DoesNotContain("dropped 2", text);
        }

        // The sweep on a new file name zips an .xml past logArchivalInterval (7 days) and deletes
        // what is past logDeleteInterval (30 days).
        [Fact]
        public void OldLogsAreZippedThenDeleted()
        {
            string logBase = NewLogBase();
            string week = logBase + "_" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") + "_1.xml";
            string month = logBase + "_" + DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd") + "_1.xml";
            File.WriteAllText(week, "<LogEntry/>");
            File.WriteAllText(month, "<LogEntry/>");

            using (Logger logger = new Logger(null, false, "default", logBase)) { }

            Assert.False(File.Exists(week));
            Assert.True(File.Exists(Path.ChangeExtension(week, ".zip")));
            Assert.False(File.Exists(month));
        }

        // The agent's logger still queues an Error that the event log refuses, as it does for a
        // user without administrative rights (here Mono's event store cannot be created).
        [Fact]
        public void AgentLoggerKeepsAnErrorTheEventLogRefuses()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:/proc/no-event-log");
            try
            {
                using (var log = new WelsaLor.Logging.WelsaLorLogger("evt", MsrLogLevel.Information, false))
                    Assert.Null(Record.Exception(() => log.LogMessage(MsrLogLevel.Error, "refused by the event log")));
            }
            finally { Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null); }
        }

        // A transaction entry (not Info) goes to Log_Add with the fields taken from its request and response.
        [Fact]
        public void DatabaseSinkAddsTransactionRow()
        {
            string requestId = Guid.NewGuid().ToString("N");
            using (Logger logger = new Logger(null, false, "default", ""))
            {
                logger.LogThreshold = MsrLogLevel.Information;
                logger.AddSink(LogSinkType.Database);
                LogEntry entry = new LogEntry("NvpTransaction");
                entry.LogMessage("PosRequest", "<POSRequest><RequestType>Sale</RequestType></POSRequest>");
                entry.LogMessage("PosResponse", "<POSResponse><RequestId>" + requestId + "</RequestId><Message>ok</Message>" +
                    "<ErrorCode>0</ErrorCode><TransactionId>42</TransactionId><MerchantReferenceCode>MRC</MerchantReferenceCode></POSResponse>");
                logger.EndMessage(entry);
            }
            using (DataAccessBase fcc = new DataAccessBase("FCC"))
            {
                DataRow row = fcc.ExecuteDataRow(CommandType.Text,
                    "SELECT entryType, transactionNumber, requestType FROM Log WHERE requestId = @requestId",
                    new SqlParameter("@requestId", requestId));
                Assert.Equal("NvpTransaction", row["entryType"]);
                Assert.Equal(42L, row["transactionNumber"]);
                Assert.Equal("Sale", row["requestType"]);
            }
        }
    }
}
