/*
 * Defines the counter set for a multi-instance performance category, with one object per instance
 * name. The special names are _Total and _Unknown. GetCounters opens each set through
 * PerfCounterUtil at most once and caches it in a map. The class never assigns its own counter
 * properties; each one is declared with a PerfCounter attribute that gives its display name, help
 * text and counter type. Counters ending in "2" are rate counterparts to the raw counts, and Ratio
 * counters pair a numerator with a base. FigaroRequestPerfCounterHelper keeps them all in step.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using PerformanceCounterTools;

namespace OperaServiceLibrary
{
	public sealed class FigaroRequestPerfCounters
	{
		/// <summary>
		/// GetCounters opens every instance under this category name.
		/// </summary>
		public const string CategoryName = "Pellaren Atlas Router (Figaro) Requests";
		public const string CategoryHelp = "Contains performance counters directly tied to incoming requests";
		public const PerformanceCounterCategoryType CategoryType = PerformanceCounterCategoryType.MultiInstance;

		public const string TotalInstance = "_Total";
		public const string UnknownInstance = "_Unknown";

		/// <summary>
		/// Lookups ignore case, so "abc" and "ABC" share one counter set. A null key makes the
		/// Dictionary throw ArgumentNullException.
		/// </summary>
		private static readonly Dictionary<string, FigaroRequestPerfCounters> _instanceMap =
			new Dictionary<string, FigaroRequestPerfCounters>(System.StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// These are filled without a lock. Racing callers still get the same object, because
		/// GetCounters returns the entry already cached in the map.
		/// </summary>
		private static FigaroRequestPerfCounters _totalCounters;
		private static FigaroRequestPerfCounters _unknownCounters;

		public static FigaroRequestPerfCounters GetTotalCounters()
		{
			if (_totalCounters == null)
				_totalCounters = GetCounters(TotalInstance);
			return _totalCounters;
		}
		public static FigaroRequestPerfCounters GetUnknownCounters()
		{
			if (_unknownCounters == null)
				_unknownCounters = GetCounters(UnknownInstance);
			return _unknownCounters;
		}
		public static FigaroRequestPerfCounters GetCounters(string instance)
		{
			FigaroRequestPerfCounters counters;
			// The lock makes check-and-open atomic, so two threads can't open the same instance
			// twice.
			lock (_instanceMap)
			{
				if (!_instanceMap.TryGetValue(instance, out counters))
				{
					_instanceMap[instance] = counters = PerfCounterUtil
						.OpenPerformanceCounters<FigaroRequestPerfCounters>(CategoryName, instance, false);
				}
			}
			return counters;
		}

		/// <summary>
		/// The helper bumps RequestCount and RequestCount2 together: the first is a running total,
		/// the second is read as a per-second rate.
		/// </summary>
		[PerfCounter("Total Request Count", "Total number of requests received from POS system", PerformanceCounterType.NumberOfItems32)]
		public BasicCounterPerformanceCounter RequestCount { get; private set; }
		[PerfCounter("Total Requests/sec", "Rate at which requests are received from POS system", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter RequestCount2 { get; private set; }
		[PerfCounter("Requests in progress", "Number of incoming requests that are currently being processed", PerformanceCounterType.NumberOfItems32)]
		public BasicCounterPerformanceCounter RequestsInProgress { get; private set; }

		[PerfCounter("Direct Request Count", "Number of requests handled directly", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter DirectRequestCount { get; private set; }
		[PerfCounter("Direct Request/sec", "Rate at which requests are received from POS system", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter DirectRequestCount2 { get; private set; }
		/// <summary>
		/// Fed through OperationCompleted with elapsed Stopwatch ticks, and shown as the average
		/// time per completed operation.
		/// </summary>
		[PerfCounter("Direct Request Time", "Average time to process directly-handled requests", PerformanceCounterType.AverageTimer32)]
		public AverageTimerPerformanceCounter DirectRequestTime { get; private set; }
		/// <summary>
		/// SampleFraction shows Counter divided by BaseCounter as a percentage; the helper raises
		/// the base for every finished request.
		/// </summary>
		[PerfCounter("Direct Request %", "Percentage of incoming requests that were handled directly", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter DirectRequestRatio { get; private set; }

		/// <summary>
		/// NumberOfItems64 has room for totals too large for the 32-bit request count.
		/// </summary>
		[PerfCounter("POI Request Count", "Number of requests requiring use of a POI", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiRequestCount { get; private set; }
		[PerfCounter("POI Request Time", "Average time to process POI-based requests", PerformanceCounterType.AverageTimer32)]
		public AverageTimerPerformanceCounter PoiRequestTime { get; private set; }
		[PerfCounter("POI Request/sec", "Rate at which POI-based are received from POS system", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter PoiRequestCount2 { get; private set; }
		[PerfCounter("POI Request %", "Percentage of incoming requests that require a POI", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter PoiRequestRatio { get; private set; }

		[PerfCounter("POI Success Request Count", "Total number of POI requests successfully routed to a POI service", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiSuccessCount { get; private set; }
		/// <summary>
		/// The base counts every POI result, so this is successes out of all attempts, whatever the
		/// outcome.
		/// </summary>
		[PerfCounter("POI Success Request %", "Percentage of POI requests successfully routed to a POI service", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter PoiSuccessRatio { get; private set; }
		[PerfCounter("POI Success Request Time", "Average time for POI requests routed POI service", PerformanceCounterType.AverageTimer32)]
		public AverageTimerPerformanceCounter PoiSuccessTime { get; private set; }

		[PerfCounter("POI No Route Request Count", "Total number of POI requests that could not be routed to a POI service", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiNoRouteCount { get; private set; }
		[PerfCounter("POI No Route Request/sec", "Rate at which unroutable POI requests are received from POS", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter PoiNoRouteCount2 { get; private set; }
		[PerfCounter("POI No Route Request %", "Percentage of POI requests that could not be routed to a POI service", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter PoiNoRouteRatio { get; private set; }

		[PerfCounter("POI Timeout Request Count", "Total number of POI requests that timed out", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiTimeoutCount { get; private set; }
		[PerfCounter("POI Timeout Request/sec", "Rate at which timing-out POI requests are occurring", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter PoiTimeoutCount2 { get; private set; }
		[PerfCounter("POI Timeout Request %", "Percentage of POI requests that timed out", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter PoiTimeoutRatio { get; private set; }

		/// <summary>
		/// The helper updates both the total and the instance copies of the recovery counters.
		/// </summary>
		[PerfCounter("POI Recovery Attempt Count", "Total number of POI requests where socket recovery was attempted", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiRecoveryAttemptCount { get; private set; }
		[PerfCounter("POI Recovery Attempt/sec", "Rate at which of socket recovery attempts are being performed", PerformanceCounterType.RateOfCountsPerSecond32)]
		public BasicCounterPerformanceCounter PoiRecoveryAttemptCount2 { get; private set; }

		[PerfCounter("POI Recovery Success Count", "Total number of socket recovery attempts that were successful", PerformanceCounterType.NumberOfItems64)]
		public BasicCounterPerformanceCounter PoiRecoverySuccessCount { get; private set; }
		/// <summary>
		/// The base is recovery attempts, not all POI requests.
		/// </summary>
		[PerfCounter("POI Recovery Success %", "Percentage of socket recovery attempts that were successful", PerformanceCounterType.SampleFraction)]
		public BasicRatioPerformanceCounter PoiRecoverySuccessRatio { get; private set; }
	}
}
