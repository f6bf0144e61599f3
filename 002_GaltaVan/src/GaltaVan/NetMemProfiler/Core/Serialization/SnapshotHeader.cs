namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Header of a snapshot stored in a session file.
    /// </summary>
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SnapshotHeader
    {
        /// <summary>
        /// Name of the snapshot.
        /// </summary>
        [DataMember]
        public string Name;

        /// <summary>
        /// User comment of the snapshot.
        /// </summary>
        [DataMember]
        public string Comment;

        /// <summary>
        /// Number of the snapshot within the session.
        /// </summary>
        [DataMember]
        public int SnapshotNo;

        /// <summary>
        /// How the snapshot was collected.
        /// </summary>
        [DataMember]
        public SnapshotCollection SnapshotCollection;

        /// <summary>
        /// Time of the snapshot, in the universal "u" format.
        /// </summary>
        [DataMember]
        public string SnapshotTime;

        /// <summary>
        /// Number of instances reported in the snapshot.
        /// </summary>
        [DataMember]
        public int ReportedInstancesCount;

        /// <summary>
        /// Size of the allocated instance data in the snapshot.
        /// </summary>
        [DataMember]
        public long InstanceDataSize;

        /// <summary>
        /// Total size of the snapshot file.
        /// </summary>
        [DataMember]
        public long SnapshotSize;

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
        /// Accumulated runtime of the profiled process, as written by TimeSpan.ToString().
        /// </summary>
        [DataMember]
        public string AccumulatedRuntime;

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
        public bool HasFinalizersInfo;

        /// <summary>
        /// Indicates if finalization timed out for the snapshot.
        /// </summary>
        [DataMember]
        [DefaultValue( false )]
        public bool FinalizersTimedOut;

        /// <summary>
        /// Indicates if finalization timed out at a certain finalizable object for the snapshot.
        /// </summary>
        [DataMember]
        [DefaultValue( false )]
        public bool SingleFinalizerTimedOut;

        /// <summary>
        /// Headers of the process-snapshots (session files of version 1280 or later).
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( null )]
        public ProcessSnapshotHeader[] Processes;
    }
}
