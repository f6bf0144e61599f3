using GaltaVan.NetMemProfiler.Core.Serialization;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines criteria for filtering issues using callstacks.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class CallStacksIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Gets and sets the callstacks used for identifying instances.
		/// </summary>
		[XmlArrayItem("CallStack", IsNullable = false)]
		public NamedCallStack[] CallStacks { get; set; }

		/// <summary>
		/// Gets and sets whether all instantiations of the matched types should be included in addition to the matched instances.
		/// </summary>
		[DefaultValue(false)]
		public bool IncludeAllInstantiations { get; set; }

		/// <summary>
		/// Gets and sets whether allocations made by instances allocated due to this callstack should be included.
		/// </summary>
		[DefaultValue(false)]
		public bool IncludeChildAllocations { get; set; }
	}

	/// <summary>
	/// Defines a named callstack for use in issue filtering.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class NamedCallStack
	{
		/// <summary>
		/// Gets and sets an array of function names included in this callstack.
		/// </summary>
		[XmlElement("Function", IsNullable = false)]
		public string[] Functions { get; set; }

		/// <summary>
		/// Gets and sets whether the callstack has been truncated.
		/// </summary>
		[DefaultValue(false)]
		public bool IsTruncated = false;

		/// <summary>
		/// Gets and sets the function visibility of the functions in the callstack.
		/// </summary>
		[DefaultValue(FunctionVisibilityLevel.All)]
		public FunctionVisibilityLevel FunctionVisibilityLevel = FunctionVisibilityLevel.All;
	}
}
