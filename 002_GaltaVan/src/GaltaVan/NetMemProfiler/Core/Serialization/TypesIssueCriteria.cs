using GaltaVan.NetMemProfiler.Core.Serialization;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines criteria for filtering issues using types.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class TypesIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Gets and sets the names of the types matching instances (or allocations).
		/// </summary>
		[XmlArrayItem(ElementName = "Type")]
		public string[] Types { get; set; }

		/// <summary>
		/// Gets and sets whether all instantiations of the matched types should be included in addition to the matched instances.
		/// </summary>
		[DefaultValue(false)]
		public bool IncludeAllInstantiations { get; set; }

		/// <summary>
		/// Gets and sets whether instances of subtypes match this criteria.
		/// </summary>
		[DefaultValue(false)]
		public bool IncludeDerived { get; set; }
	}
}
