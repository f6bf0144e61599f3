namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using GaltaVan.NetMemProfiler.Core.Serialization.RealTime;

    /// <summary>
    /// Serialization information about a profiler project.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", IsNullable = false )]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ProfilerProject
    {
        /// <summary>
        /// The filename of the profiled executable.
        /// </summary>
        [XmlElement( IsNullable = false )]
        [DataMember]
        public ProfileProcessStartInfo StartInfo { get; set; } = null!;

        /// <summary>
        /// Session settings.
        /// </summary>
        [DataMember]
        [XmlElement( IsNullable = false )]
        public SessionSettings SessionSettings { get; set; } = null!;

        /// <summary>
        /// Instance data collection settings.
        /// </summary>
        [DataMember]
        public InstanceDataCollectionRulesCollection InstanceDataCollectionRules { get; set; } = null!;

        /// <summary>
        /// Session files included in the project.
        /// </summary>
        [DataMember]
        public SessionFileHeader[] SessionFileHeaders { get; set; } = null!;

        /// <summary>
        /// Ignored issues.
        /// </summary>
        [DataMember]
        public IgnoredIssuesCollection IgnoredIssues { get; set; } = null!;

        /// <summary>
        /// Definitions for filters located while editing real-time layouts.
        /// </summary>
        [DataMember]
        public FilterDefinitions FilterDefinitions { get; set; } = null!;

        /// <summary>
        /// Real-time presentation layout settings for the project.
        /// </summary>
        [DataMember]
        public RealTimePresentationLayouts RealTimeLayouts { get; set; } = null!;
    }
}
