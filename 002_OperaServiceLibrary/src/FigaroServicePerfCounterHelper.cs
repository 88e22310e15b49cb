/*
 * Receives events from the logging pipeline and records them in the service-wide counters. A
 * single instance is created on first GetInstance call, with no locking; its counter set comes
 * from FigaroServicePerfCounters.GetCounters.
 */
using System;
using System.Diagnostics;
using PerformanceCounterTools;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	public class FigaroServicePerfCounterHelper : ILoggerEventListener
	{
		private static FigaroServicePerfCounterHelper _instance;
		private readonly FigaroServicePerfCounters _counters;

		public static FigaroServicePerfCounterHelper GetInstance()
		{
			if (_instance == null)
			{
				_instance = new FigaroServicePerfCounterHelper();
			}
			return _instance;
		}

		public void LogEventQueued()
		{
			// Raised on enqueue and lowered on dequeue, so the counter shows the current backlog.
			_counters.LogMessageQueueLength.Increment();
		}

		public void LogEventDequeued(Stopwatch chrono)
		{
			_counters.LogMessageQueueLength.Decrement();
			_counters.LogMessageQueueTime.OperationCompleted(chrono);
		}

		public void EventWrittenToDatabase(Stopwatch chrono)
		{
			_counters.LogMessageDatabaseTime.OperationCompleted(chrono);
		}

		/// <summary>
		/// File writes are not timed; no counter is updated.
		/// </summary>
		public void EventWrittenToFile(Stopwatch chrono)
		{
		}

		public void EventWrittenToWebService(Stopwatch chrono)
		{
			_counters.LogMessageWebServiceTime.OperationCompleted(chrono);
		}

		public void EventProcessingComplete(Stopwatch chrono)
		{
			_counters.LogMessageProcessingTime.OperationCompleted(chrono);
		}

		public void ExceptionDuringLogging(string context, Exception ex)
		{
			// Only the count is kept; context and ex are ignored here.
			_counters.LogMessageExceptions.Increment();
		}

		public void LogEventFinished(Stopwatch chrono)
		{
			_counters.LogMessageTotalTime.OperationCompleted(chrono);
		}

		private FigaroServicePerfCounterHelper()
		{
			_counters = FigaroServicePerfCounters.GetCounters();
		}
	}
}
