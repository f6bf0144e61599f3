namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Filter for processes where multiple executables with the same name may be started.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ProcessFilter
    {
        /// <summary>
        /// Gets or sets the names of the matched executables.
        /// </summary>
        [DataMember]
        public string[]? ProcessNames { get; set; }

        /// <summary>
        /// Gets or sets how the match should be performed.
        /// </summary>
        [DataMember]
        public ProcessFilterType FilterType { get; set; }
    }
}
