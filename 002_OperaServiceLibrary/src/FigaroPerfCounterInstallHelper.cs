using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration.Install;

namespace OperaServiceLibrary
{
	public static class FigaroPerfCounterInstallHelper
	{
		private const string ServiceCategoryName = "Freeway Commerce Connect Server (Figaro) Service";
		private const string ServiceCategoryHelp = "Contains service-level performance counters (those not directly tied to incoming requests)";
		private const string RequestCategoryName = "Pellaren Atlas Router (Figaro) Requests";
		private const string RequestCategoryHelp = "Contains performance counters directly tied to incoming requests";

		//Register the perf counters.
		public static void EnsureCountersRegistered()
		{
			//Service-level perf counters
			PerformanceCounterTools.PerfCounterUtil.EnsureRegistered(
				ServiceCategoryName,
				ServiceCategoryHelp,
				PerformanceCounterCategoryType.SingleInstance,
				typeof(FigaroServicePerfCounters)
			);
			//Request-level perf counters
			PerformanceCounterTools.PerfCounterUtil.EnsureRegistered(
				RequestCategoryName,
				RequestCategoryHelp,
				PerformanceCounterCategoryType.MultiInstance,
				typeof(FigaroRequestPerfCounters)
			);
		}

		/// <summary>
		/// Removes both categories by name, so their counters and data go with them.
		/// </summary>
		public static void UnregisterCounters()
		{
			//Remove all perf counters installed at the category level
			PerformanceCounterTools.PerfCounterUtil.Unregister(
				ServiceCategoryName);
			PerformanceCounterTools.PerfCounterUtil.Unregister(
				RequestCategoryName);
		}

		//This function kills and re-creates the performance counters.
		//WARNING: Removes all data from them!
		public static void ReregisterCounters()
		{
			//Service-level perf counters
			PerformanceCounterTools.PerfCounterUtil.ForceRegister(
				ServiceCategoryName,
				ServiceCategoryHelp,
				PerformanceCounterCategoryType.SingleInstance,
				typeof(FigaroServicePerfCounters)
			);
			//Request-level perf counters
			PerformanceCounterTools.PerfCounterUtil.ForceRegister(
				RequestCategoryName,
				RequestCategoryHelp,
				PerformanceCounterCategoryType.MultiInstance,
				typeof(FigaroRequestPerfCounters)
			);
		}

		/// <summary>
		/// Returns the two installers in order: the service category first, then the request
		/// category.
		/// </summary>
		public static PerformanceCounterInstaller[] CreateCounterInstallers(Installer parent)
		{
			//Use the SAME perf counters for both Freeway and non-Freeway Simphony installers
			List<PerformanceCounterInstaller> installers = new List<PerformanceCounterInstaller>();
			//Service-level perf counters
			installers.Add(
				PerformanceCounterTools.PerfCounterUtil.CreateInstaller(
					parent,
					ServiceCategoryName,
					ServiceCategoryHelp,
					PerformanceCounterCategoryType.SingleInstance,
					typeof(FigaroServicePerfCounters)
				));
			//Request-level perf counters
			installers.Add(
				PerformanceCounterTools.PerfCounterUtil.CreateInstaller(
					parent,
					RequestCategoryName,
					RequestCategoryHelp,
					PerformanceCounterCategoryType.MultiInstance,
					typeof(FigaroRequestPerfCounters)
				));
			return installers.ToArray();
		}
	}
}
