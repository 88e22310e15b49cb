/*
 * Keeps one request's performance counters up to date, both in the shared _Total set and in a
 * per-instance set. The instance set starts as _Unknown until SetInstanceCode picks the real one.
 * The expected order is RequestStarted, then SetInstanceCode at any point, then RequestFinished.
 * SetPoiCommResult records each POI exchange in between. Route counts and times go only to _Total;
 * the instance set gets the request counts, the in-progress count and the POI results.
 */
using System;
using System.Diagnostics;

namespace OperaServiceLibrary
{
	public class FigaroRequestPerfCounterHelper
	{
		public enum RequestRoutingType
		{
			Unknown,
			Direct,
			PoiService
		}

		public enum PoiCommResultType
		{
			Unknown,
			Success,
			NoRoute,
			Timeout,
			DeviceBusy
		}

		private readonly FigaroRequestPerfCounters _total;
		private readonly FigaroRequestPerfCounters _unknown;
		/// <summary>
		/// Starts as the shared _Unknown set and is replaced by SetInstanceCode.
		/// </summary>
		private FigaroRequestPerfCounters _instance;

		private string _instanceCode;
		private bool _requestStarted;
		private long _requestStartTime;
		public FigaroRequestPerfCounters Total { get { return _total; } }
		public FigaroRequestPerfCounters Unknown { get { return _unknown; } }

		public string InstanceCode { get { return _instanceCode; } }
		public FigaroRequestPerfCounters Instance { get { return _instance; } }

		public FigaroRequestPerfCounterHelper()
		{
			_total = FigaroRequestPerfCounters.GetTotalCounters();
			_instance = _unknown = FigaroRequestPerfCounters.GetUnknownCounters();
		}
		public void SetInstanceCode(string instanceCode)
		{
			// Setting the same code again is allowed; only a change to a different code throws.
			if (_instanceCode != null && _instanceCode != instanceCode)
				throw new InvalidOperationException("Cannot change instance code for this request from '" + _instanceCode + "' to '" + instanceCode + "'");
			_instanceCode = instanceCode;
			// This is OK, because it's preceded by a null check...  If the instance code is null, then we know that the existing
			// _instance is already the "Unknown" instance.
			FigaroRequestPerfCounters previousCounters = _instance;
			_instance = FigaroRequestPerfCounters.GetCounters(instanceCode);
			// Once a request has started, its three counts move from the old set to the new one,
			// so each request is counted under exactly one instance. If the same code is set
			// twice, GetCounters returns the same cached object, so the decrement and increment
			// cancel out.
			if (_requestStarted)
			{
				previousCounters.RequestCount.Decrement();
				previousCounters.RequestCount2.Decrement();
				previousCounters.RequestsInProgress.Decrement();
				_instance.RequestCount.Increment();
				_instance.RequestCount2.Increment();
				_instance.RequestsInProgress.Increment();
			}
		}

		public void RequestStarted()
		{
			// The flag makes repeated calls no-ops, so a request is counted once.
			if (!_requestStarted)
			{
				_requestStarted = true;
				_total.RequestCount.Increment();
				_total.RequestCount2.Increment();
				_total.RequestsInProgress.Increment();
				_instance.RequestCount.Increment();
				_instance.RequestCount2.Increment();
				_instance.RequestsInProgress.Increment();
				_requestStartTime = Stopwatch.GetTimestamp();
			}
		}
		public RequestRoutingType RequestRoute
		{
			get;
			set;
		}

		public void RequestFinished()
		{
			long elapsed = Stopwatch.GetTimestamp() - _requestStartTime;
			_total.RequestsInProgress.Decrement();
			_instance.RequestsInProgress.Decrement();
			// The denominators grow for every finished request, but only the matching route adds
			// to a numerator. Example: 3 Direct and 1 Unknown give Direct % = 75 and POI % = 0.
			_total.DirectRequestRatio.BaseCounter.Increment();
			_total.PoiRequestRatio.BaseCounter.Increment();
			switch (RequestRoute)
			{
				case RequestRoutingType.Direct:
					_total.DirectRequestRatio.Counter.Increment();
					_total.DirectRequestTime.OperationCompleted(elapsed);
					_total.DirectRequestCount.Increment();
					_total.DirectRequestCount2.Increment();
					break;
				case RequestRoutingType.PoiService:
					_total.PoiRequestRatio.Counter.Increment();
					_total.PoiRequestTime.OperationCompleted(elapsed);
					_total.PoiRequestCount.Increment();
					_total.PoiRequestCount2.Increment();
					break;
			}
		}

		/// <summary>
		/// The caller starts the timer and this method stops it, so the recorded time ends here.
		/// </summary>
		public void SetPoiCommResult(Stopwatch timer, PoiCommResultType result, bool recoveryAttempted)
		{
			timer.Stop();
			if (recoveryAttempted)
			{
				_total.PoiRecoveryAttemptCount.Increment();
				_total.PoiRecoveryAttemptCount2.Increment();
				// The recovery base grows only when recovery was tried, so the recovery percentage
				// is successes per attempt.
				_total.PoiRecoverySuccessRatio.BaseCounter.Increment();

				// Count it both against the total and the instance
				_instance.PoiRecoveryAttemptCount.Increment();
				_instance.PoiRecoveryAttemptCount2.Increment();
				_instance.PoiRecoverySuccessRatio.BaseCounter.Increment();
			}

			// Every result adds to all three denominators. So Unknown and DeviceBusy results lower
			// each percentage without adding to any numerator.
			_total.PoiSuccessRatio.BaseCounter.Increment();
			_total.PoiNoRouteRatio.BaseCounter.Increment();
			_total.PoiTimeoutRatio.BaseCounter.Increment();

			_instance.PoiSuccessRatio.BaseCounter.Increment();
			_instance.PoiNoRouteRatio.BaseCounter.Increment();
			_instance.PoiTimeoutRatio.BaseCounter.Increment();

			switch (result)
			{
				case PoiCommResultType.Success:
					_total.PoiSuccessCount.Increment();
					_total.PoiSuccessTime.OperationCompleted(timer);
					_total.PoiSuccessRatio.Counter.Increment();

					_instance.PoiSuccessCount.Increment();
					_instance.PoiSuccessTime.OperationCompleted(timer);
					_instance.PoiSuccessRatio.Counter.Increment();

					// A success counts as a recovery success only when recovery was tried on that
					// same exchange.
					if (recoveryAttempted)
					{
						_total.PoiRecoverySuccessCount.Increment();
						_total.PoiRecoverySuccessRatio.Counter.Increment();

						_instance.PoiRecoverySuccessCount.Increment();
						_instance.PoiRecoverySuccessRatio.Counter.Increment();
					}
					break;
				case PoiCommResultType.NoRoute:
					_total.PoiNoRouteCount.Increment();
					_total.PoiNoRouteRatio.Counter.Increment();

					_instance.PoiNoRouteCount.Increment();
					_instance.PoiNoRouteRatio.Counter.Increment();
					break;
				case PoiCommResultType.Timeout:
					_total.PoiTimeoutCount.Increment();
					_total.PoiTimeoutRatio.Counter.Increment();

					_instance.PoiTimeoutCount.Increment();
					_instance.PoiTimeoutRatio.Counter.Increment();
					break;
			}
		}
	}
}
