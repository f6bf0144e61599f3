using GaltaVan.NetMemProfiler.Core.Serialization;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines criteria for filtering issues using root paths.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class RootPathsIssueCriteria : IssueCriteria
	{

		/// <summary>
		/// Gets and sets the root paths used for identifying instances.
		/// </summary>
		[XmlArrayItem(ElementName = "RootPath")]
		public IgnoreRootPath[] RootPaths { get; set; }

		/// <summary>
		/// Gets and sets whether all instantiations of the matched types should be included in addition to the matched instances.
		/// </summary>
		[DefaultValue(false)]
		public bool IncludeAllInstantiations { get; set; }
	}

	/// <summary>
	/// Defines a root path, consisting of a root and the entries leading from it.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class IgnoreRootPath
	{
		/// <summary>
		/// Gets and sets the entries of the root path.
		/// </summary>
		[XmlElement("Entry")]
		public IgnoreRootPathEntry[] Entries { get; set; }

		/// <summary>
		/// Gets and sets the root of the root path.
		/// </summary>
		[XmlElement("Finalizer", typeof(FinalizerRoot))]
		[XmlElement("GCHandle", typeof(GCHandleRoot))]
		[XmlElement("Method", typeof(MethodRoot))]
		[XmlElement("StaticField", typeof(StaticFieldRoot))]
		[XmlElement("OtherRoot", typeof(OtherRoot))]
		public Root Root { get; set; }
	}

	/// <summary>
	/// Defines the base type of a root in a root path.
	/// </summary>
	public class Root
	{
		/// <summary>
		/// Gets and sets the flags of the root.
		/// </summary>
		[XmlAttribute]
		public int Flags;
	}

	/// <summary>
	/// Defines an entry of a root path.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class IgnoreRootPathEntry
	{
		/// <summary>
		/// Gets and sets the name of the type of the entry.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Gets and sets the fields of the entry.
		/// </summary>
		[XmlArrayItem("Field")]
		public string[] Fields { get; set; }
	}

	/// <summary>
	/// Defines a GC handle root.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "GCHandle", Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class GCHandleRoot : Root
	{
	}

	/// <summary>
	/// Defines a finalizer root.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "Finalizer", Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class FinalizerRoot : Root
	{
	}

	/// <summary>
	/// Defines a root of another kind.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "OtherRoot", Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class OtherRoot : Root
	{
	}

	/// <summary>
	/// Defines a static field root.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "StaticField", Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class StaticFieldRoot : Root
	{
		/// <summary>
		/// Gets and sets the name of the type declaring the field.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Gets and sets the name of the field.
		/// </summary>
		public string Field { get; set; }
	}

	/// <summary>
	/// Defines a method root.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "Method", Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class MethodRoot : Root
	{
		/// <summary>
		/// Gets and sets the name of the method.
		/// </summary>
		public string Method { get; set; }
	}
}
