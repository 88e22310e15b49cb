/*
 * Moves delivery of log messages to an ISimpleMsrLogger2 sink off the caller's thread. LogMessage
 * checks the level and formats the text on the calling thread, then PostLogMessage queues it. A
 * background thread takes messages off the queue and forwards them, sending everything that has
 * piled up as one array. The lock on _queue guards _shutdown, so once Shutdown runs, later posts
 * go straight to the sink on the caller's thread instead of into a queue nobody reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MsrLib.Logging
{
    public sealed class BufferedMsrLogger : IMsrLogger
    {
        #region Initial Construction and Teardown

        private readonly ISimpleMsrLogger2 _simpleLogger;

        /// <summary>
        /// Calling this twice is harmless: the second call sees _shutdown and returns before
        /// joining.
        /// </summary>
        public void Shutdown()
        {
            lock (_queue)
            {
                if (_shutdown)
                    return;
                _shutdown = true;

                // The worker loop ends only when Dequeue yields null, and Shutdown relies on
                // CancelWaiters to end the worker's blocking wait; without it Join would wait on a
                // thread parked in Dequeue.
                _queue.CancelWaiters();
            }

            // Join runs after the lock is released, so threads posting in the meantime are not
            // held up while the worker finishes.
            _thread.Join ();
        }

        #endregion

        #region Public Interface

        private IFormatProvider _formatProvider;
        /// <summary>
        /// Threshold compared by WillLog: a message passes when its level value is at or below this
        /// one.
        /// </summary>
        private MsrLogLevel _logLevel;
        private CancelableQueue<MsrLogMessage> _queue;
        private bool _shutdown;
        private Thread _thread;

        public MsrLogLevel LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        public IFormatProvider FormatProvider
        {
            get { return _formatProvider; }
            set { _formatProvider = value; }
        }

        public BufferedMsrLogger(ISimpleMsrLogger2 simpleLogger, MsrLogLevel initialLogLevel)
            : this(simpleLogger, initialLogLevel, null)
        {
        }

        public BufferedMsrLogger(ISimpleMsrLogger2 simpleLogger, MsrLogLevel initialLogLevel, IFormatProvider formatProvider)
        {
            if (simpleLogger == null)
                throw new ArgumentNullException("simpleLogger");

            this._logLevel = initialLogLevel;
            this._simpleLogger = simpleLogger;
            this._formatProvider = formatProvider;

            this._queue = new CancelableQueue<MsrLogMessage>();
            Thread thread = new Thread(BufferThreadProc);
            // As a background thread it does not keep the process alive if Shutdown is never
            // called.
            thread.IsBackground = true;
            thread.Name = "BufferedMsrLogger Processing Thread";
            thread.Start();
            this._thread = thread;
        }

        public Boolean WillLog(MsrLogLevel level)
        {
            return (level <= this._logLevel);
        }

        public void LogMessage(MsrLogLevel level, String message)
        {
            if (this.WillLog(level))
                PostLogMessage(new MsrLogMessage(level, message));
        }

        /// <summary>
        /// Formatting happens only after the level check, so filtered messages cost no
        /// String.Format; a null FormatProvider makes String.Format use the current culture.
        /// </summary>
        public void LogMessage(MsrLogLevel level, String format, params Object[] args)
        {
            if (this.WillLog(level))
                PostLogMessage(new MsrLogMessage(level, String.Format(FormatProvider, format, args)));
        }

        #endregion

        #region Private Stuff

        /// <summary>
        /// Sink exceptions are swallowed so a failing sink cannot kill the worker thread or throw
        /// back into a caller posting after shutdown.
        /// </summary>
        private void ForwardLogMessage(MsrLogMessage msg)
        {
            try
            {
                _simpleLogger.LogMessage(msg);
            }
            catch
            {
            }
        }

        private void ForwardLogMessage(MsrLogMessage[] msg)
        {
            try
            {
                _simpleLogger.LogMessage(msg);
            }
            catch
            {
            }
        }

        private void PostLogMessage(MsrLogMessage msg)
        {
            lock (_queue)
            {
                // After shutdown no worker drains the queue, so the message is forwarded
                // synchronously while still holding the lock.
                if (_shutdown)
                    ForwardLogMessage(msg);
                else
                    _queue.Enqueue(msg);
            }
        }

        private void BufferThreadProc()
        {
            MsrLogMessage msg;
            while ((msg = _queue.Dequeue()) != null)
            {
                // TryDequeue(0) polls without waiting. A lone message is forwarded by itself;
                // otherwise everything available is drained into one batch, e.g. three queued
                // messages become msg, next and one more before the poll returns null, giving an
                // array of 3.
                MsrLogMessage next = (_queue.TryDequeue(0));
                if (next == null)
                    ForwardLogMessage (msg);
                else
                {
                    // Aha, a block conglomeration!
                    List<MsrLogMessage> msgs = new List<MsrLogMessage>();
                    msgs.Add(msg);
                    msgs.Add(next);

                    while ((next = _queue.TryDequeue(0)) != null)
                        msgs.Add(next);

                    ForwardLogMessage(msgs.ToArray());
                }
            }
        }

        #endregion
    }
}
