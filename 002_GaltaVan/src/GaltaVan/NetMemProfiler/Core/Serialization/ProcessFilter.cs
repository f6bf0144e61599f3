using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines criteria for filtering out which process a profiler connection should attach to.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class ProcessFilter
	{
		/// <summary>
		/// The possible profiled processes.
		/// </summary>
		[DataMember]
		public string[] ProcessNames { get; set; }

		/// <summary>
		/// Without EmitDefaultValue = false, this is written even at its default value, unlike most
		/// start info members.
		/// </summary>
		[DataMember]
		public ProcessFilterType FilterType { get; set; }
	}
}
