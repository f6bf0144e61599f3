using System;
using System.Collections.Generic;
using System.Diagnostics;

using GaltaVan.Profiler.RealTime.PerfCounters;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Lists the performance counter categories and counters of this machine for the remote
	/// perf-counter service.
	/// </summary>
	internal static class PerfCounterCatalog
	{
		public static PerfCounterCategoryInfo[] GetCategories()
		{
			List<PerfCounterCategoryInfo> categories = new List<PerfCounterCategoryInfo>();
			foreach (PerformanceCounterCategory category in PerformanceCounterCategory.GetCategories())
			{
				categories.Add(new PerfCounterCategoryInfo(category.CategoryName, category.CategoryType == PerformanceCounterCategoryType.MultiInstance));
			}
			return categories.ToArray();
		}

		/// <summary>
		/// A category that does not exist is refused with a ProfilerException. Counters of a
		/// category with instances are read from its first instance.
		/// </summary>
		public static PerformanceCounterInfo[] GetCounters(string category)
		{
			if (string.IsNullOrEmpty(category) || !PerformanceCounterCategory.Exists(category))
			{
				throw new ProfilerException("Unknown performance counter category \"" + category + "\".");
			}

			PerformanceCounterCategory counterCategory = new PerformanceCounterCategory(category);
			string[] instanceNames = counterCategory.GetInstanceNames();
			PerformanceCounter[] counters = instanceNames.Length > 0 ? counterCategory.GetCounters(instanceNames[0]) : counterCategory.GetCounters();

			List<PerformanceCounterInfo> result = new List<PerformanceCounterInfo>();
			foreach (PerformanceCounter counter in counters)
			{
				using (counter)
				{
					result.Add(new PerformanceCounterInfo(category, counter.CounterName, counter.CounterType.ToString()));
				}
			}
			return result.ToArray();
		}
	}
}
