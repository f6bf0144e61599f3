namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;


    /// <summary>
    /// Contains a collection of instance data collection rules.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class InstanceDataCollectionRulesCollection
    {
        /// <summary>
        /// Indicates if instance data collection is enabled.
        /// </summary>
        [DataMember]
        public bool CollectInstanceData { get; set; }

        /// <summary>
        /// Instance data collection types.
        /// </summary>
        [DataMember]
        [XmlElement( "InstanceDataCollectionRule" )]
        public InstanceDataCollectionRule[] InstanceDataCollectionRules = null!;
    }
}
