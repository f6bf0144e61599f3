using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines the serialization format for the profiler project files.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", IsNullable = false )]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class ProfilerProject
	{
		/// <summary>
		/// Gets and sets info about the remote agent connection.
		/// </summary>
		[DataMember]
		public RemoteAgentConnectionInfo ConnectionInfo { get; set; }

		/// <summary>
		/// Gets and sets the profilers start info.
		/// </summary>
		[DataMember]
		[XmlElement( IsNullable = false )]
		public ProfileProcessStartInfo StartInfo { get; set; }

		/// <summary>
		/// Gets and sets the startup settings.
		/// </summary>
		[DataMember]
		[XmlElement( IsNullable = false )]
		public SessionSettings SessionSettings { get; set; }

		/// <summary>
		/// Gets and sets the data collection rules.
		/// </summary>
		[DataMember]
		public InstanceDataCollectionRulesCollection InstanceDataCollectionRules { get; set; }

		/// <summary>
		/// Gets and sets the file headers.
		/// </summary>
		[DataMember]
		public SessionFileHeader[] SessionFileHeaders { get; set;}

		/// <summary>
		/// Gets and sets the issues marked as ignored.
		/// </summary>
		[DataMember]
		public IgnoredIssuesCollection IgnoredIssues { get; set;}

		/// <summary>
		/// Gets and sets the user defined filters.
		/// </summary>
		[DataMember]
		public FilterDefinitions FilterDefinitions { get; set; }

		/// <summary>
		/// Gets and sets the layouts of real-time presentations.
		/// </summary>
		[DataMember]
		public RealTime.RealTimePresentationLayouts RealTimeLayouts { get; set; }
	}

	/// <summary>
	/// Defines the serialization format for the connection to a remote profiling agent.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[KnownType(typeof(DirectRemoteProfilingConnectionSettings))]
	public class RemoteAgentConnectionInfo
	{
		/// <summary>
		/// Gets and sets the name of the connection or start info.
		/// </summary>
		[DataMember]
		public string ConnectionName { get; set; }

		/// <summary>
		/// Gets and sets the type of the connection.
		/// </summary>
		[DataMember]
		public string ConnectionType { get; set; }

		/// <summary>
		/// Gets and sets settings of the connection.
		/// </summary>
		[DataMember]
		public RemoteProfilingConnectionSettings Settings { get; set; }

		/// <summary>
		/// Gets and sets the ID of the desired agent.
		/// </summary>
		[DataMember]
		public string AgentId { get; set; }

		/// <summary>
		/// Gets and sets the name of the remote agent.
		/// </summary>
		[DataMember]
		public string AgentName { get; set; }
	}

	/// <summary>
	/// Defines the base type of serialization format of details for the connection to a remote profiling agent.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[XmlInclude(typeof(DirectRemoteProfilingConnectionSettings))]
	public class RemoteProfilingConnectionSettings
	{
	}

	/// <summary>
	/// Defines the serialization format of details for the connection to a direct remote profiling agent.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class DirectRemoteProfilingConnectionSettings : RemoteProfilingConnectionSettings
	{
		/// <summary>
		/// Gets and sets the name of the host of the remote agent.
		/// </summary>
		[DataMember]
		public string ServerName { get; set; }
		/// <summary>
		/// Gets and sets port number of host of the remote agent.
		/// </summary>
		[DataMember]
		public int ServerPort { get; set; }
	}
}
