namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Contains an instance data collection rule.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class InstanceDataCollectionRule
    {
        /// <summary>
        /// Instance data collection type.
        /// </summary>
        [DataMember]
        public InstanceDataCollection DataCollection { get; set; }

        /// <summary>
        /// Collect data for types larger than this size.
        /// </summary>
        [DataMember]
        public int Size { get; set; }


        /// <summary>
        /// Types to in which instance data should be collected.
        /// </summary>
        [DataMember]
        public DataCollectionType[] DataCollectionTypes { get; set; } = null!;
    }
}
