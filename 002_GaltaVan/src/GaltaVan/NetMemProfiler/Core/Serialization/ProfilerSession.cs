namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Information about a single profiling session within a project.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", IsNullable = false )]
    public class ProfilerSession
    {
        /// <summary>
        /// Information about the applications that were 
        /// loaded into the profiled process.
        /// </summary>
        [XmlElement( "NativeModule", typeof( NativeModule ) )]
        [XmlElement( "ManagedModule", typeof( ManagedModule ) )]
        public ModuleBase[]? Modules { get; set; }

        /// <summary>
        /// Session properties.
        /// </summary>
        public SessionProperties? SessionProperties { get; set; }
    }
}
