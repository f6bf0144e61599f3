namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Session reference.
    /// </summary>
    [Serializable]
    [XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", IsNullable = false )]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SessionReference
    {
        /// <summary>
        /// Project Session Identifier.
        /// </summary>
        [DataMember]
        [DefaultValue( null )]
        public string? SessionId;

        /// <summary>
        /// Path of the *.memsnap file (if any).
        /// </summary>
        [DataMember]
        public string? AbsolutePath;

        /// <summary>
        /// Relative path of the *.memsnap file (if any).
        /// </summary>
        [DataMember]
        public string? RelativePath;
    }
}
