/*
 * Declares the callbacks a listener gets as a queued log event moves along, a sink delegate that
 * handles one such event, and four sink kinds.
 */
using System;
using System.Diagnostics;
using System.Timers;

using WelsaLor.Utilities;

namespace WelsaLor.Utilities
{
    public interface ILoggerEventListener
    {
        void LogEventQueued();
        void LogEventFinished(Stopwatch chrono);
        void LogEventDequeued(Stopwatch chrono);
        void EventWrittenToDatabase(Stopwatch chrono);
        void EventWrittenToFile(Stopwatch chrono);
        void EventWrittenToWebService(Stopwatch chrono);
        void EventProcessingComplete(Stopwatch chrono);
        void ExceptionDuringLogging(string context, Exception ex);
    }

    public delegate void LogSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener);

    /// <summary>
    /// Members carry explicit numbers, so reordering them keeps each stored or compared value.
    /// </summary>
    public enum LogSinkType
    {
        Console = 0,
        File = 1,
        WebService = 2,
        Database = 3,
    }

}
