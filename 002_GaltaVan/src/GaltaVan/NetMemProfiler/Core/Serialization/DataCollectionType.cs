namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Specifies a data collection type.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class DataCollectionType
    {

        /// <summary>
        /// Type of item in <see cref="Name"/>.
        /// </summary>
        [DataMember]
        public CollectionClassType Kind { get; set; }

        /// <summary>
        /// Rule.
        /// </summary>
        [DataMember]
        public string? Name { get; set; }

        /// <summary>
        /// Indicates if sub-types also should be included.
        /// </summary>
        [DataMember]
        public bool IncludeSubTypes { get; set; }
    }
}
