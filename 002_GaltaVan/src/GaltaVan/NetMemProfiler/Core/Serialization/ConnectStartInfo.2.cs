namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;


    /// <summary>
    /// Information about how a started process should be started.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ConnectStartInfo
    {
        /// <summary>
        /// The name of the application to start.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? FileName { get; set; }

        /// <summary>
        /// The arguments used when starting the process.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? Arguments { get; set; }

        /// <summary>
        /// The working directory from which the process should be started.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string? WorkingDirectory { get; set; }

        /// <summary>
        /// Indicates the shell execute should be used when launching the process.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public bool UseShellExecute { get; set; }
    }
}
