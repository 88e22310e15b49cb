using System;
using System.Diagnostics;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Writes entries to one event log under one source. The event log is the last place errors
    /// go, so a failure to write there is dropped.
    /// </summary>
    public class EventLogWriter
    {
        private readonly string source;
        private readonly string logName;

        public EventLogWriter(string source, string logName)
        {
            this.source = source;
            this.logName = logName;
        }

        public void WriteEvent(string message, EventLogEntryType type)
        {
            try
            {
                using (EventLog log = new EventLog(logName) { Source = source })
                    log.WriteEntry(message, type);
            }
            catch (Exception)
            {
                // no event log (or no right to create the source)
            }
        }
    }
}
