using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Defines info needed to start an application separate for a profiled process.
	/// </summary>
	[DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class ConnectStartInfo
	{
		/// <summary>
		/// Gets and sets the file name of the executable to launch.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string FileName { get; set; }

		/// <summary>
		/// Gets and sets the arguments added when starting the new process.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[DefaultValue( "" )]
		public string Arguments { get; set; }

		/// <summary>
		/// Gets and sets the working directory for the new process.
		/// </summary>
		[DefaultValue( "" )]
		[DataMember( EmitDefaultValue = false )]
		public string WorkingDirectory { get; set; }

		/// <summary>
		/// Gets and sets whether the new process should be launched using the shell.
		/// </summary>
		[DefaultValue( false )]
		[DataMember( EmitDefaultValue = false )]
		public bool UseShellExecute { get; set; }
	}
}
