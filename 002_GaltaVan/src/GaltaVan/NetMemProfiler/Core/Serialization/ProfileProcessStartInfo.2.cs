namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;


    /// <summary>
    /// Profiled process start info
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ProfileProcessStartInfo
    {
        /// <summary>
        /// Partial compability fix for xsd.exe
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? Site;

        /// <summary>
        /// Indicates how a managed process should be profiled. Only valid
        /// for Web host processes (aspnet_wp.exe or w3wp.exe).
        /// </summary>
        [DefaultValue( AllowedProcess.FirstManaged )]
        [DataMember( EmitDefaultValue = false )]
        public AllowedProcess AllowedProcesses;

        /// <summary>
        /// Optional list of IIS Application pool names for use with AllowedProcess.MatchAppPool.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue(null)]
        public string? AllowedAppPoolNames;

        /// <summary>
        /// Name of the application pool used by IIS Express - used to locate processes belonging to IIS Express if the name is not supplied in the executable commmand line.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string? IISExpressAppPool;

        /// <summary>
        /// Path to the IIS Express configuration file - used to locate processes belonging to IIS Express if the name is not supplied in the executable commmand line.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( null )]
        public string? IISExpressConfig;

        /// <summary>
        /// Indicates if TF_RUN_AS_X64 should be set in the environment block.
        /// </summary>
        [DefaultValue( false )]
        [DataMember( EmitDefaultValue = false )]
        public bool RunAs64Bit;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileProcessStartInfo"/> class.
        /// </summary>
        public ProfileProcessStartInfo()
        {
        }



        /// <summary>
        /// Type of process to start, or whether to attach to a running process.
        /// </summary>
        [DataMember]
        public ProfilingType ProfilingType { get; set; }

        /// <summary>
        /// Path of the program to create.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? ProgramPath { get; set; }

        /// <summary>
        /// Program arguments to use when createing the process.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? ProgramArguments { get; set; }

        /// <summary>
        /// Working directory
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? WorkingDirectory { get; set; }

        /// <summary>
        /// Name of the service to profile.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? ServiceName { get; set; }

        /// <summary>
        /// Process identifier of the process to attach to.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public int ProcessId { get; set; }

        /// <summary>
        /// The port on which the web server runs.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public int WebPort { get; set; }

        /// <summary>
        /// The .NET Framework version of CassiniDev.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public WebDevVersion? WebDevVersion { get; set; }

        /// <summary>
        /// The virtual path of the web application to launch.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? VirtualPath { get; set; }

        /// <summary>
        /// The request URL used when connecting to a running process.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? RequestUrl { get; set; }

        /// <summary>
        /// Profiler connect action
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public ProfilerConnectAction ConnectAction { get; set; }

        /// <summary>
        /// A description of the application to start
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public ConnectStartInfo? ConnectStartInfo { get; set; }

        /// <summary>
        /// The package family to profile.
        /// </summary>
        [DefaultValue( "" )]
        [DataMember( EmitDefaultValue = false )]
        public string? WinStorePackageId { get; set; }

        /// <summary>
        /// Optional AppUserModelId to profile.
        /// </summary>
        [DefaultValue( "" )]
        [DataMember( EmitDefaultValue = false )]
        public string? WinStoreAppUserModelId { get; set; }

        /// <summary>
        /// Name of the process to attach to
        /// </summary>
        [DefaultValue( "" )]
        [DataMember( EmitDefaultValue = false )]
        public string? ProcessName { get; set; }

        /// <summary>
        /// How to attach to the running process
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public AttachType AttachType { get; set; }

        /// <summary>
        /// The runtime version of the process to attach to.
        /// </summary>
        [DefaultValue( "" )]
        [DataMember( EmitDefaultValue = false )]
        public string? AttachRuntimeVersion { get; set; }

        /// <summary>
        /// An owner filter that can be used to ensure that only one
        /// of multiple started process is profiled.
        /// </summary>
        [SuppressMessage( "Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Serializer requires set" )]
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public ProcessFilter? ProcessFilter { get; set; }

    }
}
