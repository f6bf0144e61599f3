namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Start info used when profiling in the Azure compute emulator. The project path is the
    /// inherited ProgramPath.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class AzureComputeEmulatorStartInfo : ProfileProcessStartInfo
    {
        /// <summary>
        /// The Azure project name.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string ProjectName { get; set; }

        /// <summary>
        /// The project folder that contains the cspkg file.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string ProjectFolder { get; set; }

        /// <summary>
        /// The project output path that contains the cspkg file.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string ProjectOutputPath { get; set; }

        /// <summary>
        /// The Azure service configuration.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string ServiceConfiguration { get; set; }

        /// <summary>
        /// The Azure configuration.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string Configuration { get; set; }

        /// <summary>
        /// The Azure platform.
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        public string Platform { get; set; }

        /// <summary>
        /// Indicates if the full emulation environment is used, rather than the minimal one.
        /// </summary>
        [DefaultValue( false )]
        [DataMember( EmitDefaultValue = false )]
        public bool UseFullEmulator { get; set; }

        /// <summary>
        /// Indicates if IIS Express is used.
        /// </summary>
        [DefaultValue( false )]
        [DataMember( EmitDefaultValue = false )]
        public bool UseIisExpress { get; set; }

        /// <summary>
        /// Indicates if the storage emulator may be started as well, if needed.
        /// </summary>
        [DefaultValue( false )]
        [DataMember( EmitDefaultValue = false )]
        public bool StartStorageEmulator { get; set; }
    }
}
