/*
 * Replays store-and-forward transactions in the background. The constructor reads the replay
 * interval and the daily decline-retry time of day, then arms two threading timers. Their
 * callbacks, and work queued through the Queue methods, go through OfflineDaemonFunc. That method
 * skips the run if another replay holds _replay_syncroot, while ForceReplayOfflines waits for the
 * lock instead. Each replay holds the service stop lock for its whole run and runs one POSRequest
 * of the chosen type through a fresh InputBase.
 */
using System;
using System.Configuration;
using System.Threading;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Utilities;
using Atlas.Utilities;

namespace OperaServiceLibrary
{
    public class OfflineDaemon
    {
        private Logger _logger;
        private ServiceStopLock _serviceStopLock;
        private Timer offlineTimer;
        private Timer rejectReplayTimer;
        private bool rejectReplayDisabled;
        
        #region Configuration
        /// <summary>
        /// The new key wins whenever it is present, even if empty. The old key is read only when
        /// the new one is absent, and null means neither is set.
        /// </summary>
        private string GetBackwardCompatSetting(string key, string altKey)
        {
            string value = ConfigurationManager.AppSettings[key];
            
            if (value == null)
                value = ConfigurationManager.AppSettings[altKey];

            return value;
        }

        private const string ConfigKey_ReplayFrequency = "saf.replayInterval";
        private const string ConfigKey_ReplayFrequency_Old = "offlineCheckFrequency";
        private const int DefaultConfig_ReplayFrequency = 5;
        private const int MinConfig_ReplayFrequency = 5;
        /// <summary>
        /// Returns minutes. An absent setting gives 5 and unparsable text gives -1. Zero and
        /// negative values are returned unchanged and disable replay in the constructor. Values 1
        /// to 4 are raised to 5, so "2" becomes 5 while "10" stays 10.
        /// </summary>
        private int GetReplayFrequency()
        {
            string continueFreqString = GetBackwardCompatSetting(ConfigKey_ReplayFrequency, ConfigKey_ReplayFrequency_Old);

            if (continueFreqString == null)
                return DefaultConfig_ReplayFrequency;

            int continueFreqMinutes;
            if (!int.TryParse(continueFreqString, out continueFreqMinutes))
            {
                return -1;
            }

            if (continueFreqMinutes > 0 && continueFreqMinutes < MinConfig_ReplayFrequency)
                continueFreqMinutes = MinConfig_ReplayFrequency;

            return continueFreqMinutes;
        }

        private const string ConfigKey_RejectRetrySchedule = "saf.rejectRetrySchedule";
        private const string ConfigKey_RejectRetrySchedule_Old = "offlineDeclineTime";
        /// <summary>
        /// Null, meaning no daily decline retry, is returned both when the setting is absent and
        /// when ParseUtil cannot read it as a time of day.
        /// </summary>
        private TimeSpan? GetRejectRetryTime()
        {
            string setting = GetBackwardCompatSetting(ConfigKey_RejectRetrySchedule, ConfigKey_RejectRetrySchedule_Old);
            if (setting == null)
                return null;

            TimeSpan parsedTime;

            if (!ParseUtil.TrySmartParseTime(setting, out parsedTime))
                return null;

            return parsedTime;
        }
        #endregion
        #region TimeSpan constants
        /// <summary>
        /// Millisecond multipliers for the Timer constructor. HOURS is 3,600,000, and 24 * HOURS is
        /// 86,400,000, which still fits in an int.
        /// </summary>
        private const int SECONDS = 1000;
        private const int MINUTES = 60 * SECONDS;
        private const int HOURS = 60 * MINUTES;
        #endregion

        public OfflineDaemon(Logger logger, ServiceStopLock serviceStopLock)
        {
            _logger = logger;
            _serviceStopLock = serviceStopLock;

            // install Timers that will periodically wake up and replay all queued offline transactions
            int replayFrequency = GetReplayFrequency();

            // With replay disabled, neither timer is created, so the daily decline timer is also
            // never armed.
            if (replayFrequency <= 0)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "WARNING: Store-and-forward replay timer disabled, no store-and-forward transactions will be replayed");
            }
            else
            {
                int replayFrequencyTimeout = replayFrequency * MINUTES;

                // Due time equals the period, so the first replay runs one full interval after
                // construction and not at startup.
                offlineTimer = new Timer(OfflineDaemonFunc, POSRequestType.ReplayOfflines,
                    replayFrequencyTimeout, replayFrequencyTimeout);

                _logger.LogMessage(MsrLogLevel.Info, "Store-and-forward replay timer started, will check every {0} minutes ({1} ms)", replayFrequency, replayFrequencyTimeout);

                InitRejectReplayTimer();
            }
        }

        /// <summary>
        /// The decline timer repeats every 24 hours starting at the configured time of day. Without
        /// a configured time it is still created with a due time of 0, and rejectReplayDisabled is
        /// set instead.
        /// </summary>
        private void InitRejectReplayTimer()
        {
            TimeSpan? rejectReplayTime = GetRejectRetryTime();

            int initialTimerDue;
            if (rejectReplayTime != null)
            {
                // Time of day to start
                TimeSpan startTime = rejectReplayTime.Value;
                TimeSpan currentTime = DateTime.Now.TimeOfDay;

                // Subtracting the current time of day gives the wait until the next occurrence.
                // For example, 02:00 minus 14:30 is -12.5 hours, and one pass of the loop adds 24
                // hours, giving 11.5 hours (41,400,000 ms).
                TimeSpan difference = startTime - currentTime;

                initialTimerDue = (int)difference.TotalMilliseconds;
                while (initialTimerDue < 0)
                {
                    initialTimerDue += 24 * HOURS;
                }

                _logger.LogMessage(MsrLogLevel.Info, "Store-and-forward system will retry declined transactions every 24 hours (next check: {0:yyyy-MM-dd HH:mm:ss})",
                    DateTime.Now.AddMilliseconds(initialTimerDue));
            }
            else
            {
                initialTimerDue = 0;
                rejectReplayDisabled = true;

                _logger.LogMessage(MsrLogLevel.Info, "Store-and-forward system will not retry declined transactions");
            }

            rejectReplayTimer = new Timer(OfflineDaemonFunc, POSRequestType.ReplayDeclines,
                              initialTimerDue, 24 * HOURS);

        }

        /// <summary>
        /// Shared by the timer callbacks, the queued work and ForceReplayOfflines, so at most one
        /// replay of either type runs at a time in this instance.
        /// </summary>
        private readonly object _replay_syncroot = new object();

        /// <summary>
        /// Replay queued offline transactions now (blocking)
        /// </summary>
        public void ForceReplayOfflines()
        {
            lock (_replay_syncroot)
            {
                ReplayOfflineTransactions(POSRequestType.ReplayOfflines);
            }
        }

        /// <summary>
        /// Replay queued offline transactions when the next thread is available (non-blocking)
        /// </summary>
        public void QueueReplayOfflines()
        {
            ThreadPool.QueueUserWorkItem(OfflineDaemonFunc, POSRequestType.ReplayOfflines);
        }

        /// <summary>
        /// Replay queued declined transactions when the next thread is available (non-blocking)
        /// </summary>
        public void QueueReplayDeclines()
        {
            ThreadPool.QueueUserWorkItem(OfflineDaemonFunc, POSRequestType.ReplayDeclines);
        }

        /// <summary>
        /// TryEnter with no timeout returns at once. A run that finds the lock taken is dropped,
        /// not postponed, so a daily decline replay that collides with an offline replay waits
        /// until the next day.
        /// </summary>
        private void OfflineDaemonFunc(object state)
        {
            bool entered = false;
            try
            {
                Monitor.TryEnter(_replay_syncroot, ref entered);
                
                // bail out if someone else is currently replaying methods
                if (!entered)
                    return;

                // The state is always a POSRequestType, because every timer and queue call in this
                // class passes one.
                POSRequestType requestType = (POSRequestType)state;

                ReplayOfflineTransactions(requestType);
            }
            finally
            {
                if (entered)
                    Monitor.Exit(_replay_syncroot);
            }
        }

        /// <summary>
        /// The stop lock handle is disposed when the using block ends. Holding it for the whole
        /// replay lets a shutdown see the replay as in progress until it finishes.
        /// </summary>
        private void ReplayOfflineTransactions(POSRequestType requestType)
        {
            using (var lockHandle = _serviceStopLock.Lock())
            {
                // abort if the service is trying to shut down
                if (lockHandle.IsShutdown)
                    return;

                // A new InputBase with its own request context is built for each run, so the
                // rejected-replay flag set below does not carry over between runs.
                InputBase commClass = new InputBase(new HttpRequestContext(null, "OfflineDaemon"));

                if (rejectReplayDisabled)
                {
                    // take negated reject flag into consideration
                    // this prevents a period of time where decline replays would be disabled
                    // if the replay interval is shorter than the remaining time to the next invocation of decline replay
                    commClass.requestProcessor.RejectedTransactionReplayDisabled = true;
                }

                commClass.RunRequest(new POSRequest() { RequestType = requestType });
            }
        }
    }
}
