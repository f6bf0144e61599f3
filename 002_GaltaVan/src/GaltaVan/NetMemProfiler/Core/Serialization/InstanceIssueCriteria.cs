using System;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines criteria for filtering instance issues using instance ids.
	/// </summary>
	[Serializable]
	[System.Xml.Serialization.XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class InstanceIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Gets and sets the ids of the matching instances.
		/// </summary>
		[System.Xml.Serialization.XmlArrayItem( ElementName = "Id" )]
		public uint[] InstanceIds { get; set; }
	}
}
