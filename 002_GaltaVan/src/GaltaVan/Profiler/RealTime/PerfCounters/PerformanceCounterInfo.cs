using System.Runtime.Serialization;

namespace GaltaVan.Profiler.RealTime.PerfCounters
{
	/// <summary>
	/// A performance counter of a category: its path is "\Category\Counter".
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class PerformanceCounterInfo
	{
		public PerformanceCounterInfo(string category, string name, string counterType)
		{
			this.Category = category;
			this.Name = name;
			this.CounterType = counterType;
		}

		[DataMember]
		public string Category { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string CounterType { get; set; }

		/// <summary>
		/// Path is not a DataMember. Each side rebuilds it from Category and Name, e.g. "Processor"
		/// and "% Processor Time" give "\Processor\% Processor Time".
		/// </summary>
		public string Path
		{
			get { return "\\" + this.Category + "\\" + this.Name; }
		}
	}
}
