using System.Runtime.Serialization;

namespace GaltaVan.Profiler.RealTime.PerfCounters
{
	/// <summary>
	/// A performance counter category of the machine the agent runs on.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class PerfCounterCategoryInfo
	{
		public PerfCounterCategoryInfo(string name, bool isMultiInstance)
		{
			this.Name = name;
			this.IsMultiInstance = isMultiInstance;
		}

		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// True when the category's counters have named instances.
		/// </summary>
		[DataMember]
		public bool IsMultiInstance { get; set; }
	}
}
