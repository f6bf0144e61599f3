namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Header for a single process-snapshot
    /// </summary>
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ProcessSnapshotHeader
    {
        /// <summary>
        /// Id of the process
        /// </summary>
        [DataMember]
        public int ProcessId { get; set; }

        /// <summary>
        /// Number of instances reported in the snapshot.
        /// </summary>
        [DataMember]
        public int ReportedInstancesCount;

        /// <summary>
        /// Size of the allocated instance data in the process-snapshot.
        /// </summary>
        [DataMember]
        public long InstanceDataSize { get; set; }

        /// <summary>
        /// Total size of the process-snapshot file.
        /// </summary>
        [DataMember]
        public long SnapshotSize { get; set; }

        /// <summary>
        /// Minimum instance id in the snapshot.
        /// </summary>
        [DataMember]
        public uint MinInstanceId;

        /// <summary>
        /// Maximum instance id in the snapshot.
        /// </summary>
        [DataMember]
        public uint MaxInstanceId;

        /// <summary>
        /// Accumulated runtime of the process.
        /// </summary>
        [DataMember]
        public string? AccumulatedRuntime { get; set; }

        /// <summary>
        /// Maximum depth of any instance duplicates chain.
        /// </summary>
        [DataMember]
        [DefaultValue( 0 )]
        public int MaxDuplicatesDepth;

        /// <summary>
        /// Indicates if the snapshot has finalizer information.
        /// </summary>
        [DataMember]
        [DefaultValue( false )]
        public bool HasFinalizersInfo { get; set; }

        /// <summary>
        /// Indicates if finalization timed out for the snapshot.
        /// </summary>
        [DefaultValue( false )]
        [DataMember]
        public bool FinalizersTimedOut { get; set; }

        /// <summary>
        /// Indicates if finalization timed out at a certain finalizable object for the snapshot.
        /// </summary>
        [DefaultValue( false )]
        [DataMember]
        public bool SingleFinalizerTimedOut { get; set; }
    }
}
