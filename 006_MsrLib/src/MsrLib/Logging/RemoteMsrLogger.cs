/*
 * Filters log messages by level and passes the accepted text to an ISimpleMsrLogger sink.
 * SimpleMsrLogger calls the sink at once, on the caller's thread. RemoteMsrLogger instead queues
 * each accepted message, and a background thread started in its constructor drains the queue into
 * the sink, so callers don't wait on it. The queue and ManualResetEvent are shared by callers and
 * that thread, and both are guarded by a lock on the event object. Dispose stops the thread, and
 * any LogMessage call after it that passes the level check throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MsrLib.Logging {
    public sealed class SimpleMsrLogger : IMsrLogger {
        private readonly ISimpleMsrLogger _simpleLogger;
        /// <summary>
        /// Null makes String.Format use the current culture.
        /// </summary>
        private IFormatProvider _formatProvider;
        private MsrLogLevel _logLevel;

        public MsrLogLevel LogLevel {
            get {
                return _logLevel;
            } //- get
            set {
                _logLevel = value;
            } //- set
        } //- Loglevel

        public IFormatProvider FormatProvider {
            get {
                return _formatProvider;
            }
            set {
                _formatProvider = value;
            }
        }

        public SimpleMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel)
            : this(simpleLogger, initialLogLevel, null) {
        }
        public SimpleMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel,
                               IFormatProvider formatProvider) {
            if (simpleLogger == null) {
                throw new ArgumentNullException("simpleLogger");
            }
            _logLevel = initialLogLevel;
            _formatProvider = formatProvider;
            _simpleLogger = simpleLogger;
        }

        #region IMsrLogger Members

        /// <summary>
        /// A level passes when its value is less than or equal to LogLevel, so raising LogLevel
        /// lets more levels through.
        /// </summary>
        public bool WillLog(MsrLogLevel level) {
            return (level <= _logLevel);
        }

        public void LogMessage(MsrLogLevel level, string message) {
            if (WillLog(level)) {
                _simpleLogger.LogMessage(level, message);
            }
        }

        /// <summary>
        /// The level check runs before String.Format, so filtered-out messages cost no formatting.
        /// The formatted text then goes through the plain overload, which checks the level again.
        /// </summary>
        public void LogMessage(MsrLogLevel level, string format, params object[] args) {
            if (WillLog(level)) {
                LogMessage(level, String.Format(this.FormatProvider, format, args));
            }
        }

        #endregion
    }

    /// <summary>
    /// MarshalByRefObject lets code in another application domain call this instance through a
    /// proxy, while the queue and thread stay in the creating domain.
    /// </summary>
    public sealed class RemoteMsrLogger : MarshalByRefObject, IMsrLogger, IDisposable {
        private struct LogMessageEntry {
            public MsrLogLevel LogLevel;
            public String Message;

            public LogMessageEntry(MsrLogLevel logLevel, String message) {
                this.LogLevel = logLevel;
                this.Message = message;
            }
        } //- struct LogMessageEntry

        private readonly ISimpleMsrLogger _simpleLogger;
        private MsrLogLevel _logLevel;
        /// <summary>
        /// Signalled while entries are waiting or after Dispose. The event object is also the lock
        /// for _queue.
        /// </summary>
        private ManualResetEvent _queueSignal;
        /// <summary>
        /// Set to null by Dispose; the thread and LogMessage both treat null as the stop flag.
        /// </summary>
        private Queue<LogMessageEntry> _queue;
        private Thread _thread;

        public MsrLogLevel LogLevel {
            get {
                return _logLevel;
            } //- get
            set {
                _logLevel = value;
            } //- set
        } //- Loglevel

        public RemoteMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel) {
            if (simpleLogger == null) {
                throw new ArgumentNullException("simpleLogger");
            }
            _logLevel = initialLogLevel;
            _simpleLogger = simpleLogger;

            _queueSignal = new ManualResetEvent(false);
            _queue = new Queue<LogMessageEntry>();

            _thread = new Thread(LogThreadProc);
            _thread.Name = "RemoteMsrLogger";
            // A background thread does not keep the process alive at exit.
            _thread.IsBackground = true;
            _thread.Start();
        }

        #region IMsrLogger Members

        public bool WillLog(MsrLogLevel level) {
            return (level <= _logLevel);
        }

        public void LogMessage(MsrLogLevel level, string message) {
            if (WillLog(level)) {
                // Enqueue and Set happen under the same lock that SafeDequeue holds when it
                // Resets. A Reset therefore can't wipe out the signal for an entry added after the
                // queue was seen empty.
                lock (_queueSignal) {
                    if (_queue == null) {
                        throw new ObjectDisposedException("RemoteMsrLogger");
                    }
                    _queue.Enqueue(new LogMessageEntry(level, message));
                    _queueSignal.Set();
                }
            }
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args) {
            if (WillLog(level)) {
                // Formats on the caller's thread with a null provider, so the calling thread's
                // current culture applies before the text is queued.
                LogMessage(level, String.Format(null, format, args));
            }
        }

        /// <summary>
        /// Returns null once the queue is empty or disposed. The finally block resets the event
        /// after the last entry is taken, so the thread then blocks in WaitOne instead of spinning.
        /// </summary>
        private LogMessageEntry? SafeDequeue() {
            lock (_queueSignal) {
                if (_queue == null || _queue.Count == 0) {
                    return null;
                }
                try {
                    return _queue.Dequeue();
                } finally {
                    if (_queue.Count == 0) {
                        _queueSignal.Reset();
                    }
                }
            }
        }

        private void LogThreadProc() {
            while (true) {
                _queueSignal.WaitOne();
                lock (_queueSignal) {
                    if (_queue == null) {
                        // Only this thread closes the event, and only after Dispose has nulled the
                        // queue. Dispose makes no second Set, and LogMessage no longer enqueues.
                        _queueSignal.Close();
                        break;
                    }
                }
                LogMessageEntry? entry;
                while ((entry = SafeDequeue()).HasValue) {
                    LogMessageEntry m = entry.Value;
                    try {
                        // The sink runs on this thread. Any exception it throws is swallowed, so
                        // one failing message doesn't end the loop.
                        _simpleLogger.LogMessage(m.LogLevel, m.Message);
                    } catch {
                        // Do Nothing
                    }
                }
            }
        }

        public void Dispose() {
            lock (_queueSignal) {
                if (_queue != null) {
                    // Dropping the queue discards any pending entries. The Set wakes the thread so
                    // it sees null and exits. A second Dispose does nothing.
                    _queue = null;
                    _queueSignal.Set();
                }
            }
        }

        #endregion
    }

} //- MsrLib.Logging
