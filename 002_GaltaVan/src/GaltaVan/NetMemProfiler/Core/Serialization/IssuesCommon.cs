/*
 * Defines the XML shape of a list of ignored issues. The root IgnoredIssues element holds
 * IgnoredIssue entries, and each entry has an id, a runtime flag and a list of criteria. The
 * criteria list and IgnoreRootPath.Root are polymorphic: their XmlElement attributes map each
 * element name to a concrete subclass. XmlSerializer uses that mapping to pick the type from the
 * element name on read, and the element name from the runtime type on write. DefaultValue
 * attributes let false flags be left out of the XML and read back as false.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Collection of issues.
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", ElementName = "IgnoredIssues" )]
	public class IgnoredIssuesCollection
	{
		/// <summary>
		/// Because XmlElement is applied to an array, each issue becomes a sibling IgnoredIssue
		/// element directly under the root, with no wrapping array element.
		/// </summary>
		[XmlElement( ElementName = "IgnoredIssue" )]
		public IgnoredIssue[] IgnoredIssues { get; set; }
	}

	/// <summary>
	/// IssueId and RuntimeIssue are written as attributes of the IgnoredIssue element, and the
	/// criteria are written as its child elements.
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class IgnoredIssue
	{
        [XmlAttribute]
        public string IssueId { get; set; }

		[XmlAttribute]
		public bool RuntimeIssue { get; set; }

        /// <summary>
        /// The criteria appear flattened, in array order, as direct children of IgnoredIssue. Each
        /// child's element name tells which criteria class it is, so a new IssueCriteria subclass
        /// needs its own entry here to get an element name.
        /// </summary>
        [XmlElement( "CombinedIssueCriteria", typeof(CombinedIssueCriteria) ),
		XmlElement( "RootPathsIssueCriteria", typeof(RootPathsIssueCriteria) ),
		XmlElement( "TypesAndCallStacksIssueCriteria", typeof(TypesAndCallStacksIssueCriteria) ),
		XmlElement( "TypesIssueCriteria", typeof(TypesIssueCriteria) ),
		XmlElement( "CallStacksIssueCriteria", typeof(CallStacksIssueCriteria) ),
		XmlElement( "InstanceIssueCriteria", typeof(InstanceIssueCriteria) )]
		public IssueCriteria[] Criterias { get; set; }
	}

	/// <summary>
	/// Base class of all issuer criterias.
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class IssueCriteria
	{
	}

	/// <summary>
	/// Holds up to three other criteria as nested elements, and XmlSerializer leaves out any of
	/// them that is null.
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class CombinedIssueCriteria : IssueCriteria
	{
		public TypesIssueCriteria TypesIssueCriteria { get; set; }
		public CallStacksIssueCriteria CallStacksIssueCriteria { get; set; }
		public RootPathsIssueCriteria RootPathsIssueCriteria { get; set; }
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class TypesAndCallStacksIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Written as a Types wrapper element that contains one Type element per name.
		/// </summary>
		[XmlArrayItem( ElementName = "Type" )]
		public string[] Types { get; set; }

		[XmlArrayItem( ElementName = "CallStack" )]
		public NamedCallStack[] CallStacks { get; set; }

		/// <summary>
		/// XmlSerializer skips this element when it is false, and an absent element reads back as
		/// the auto-property's initial value, false.
		/// </summary>
		[DefaultValue( false )]
		public bool IncludeAllInstantiations { get; set; }

		[DefaultValue( false )]
		public bool IncludeChildAllocations { get; set; }
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class InstanceIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Written as an InstanceIds wrapper element that contains one Id element per value.
		/// </summary>
		[XmlArrayItem(ElementName="Id")]
		public uint[] InstanceIds { get; set; }
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class NamedCallStack
	{
		/// <summary>
		/// Each function is written as a Function element placed directly inside the call stack
		/// element, in array order, with no wrapper.
		/// </summary>
		[XmlElement( "Function", IsNullable = false )]
		public string[] Functions { get; set; }

		/// <summary>
		/// Each field's initializer matches its DefaultValue, so a value left out on write reads
		/// back unchanged.
		/// </summary>
		[DefaultValue( false )]
		public bool IsTruncated = false;

		[DefaultValue( FunctionVisibilityLevel.All )]
		public FunctionVisibilityLevel FunctionVisibilityLevel = FunctionVisibilityLevel.All;
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class CallStacksIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Written as a CallStacks wrapper element with one CallStack element per entry.
		/// </summary>
		[XmlArrayItem( "CallStack", IsNullable = false )]
		public NamedCallStack[] CallStacks { get; set; }

		[DefaultValue( false )]
		public bool IncludeAllInstantiations { get; set; }

		[DefaultValue( false )]
		public bool IncludeChildAllocations { get; set; }
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class TypesIssueCriteria : IssueCriteria
	{
		[XmlArrayItem( ElementName = "Type" )]
		public string[] Types { get; set; }

		[DefaultValue( false )]
		public bool IncludeAllInstantiations { get; set; }

		/// <summary>
		/// Like the other flags, it is left out of the XML when false.
		/// </summary>
		[DefaultValue( false )]
		public bool IncludeDerived { get; set; }
	}

	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class RootPathsIssueCriteria : IssueCriteria
	{
		/// <summary>
		/// Written as a RootPaths wrapper element with one RootPath element per path.
		/// </summary>
		[XmlArrayItem( ElementName = "RootPath" )]
		public IgnoreRootPath[] RootPaths { get; set; }

		[DefaultValue( false )]
		public bool IncludeAllInstantiations { get; set; }
	}

	/// <summary>
	/// Serializable counterpart of IgnoreRootPath
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class IgnoreRootPath
	{
		/// <summary>
		/// Each entry is written as a repeated Entry element, and their order gives the order of
		/// the path.
		/// </summary>
		[XmlElement( "Entry" )]
		public IgnoreRootPathEntry[] Entries { get; set; }

		/// <summary>
		/// The element name, such as Method or StaticField, chooses the Root subclass, so at most
		/// one root element is written per path.
		/// </summary>
		[XmlElement( "Method", typeof(MethodRoot) ), 
		XmlElement( "GCHandle", typeof(GCHandleRoot) ), 
		XmlElement( "Finalizer", typeof(FinalizerRoot) ), 
		XmlElement( "OtherRoot", typeof(OtherRoot) ), 
		XmlElement( "StaticField", typeof(StaticFieldRoot) )]
		public Root Root { get; set; }
	}

	/// <summary>
	/// Base of the root kinds. Flags has no DefaultValue, so it is written as an attribute even
	/// when it is 0.
	/// </summary>
	public class Root
	{
		[XmlAttribute]
		public int Flags = 0;
	}

	/// <summary>
	/// A single entity in an root path.
	/// </summary>
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class IgnoreRootPathEntry
	{
		/// <summary>
		/// The type of the object containing the next entry in the path
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// The field of the type object containing the next entry in the path
		/// </summary>
		[XmlArrayItem("Field")]
		public string[] Fields { get; set; }
	}

	/// <summary>
	/// This class adds no members: the element name alone marks the root kind, and only the
	/// inherited Flags attribute is written.
	/// </summary>
	[Serializable]
	[XmlType( TypeName = "GCHandle", Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class GCHandleRoot : Root
	{
	}

	[Serializable]
	[XmlType( TypeName = "Finalizer", Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class FinalizerRoot : Root
	{
	}

	[Serializable]
	[XmlType( TypeName = "OtherRoot", Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class OtherRoot : Root
	{
	}

	/// <summary>
	/// Identifies a static-field root by its type name and field name, each written as a child
	/// element.
	/// </summary>
	[Serializable]
	[XmlType( TypeName = "StaticField", Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class StaticFieldRoot : Root
	{
		public string Type { get; set; }
		public string Field { get; set; }
	}

	[Serializable]
	[XmlType( TypeName = "Method", Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class MethodRoot : Root
	{
		/// <summary>
		/// Identifies a method root by a single method string.
		/// </summary>
		public string Method { get; set; }
	}
}
