/*
 * Logs each named source to its own daily file in the configured log directory. A background
 * thread drains a locked queue and writes each batch with one call. Non-main loggers also forward
 * messages to the main logger with a name prefix, errors also go to the Windows event log, and the
 * main logger's thread runs log-file cleanup before each batch. After Dispose, messages are
 * written on the caller's thread, and ShutdownLoggers disposes every registered logger.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using MsrLib.Logging;
using WelsaLor.Logging;
using System.Collections.Generic;
using System.Text;

namespace WelsaLor.Logging
{
    public class WelsaLorLogger : IMsrLogger, IDisposable
    {
        /// <summary>
        /// This is shared by all instances: a forwarded message must be at or below both this and
        /// the main logger's threshold.
        /// </summary>
        private static MsrLogLevel _mirrorThreshold = MsrLogLevel.Debug;
        private MsrLogLevel _threshold;
        private string _subname;
        private bool _isMain;
        private bool _disposed;

        private LogFileManager mgr;
        private LogFileWriter w;


        public IConsoleLogger ConsoleLogger;
        /// <summary>
        /// Producers set it under the queue lock. Dispose sets it one last time and then clears the
        /// field, which tells the thread to stop.
        /// </summary>
        private volatile ManualResetEvent _logMessageSignal;
        private Thread _logThread;

        #region SingleFileLogging

        /// <summary>
        /// This list records every constructed logger and is also its own lock; entries are never
        /// removed.
        /// </summary>
        private static List<WelsaLorLogger> _loggers = new List<WelsaLorLogger>();
        private static WelsaLorLogger _mainLogger;

        #endregion SingleFileLogging

        #region evtLogging
        public readonly string evtLogsrc = "FCCClient";
        public readonly string evtLogEvt = "FCCClient Error";
        public readonly string evtLogType = "Application";
        public readonly int evtLogID = 254;
        #endregion evtLogging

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

        #region Logging

        private struct QueuedMessage
        {
            public System.DateTime Stamp;
            public string Message;

            public QueuedMessage(string message)
            {
                Stamp = DateTime.Now;
                Message = message;
            }
        }

        private struct LogFileBuffer
        {
            private readonly LogFileWriter w;
            private readonly System.Text.StringBuilder sb;

            public LogFileBuffer(LogFileWriter w)
            {
                this.w = w;
                this.sb = new StringBuilder();
            }

            public void AddMessage(QueuedMessage next_message)
            {
                // Each line becomes "[yyyy-MM-dd HH:mm:ss] message" plus a newline, so Write adds
                // nothing further.
                sb.AppendFormat("[{0:yyyy-MM-dd HH:mm:ss}] ", next_message.Stamp).AppendLine(next_message.Message);
            }

            public int Length
            {
                get
                {
                    return sb.Length;
                }
            }

            public void Write()
            {
                var str = sb.ToString();
                w.Write(str);
            }
        }

        /// <summary>
        /// A queue of log messages to be put in the log file.
        /// Lock me before writing!
        /// </summary>
        private Queue<QueuedMessage> _logMessageQueue = new Queue<QueuedMessage>();

        #endregion

        #region ctor
        /// <summary>
        /// Create a Logger
        /// </summary>
        /// <param name="subname">Name used in the log file name and message prefix</param>
        /// <param name="logThreshold">Messages above this level are filtered out</param>
        /// <param name="isMain">Whether this is the main logger</param>
        public WelsaLorLogger(string subname, MsrLogLevel logThreshold, bool isMain)
        {
            _subname = subname;
            _threshold = logThreshold;
            // Settings are read again for each logger, and an invalid value makes the constructor
            // throw.
            var cfg = LogFileManagerConfig.GetConfig();
            this.mgr = new LogFileManager(cfg);

            _isMain = isMain;

            if (!Directory.Exists(cfg.LogDir))
                Directory.CreateDirectory(cfg.LogDir);

            // With subname "client" the file is FCC-client-<date>.log, which the default cleanup
            // base name "FCC-client" matches.
            var filenameTemplate = Path.Combine(cfg.LogDir, "FCC-" + subname + "-{0:yyyy-MM-dd}.log");
            this.w = new LogFileWriter(filenameTemplate);

            // Test write!
            var tmpbuf  = new LogFileBuffer(w);
            // This write happens on the calling thread before the thread starts, so an unwritable
            // log directory shows up as a constructor exception.
            tmpbuf.AddMessage(new QueuedMessage(string.Format("Starting up '{0}' logger", subname)));
            tmpbuf.Write();


            _logMessageSignal = new ManualResetEvent(false);
            _logThread = new Thread(LogThreadProc);
            _logThread.Name = "Log Thread - " + subname;
            _logThread.Start();

            lock (_loggers)
            {
                if (isMain)
                    _mainLogger = this;
                _loggers.Add(this);
            }
        }

        private void LogThreadProc()
        {
            // The event is held in a local because Dispose clears the field while the thread may
            // still be waiting on it.
            var thread = _logMessageSignal;
            while (thread != null)
            {
                thread.WaitOne();

                var buf = new LogFileBuffer(w);

                lock (_logMessageQueue)
                {
                    while (_logMessageQueue.Count > 0)
                    {
                        QueuedMessage next_message = _logMessageQueue.Dequeue();
                        buf.AddMessage(next_message);
                    }
                    // This check uses the same lock as Dispose, so the final drain sees everything
                    // queued before disposal; the event is then closed and the loop ends after
                    // that batch.
                    if (_logMessageSignal == null)
                    {
                        thread.Close();
                        thread = null;
                    }
                    else
                    {
                        // Reset runs inside the lock, and producers enqueue and Set under the same
                        // lock, so a message queued after the drain always leaves the event set.
                        thread.Reset();
                    }
                }

                // An empty wake-up, such as the final one from Dispose with nothing queued, writes
                // nothing and skips cleanup.
                if (buf.Length == 0)
                    continue;

                if (_isMain)
                {
                    if (mgr != null)
                        mgr.CleanOldLogFiles();
                }

                // Write failures are dropped so the thread keeps running; that batch is lost.
                try
                {
                    buf.Write();
                }
                catch
                {
                    // ignore
                }
            }
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            if (WillLog(level))
                DoLogMessage(level, string.Format(format, args));
        }

        public void LogMessage(MsrLogLevel level, string message)
        {
            if (WillLog(level))
                DoLogMessage(level, message);
        }

        public bool WillLog(MsrLogLevel level)
        {
            return level <= LogThreshold;
        }

        private void DoLogMessage(MsrLogLevel level, string message)
        {
            // The forwarded call runs the main logger's full path, so it also reaches that
            // logger's console logger and, for errors, writes the event log a second time.
            if (!_isMain && _mainLogger != null && _mainLogger.WillLog(level) && level <= _mirrorThreshold)
            {
                _mainLogger.LogMessage(level, "[" + _subname + "] " + message);
            }

            IConsoleLogger cl = ConsoleLogger;
            if (cl != null)
                cl.LogMessage(_subname, message);

            if (level == MsrLogLevel.Error)
            {
                // Creating an event source needs administrative rights, so without them this
                // throws; the message still goes to the log file.
                try
                {
                    if (!EventLog.SourceExists(evtLogsrc))
                    {
                        EventLog.CreateEventSource(evtLogsrc, evtLogType);
                    }
                    EventLog.WriteEntry(evtLogsrc, message, EventLogEntryType.Error, evtLogID);
                }
                catch
                {
                    // ignore
                }
            }

            var entry = new QueuedMessage(message);
            lock (_logMessageQueue)
            {
                // After Dispose the thread is gone, so the message is appended straight to the
                // file on this thread.
                if (_disposed)
                {
                    var buf = new LogFileBuffer(w);
                    buf.AddMessage(entry);
                    buf.Write();
                    return;
                }

                _logMessageQueue.Enqueue(entry);
                _logMessageSignal.Set();
            }

        }

        public void Dispose()
        {
            bool stop = false;

            lock (_logMessageQueue)
            {
                if (!_disposed)
                {
                    // Only the first call sets the flag and joins; later calls return at once.
                    // Join waits until the thread has written what remained in the queue.
                    stop = (_disposed = true);
                    _logMessageSignal.Set();
                    _logMessageSignal = null;
                }
            }

            if (stop)
                _logThread.Join();
        }

        public static MsrLogLevel MirrorThreshold
        {
            get { return _mirrorThreshold; }
            set { _mirrorThreshold = value; }
        }

        public static void ShutdownLoggers()
        {
            lock(_loggers)
            {
                // Reverse flips the shared list in place before the loop, so loggers are disposed
                // newest first.
                _loggers.Reverse();
                foreach (var l in _loggers)
                    l.Dispose();
            }
        }

        #endregion

    }
}
