/*
 * Holds the single-instance service counters for the logging pipeline and POI agent connections.
 * GetCounters opens them once, with an empty instance name, and resets the two counters that keep
 * a running level. The PerfCounter attributes give each property's display name, help text and
 * counter type.
 */
using System.Diagnostics;
using PerformanceCounterTools;

namespace OperaServiceLibrary
{
    public sealed class FigaroServicePerfCounters
    {
		public const string CategoryName = "Freeway Commerce Connect Server (Figaro) Service";
		public const string CategoryHelp = "Contains service-level performance counters (those not directly tied to incoming requests)";
		/// <summary>
		/// SingleInstance is why GetCounters passes "" as the instance name.
		/// </summary>
		public const PerformanceCounterCategoryType CategoryType = PerformanceCounterCategoryType.SingleInstance;

        private static FigaroServicePerfCounters _global;

        public static FigaroServicePerfCounters GetCounters()
        {
            if (_global == null)
            {
                _global = PerfCounterUtil.OpenPerformanceCounters<FigaroServicePerfCounters>(CategoryName, "", false);
                // Runs only on first open, so this process starts its queue length and exception
                // count at zero. The average timers are left as they are.
                _global.ResetCounters();
            }
            return _global;
        }

		private void ResetCounters()
		{
			LogMessageQueueLength.Reset();
			LogMessageExceptions.Reset();
		}

        [PerfCounter("Log Message Average Total Time", "Average amount of time required to dispatch a log message (incl. queue time)", PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageTotalTime { get; private set; }
        [PerfCounter("Log Message Average Queue Time", "Average amount of time that log messages spend in the queue", PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageQueueTime { get; private set; }
        [PerfCounter("Log Message Average Processing Time", "Average amount of time required to process a log message (excl. queue time)", PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageProcessingTime { get; private set; }
        [PerfCounter("Log Message Average Database Time", "Average amount of time required to write a log message to the database", PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageDatabaseTime { get; private set; }
        [PerfCounter("Log Message Average Web Service Time", "Average amount of time required to send a log message to the web service", PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageWebServiceTime { get; private set; }
        [PerfCounter("Log Message Exception Count", "Total number of exceptions received while attempting to process log messages", PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter LogMessageExceptions { get; private set; }
        /// <summary>
        /// A level that goes up and down with the queue, not a running total, which is why it is
        /// reset on open.
        /// </summary>
        [PerfCounter("Log Message Queue Length", "Total number of log messages queued for processing", PerformanceCounterType.NumberOfItems32)]
        public BasicCounterPerformanceCounter LogMessageQueueLength { get; private set; }
		[PerfCounter("Connected POI agents", "Total number of connected POI agent (Synolix) instances", PerformanceCounterType.NumberOfItems32)]
		public BasicCounterPerformanceCounter ConnectedSynolixInstances { get; private set; }
    }
}
