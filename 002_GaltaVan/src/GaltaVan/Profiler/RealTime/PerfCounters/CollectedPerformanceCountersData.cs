using System.Runtime.Serialization;

namespace GaltaVan.Profiler.RealTime.PerfCounters
{
	/// <summary>
	/// The performance counters a session collects, as SessionSyncData carries them to the
	/// client (the counters' paths).
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class CollectedPerformanceCountersData
	{
		[DataMember(EmitDefaultValue = false)]
		public string[] CounterPaths { get; set; }
	}
}
