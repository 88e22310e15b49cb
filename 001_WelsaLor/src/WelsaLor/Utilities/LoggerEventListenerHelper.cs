/*
 * Wraps an optional ILoggerEventListener so the logger can report pipeline stages without checking
 * for a listener itself. Each method that begins a stage returns a cookie holding a running
 * Stopwatch when a listener exists, and an empty cookie otherwise. The matching completion method
 * stops that stopwatch and passes it to the listener. When there is no listener, the completion
 * methods never touch the cookie, so the empty cookie's missing stopwatch is never used.
 * QueuedLogEvent carries the creation and queue cookies with the message text, and LogFile holds a
 * base name, a current name and a counter.
 */
using System;
using System.Diagnostics;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// This class is used to optimize the performance of the logger when no event listener
    /// is attached.
    /// </summary>
    public sealed class LoggerEventListenerHelper
    {
        /// <summary>
        /// Null means there is no listener; every method checks this and then does nothing or
        /// returns an empty cookie.
        /// </summary>
        private readonly ILoggerEventListener _eventListener;

        public LoggerEventListenerHelper(ILoggerEventListener eventListener)
        {
            _eventListener = eventListener;
        }

        /// <summary>
        /// Each read returns a new default cookie whose Chrono is null, so Stop must not be called
        /// on it.
        /// </summary>
        static LogEventCookie NullCookie
        {
            get { return new LogEventCookie(); }
        }

        /// <summary>
        /// The stopwatch starts here, so the elapsed time the listener receives covers the span
        /// from this call to the matching completion call.
        /// </summary>
        static LogEventCookie CreateCookie()
        {
            var sw = new Stopwatch();
            sw.Start();
            return new LogEventCookie(sw);
        }

        public void EventProcessingComplete(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                // Stop returns the same stopwatch it stopped, so the listener reads the final
                // elapsed time from it.
                _eventListener.EventProcessingComplete(cookie.Stop());
            }
        }

        public LogEventCookie EventProcessingStarting()
        {
            // Gives the caller a cookie even without a listener, so calling code follows the same
            // path either way.
            return _eventListener != null ? CreateCookie() : NullCookie;
        }

        public LogEventCookie EventWriteStarting()
        {
            return _eventListener != null ? CreateCookie() : NullCookie;
        }

        public void EventWrittenToDatabase(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                _eventListener.EventWrittenToDatabase(cookie.Stop());
            }
        }

        public void EventWrittenToFile(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                _eventListener.EventWrittenToFile(cookie.Stop());
            }
        }

        public void EventWrittenToWebService(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                _eventListener.EventWrittenToWebService(cookie.Stop());
            }
        }

        public void ExceptionDuringLogging(string context, Exception ex)
        {
            if (_eventListener != null)
            {
                _eventListener.ExceptionDuringLogging(context, ex);
            }
        }

        public LogEventCookie LogEventCreated()
        {
            return _eventListener != null ? CreateCookie() : NullCookie;
        }

        public void LogEventDequeued(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                _eventListener.LogEventDequeued(cookie.Stop());
            }
        }

        public void LogEventFinished(LogEventCookie cookie)
        {
            if (_eventListener != null)
            {
                _eventListener.LogEventFinished(cookie.Stop());
            }
        }

        public LogEventCookie LogEventQueued()
        {
            if (_eventListener != null)
            {
                // Unlike the other starting methods, this one also notifies the listener right
                // away; the cookie it returns is later stopped by LogEventDequeued.
                _eventListener.LogEventQueued();
                return CreateCookie();
            }
            return NullCookie;
        }
    }

    /// <summary>
    /// The struct holds a reference to a Stopwatch, so every copy of a cookie shares one timer, and
    /// stopping it through any copy stops it for all copies.
    /// </summary>
    public struct LogEventCookie
    {
        internal Stopwatch Chrono;
        public LogEventCookie(Stopwatch chrono)
        {
            this.Chrono = chrono;
        }

        internal Stopwatch Stop()
        {
            // Stopping a stopwatch that is already stopped leaves its elapsed time unchanged.
            Chrono.Stop();
            return Chrono;
        }
    }

    public class QueuedLogEvent
    {
        public LogEventCookie CreationCookie;
        public LogEventCookie QueueCookie;
        public string message;
        public string type;
        public XmlDocumentEx doc;
        public string formattedMessage;
    }

    class LogFile
    {
        internal string baseFileName;
        internal string curFileName;
        /// <summary>
        /// Starts at 1.
        /// </summary>
        internal int counter = 1;
    }
}
