namespace PerformanceCounterTools {
    	using System;
	using System.Configuration.Install;
	using System.Diagnostics;
	using System.Reflection;

	[AttributeUsage(AttributeTargets.Property, AllowMultiple=false)]
	public class PerfCounterAttribute : Attribute {
		public PerfCounterAttribute(string name, string helpText, PerformanceCounterType pct) {
			Name = name;
			HelpText = helpText;
			CounterType = pct;
		}

		private string _name;
		private string _helpText;
		private PerformanceCounterType _pct;

		public string Name { 
			get {
				return _name;
			}
			set {
				_name = value;
			}
		}
		
		public string HelpText { 
			get {
				return _helpText;
			}
			set {
				_helpText = value;
			}
		}

		public PerformanceCounterType CounterType {
			get {
				return _pct;
			}
			set {
				_pct = value;
			}
		}
	}

	// These classes wrap the PerformanceCounter and PerformanceCounter common usage patterns
	// so you can call FooCounter.Increment() instead of FooCounter.IncrementValue.
	//
	// These classes can also create and register all the counter instances for your performance counter
	// class based on custom attributes you assign to them.

	public abstract class SinglePerfCounterBase {
		protected readonly PerformanceCounter _counter;
		public PerformanceCounter Counter {
			get {
				return _counter;
			}
		}
		protected SinglePerfCounterBase(PerformanceCounter counter) {
			_counter = counter;
		}
		
		public void Increment() { _counter.Increment(); }
		public void Decrement() { _counter.Decrement(); }
		public void IncrementBy(long count) { _counter.IncrementBy(count); }
		/// <summary>
		/// Overwrites the raw value instead of adding to it.
		/// </summary>
		public void SetTo(long newValue) { _counter.RawValue = newValue; }

	}

	public abstract class DoublePerfCounterBase {
		protected readonly PerformanceCounter _counter;
		protected readonly PerformanceCounter _baseCounter;

		public PerformanceCounter Counter {
			get {
				return _counter;
			}
		}

		public PerformanceCounter BaseCounter {
			get {
				return _baseCounter;
			}
		}

		protected DoublePerfCounterBase(PerformanceCounter counter, PerformanceCounter baseCounter) {
			_counter = counter;
			_baseCounter = baseCounter;
		}

		// useful for AverageCount64
		public void IncrementBy(long count, long baseCount) { _counter.IncrementBy(count); _baseCounter.IncrementBy(baseCount); }

		// for generic double-counter initialization
		public void SetTo(long newValue, long newBaseValue) { _counter.RawValue = newValue; _baseCounter.RawValue = newBaseValue; }
	}

	public class AverageCountPerformanceCounter : DoublePerfCounterBase {
		public AverageCountPerformanceCounter(PerformanceCounter counter, PerformanceCounter baseCounter) : base(counter, baseCounter) {
		}
		
		public void OperationCompleted(long itemsProcessed, long operationsPerformed) {
			IncrementBy(itemsProcessed, operationsPerformed);
		}
	}

	public class AverageTimerPerformanceCounter : DoublePerfCounterBase {
		public AverageTimerPerformanceCounter(PerformanceCounter counter, PerformanceCounter baseCounter) : base(counter, baseCounter) {
		}

		public void OperationCompleted(Stopwatch timer) {
			OperationCompleted(timer.ElapsedTicks);
		}

		public void OperationCompleted(long totalTicks) {
			// Each call counts as a single operation.
			OperationCompleted(totalTicks, 1);
		}
		
		public void OperationCompleted(Stopwatch timer, long operationsPerformed) {
			OperationCompleted(timer.ElapsedTicks, operationsPerformed);
		}

		/// <summary>
		/// The counter and its base move together, so the shown value is ticks divided by
		/// operations: 5000 ticks over 2 operations shows 2500 per operation.
		/// </summary>
		public void OperationCompleted(long totalTicks, long operationsPerformed) {
			IncrementBy(totalTicks, operationsPerformed);
		}
	}
	
	public class BasicCounterPerformanceCounter : SinglePerfCounterBase {

		public BasicCounterPerformanceCounter(PerformanceCounter counter) : base(counter) {
		}
		public void Reset() {
			// Writes the raw value directly, so the count restarts at zero.
			this.Counter.RawValue = 0;
		}
	}

	public class CounterMultiTimerPerformanceCounter : DoublePerfCounterBase {
		public CounterMultiTimerPerformanceCounter(PerformanceCounter counter, PerformanceCounter baseCounter) : base(counter, baseCounter) {
		}

		private static long GetTicksFromStopwatch(Stopwatch s) {
			// stopwatch internally uses native ticks as the stopwatch units
			return s.ElapsedTicks;
		}

		#region Convenience Methods
		
		public void OperationCompleted(Stopwatch activeTime) {
			OperationCompleted(GetTicksFromStopwatch(activeTime));
		}

		public void OperationCompleted(long activeTime_nativeTicks) {
			OperationCompleted(activeTime_nativeTicks, 1);
		}
		
		public void OperationCompleted(Stopwatch activeTime, long operationsPerformed) {
			OperationCompleted(GetTicksFromStopwatch(activeTime), operationsPerformed);
		}

		// This method requires you to provide the number of native ticks. The PerformanceCounter only deals in 
		// system native ticks. If all you have is a .NET timespan/ticks or timer, call one of the other OperationCompleted overloads
		public void OperationCompleted(long activeTime_nativeTicks, long operationsPerformed) {
			IncrementBy(activeTime_nativeTicks, operationsPerformed);
		}
		
		
		#endregion
	}

	/// <summary>
	/// Use this when you're measuring something in terms of .NET ticks instead of native ticks.
	/// </summary>
	public class CounterMultiTimer100NsPerformanceCounter : DoublePerfCounterBase {
		public CounterMultiTimer100NsPerformanceCounter(PerformanceCounter counter, PerformanceCounter baseCounter) : base(counter, baseCounter) {
		}
		/// <summary>
		/// Records an operation timed in .NET ticks
		/// </summary>
		/// <param name="activeTime">Number of .NET ticks that were spent doing the operation</param>
		/// <remarks>Useful for measuring on time spans using DateTime objects</remarks>
		public void OperationCompleted(TimeSpan activeTime) {
			// TimeSpan ticks are 100 ns units, which is the unit of the 100Ns counter type.
			OperationCompleted(activeTime.Ticks);
		}

		/// <summary>
		/// Updates the performance counters. This method expects that you've already performed the conversion into native ticks for the counter.
		/// </summary>
		/// <param name="activeTime_nativeTicks">Number of native ticks that were spent doing the operation.</param>
		/// <remarks>Use this version if you've already done the .NET Ticks -> Native Ticks conversion using Stopwatch.ElapsedTicks</remarks>
		public void OperationCompleted(long activeTime_nativeTicks) {
			OperationCompleted(activeTime_nativeTicks, 1);
		}

		/// <summary>
		/// Records operations timed with the DateTime class
		/// </summary>
		/// <param name="activeTime">Number of .NET ticks that were spent doing the operation</param>
		/// <param name="operationsPerformed">Number of operations completed in this time interval</param>
		public void OperationCompleted(TimeSpan activeTime, long operationsPerformed) {
			OperationCompleted(activeTime.Ticks, operationsPerformed);
		}

		/// <summary>
		/// Updates the performance counters. This method expects that you've already performed the conversion into native ticks for the counter.
		/// </summary>
		/// <param name="activeTime_nativeTicks">Number of native ticks that were spent doing the operation.</param>
		/// <param name="operationsPerformed">Number of operations completed in this time interval</param>
		/// <remarks>Use this version if you've already done the .NET Ticks -> Native Ticks conversion using Stopwatch.ElapsedTicks</remarks>
		public void OperationCompleted(long activeTime_nativeTicks, long operationsPerformed) {
			IncrementBy(activeTime_nativeTicks, operationsPerformed);
		}

	}

	public class ElapsedTimePerformanceCounter : SinglePerfCounterBase {

		public ElapsedTimePerformanceCounter(PerformanceCounter counter) : base(counter) {
		}

		/// <summary>
		/// PerformanceCounters relies on native performance ticks, not .NET Ticks
		/// </summary>
		public new void IncrementBy(long nativeTicks) {
			base.IncrementBy(nativeTicks);
		}

		public void IncrementBy(Stopwatch sw) {
			// Stopwatch.ElapsedTicks are in native timer ticks, the unit the counter expects.
			base.IncrementBy(sw.ElapsedTicks);
		}
	}

	public class BasicRatioPerformanceCounter : DoublePerfCounterBase {
		public BasicRatioPerformanceCounter(PerformanceCounter counter, PerformanceCounter baseCounter) : base(counter, baseCounter) {
		}

		public void Hit() {
			// Adds one to both the counter and its base. After 3 hits and 1 miss the ratio is 3/4,
			// shown as 75%.
			base.IncrementBy(1, 1);
		}

		public void Miss() {
			// Only the base grows, which lowers the ratio.
			base.IncrementBy(0, 1);
		}
	}

	public class Timer100NsPerformanceCounter : SinglePerfCounterBase {

		public Timer100NsPerformanceCounter(PerformanceCounter counter) : base(counter) {
		}

		public new void IncrementBy(long nativeTicks) {
			base.IncrementBy(nativeTicks);
		}

		public void IncrementBy(TimeSpan ts) {
			// TimeSpan ticks are 100 ns units.
			base.IncrementBy(ts.Ticks);
		}
	}

	public static class PerfCounterUtil {

		public static void EnsureRegistered(string categoryName, string categoryHelp, 
			PerformanceCounterCategoryType categoryType, Type counterClass) {
			// An existing category is left as it is, even if the counter class has changed since.
			// Use ForceRegister to rebuild it.
			if(!PerformanceCounterCategory.Exists(categoryName)) {
				DoRegister(categoryName, categoryHelp, categoryType, counterClass);
			}
		}

		public static void Unregister(string categoryName) {
			DoUnregister(categoryName);
		}

		public static void ForceRegister(string categoryName, string categoryHelp, 
			PerformanceCounterCategoryType categoryType, Type counterClass) {
			// The category is deleted first because creating a category that already exists fails.
			DoUnregister(categoryName);
			DoRegister(categoryName, categoryHelp, categoryType, counterClass);
		}

		public static PerformanceCounterInstaller CreateInstaller(Installer parent, string categoryName, string helpText, 
			PerformanceCounterCategoryType categoryType, Type counterClass) {
			PerformanceCounterInstaller pergInstaller = new PerformanceCounterInstaller();
			pergInstaller.CategoryType = categoryType;
			pergInstaller.CategoryName = categoryName;
			pergInstaller.CategoryHelp = helpText;
			pergInstaller.Counters.AddRange(GetCounterCreationData(counterClass));
			parent.Installers.Add(pergInstaller);
			return pergInstaller;
		}

		private static void DoRegister(string categoryName, string categoryHelp, 
			PerformanceCounterCategoryType categoryType, Type counterClass) {
			CounterCreationDataCollection counterCreationData = GetCounterCreationData(counterClass);
			PerformanceCounterCategory pergcat = PerformanceCounterCategory.Create(categoryName, categoryHelp, 
																					categoryType, counterCreationData);
		}

		private static void DoUnregister(string categoryName) {
			if(PerformanceCounterCategory.Exists(categoryName)) {
				Console.WriteLine("Deleting performance counter category '{0}'", categoryName);
				PerformanceCounterCategory.Delete(categoryName);
			}
		}

		/// <summary>
		/// Returns true and the base type for counter types that need a paired base counter, and
		/// false for the rest. The base counter is always named counter name + " Base" here and in
		/// OpenPerformanceCounters, so those two places must stay in step.
		/// </summary>
		private static bool GetBaseCounterType(PerformanceCounterType counterType, out PerformanceCounterType baseType) {
			switch(counterType) {
				case PerformanceCounterType.AverageTimer32:
				case PerformanceCounterType.AverageCount64:
					baseType = PerformanceCounterType.AverageBase;
					return true;
				case PerformanceCounterType.CounterMultiTimer:
				case PerformanceCounterType.CounterMultiTimer100Ns:
				case PerformanceCounterType.CounterMultiTimerInverse:
				case PerformanceCounterType.CounterMultiTimer100NsInverse:
					baseType = PerformanceCounterType.CounterMultiBase;
					return true;
				case PerformanceCounterType.RawFraction:
					baseType = PerformanceCounterType.RawBase;
					return true;
				case PerformanceCounterType.SampleFraction:
					baseType = PerformanceCounterType.SampleBase;
					return true;
				default:
					// This base type is never used, because the method returns false.
					baseType = PerformanceCounterType.NumberOfItemsHEX32;
					return false;
			}
		}

		public static T OpenPerformanceCounters<T>(string categoryName, string instanceName, bool readOnly) where T : class, new() {
			// An empty instance name opens the counter of a single-instance category.
			if(instanceName == null)
				instanceName = "";

			T ret = new T();

			PropertyInfo[] PIs = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach(PropertyInfo pi in PIs) {
				PerfCounterAttribute[] attrs = (PerfCounterAttribute[])pi.GetCustomAttributes(typeof(PerfCounterAttribute), true);

				if(attrs.Length == 0)
					continue;

				// AllowMultiple is false, so there is at most one attribute.
				PerfCounterAttribute pca = attrs[0];

				PerformanceCounter pc = new PerformanceCounter(categoryName, pca.Name, instanceName, readOnly);
				PerformanceCounter pcBase = null;

				PerformanceCounterType baseType;

				object o;
				if(GetBaseCounterType(pca.CounterType, out baseType)) {
					// This name must match the " Base" name used when the category was registered,
					// or opening the counter fails.
					pcBase = new PerformanceCounter(categoryName, pca.Name + " Base", instanceName, readOnly);
					// The property type must have a constructor taking (counter, baseCounter) when
					// a base exists, and one taking (counter) otherwise. If not, Activator throws.
					o = Activator.CreateInstance(pi.PropertyType, new object[]{pc, pcBase});
				}
				else {
					o = Activator.CreateInstance(pi.PropertyType, new object[]{pc});
				}

				pi.SetValue(ret, o, null);
			}

			return ret;
		}

		private static CounterCreationDataCollection GetCounterCreationData(Type t) {
			CounterCreationDataCollection ret = new CounterCreationDataCollection();

			PropertyInfo[] PIs = t.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			
			foreach(PropertyInfo pi in PIs) {
				PerfCounterAttribute[] attrs = (PerfCounterAttribute[])pi.GetCustomAttributes(typeof(PerfCounterAttribute), true);

				if(attrs.Length == 0)
					continue;

				PerfCounterAttribute pca = attrs[0];

				ret.Add(new CounterCreationData(pca.Name, pca.HelpText, pca.CounterType));
				
				PerformanceCounterType baseType;
				if(GetBaseCounterType(pca.CounterType, out baseType)) {
					// The base counter is added straight after its own counter, because Windows
					// pairs a base counter with the counter that comes just before it.
					ret.Add(new CounterCreationData(pca.Name + " Base", "", baseType));
				}
			}

			return ret;
		}
	}
}
