namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Header of a *.memprofsession file.
    /// </summary>
    [Serializable]
    [XmlRoot( Namespace = "http://schemas.galtavan.se/memprofiler", IsNullable = false )]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SessionFileHeader
    {
        /// <summary>
        /// Project Session Identifier.
        /// </summary>
        [DataMember]
        [DefaultValue(null)]
        public string? SessionId;

        /// <summary>
        /// The version of the product that
        /// generated that file.
        /// </summary>
        [DataMember]
        public string? Version;

        /// <summary>
        /// Internal version of the file.
        /// </summary>
        [DataMember]
        public int InternalVersion;

        /// <summary>
        /// Original internal version of the file.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( 0 )]
        public int OriginalInternalVersion;

        /// <summary>
        /// Version of streams
        /// </summary>
        [DefaultValue( null )]
        [DataMember( EmitDefaultValue = false )]
        [XmlArray( IsNullable = true )]
        public StreamVersion[]? StreamVersions;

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

        /// <summary>
        /// Snapshot headers
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( null )]
        public SnapshotHeader[]? SnapshotHeaders;

        /// <summary>
        /// Process headers
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [ DefaultValue( null ) ]
        public ProcessHeader[]? ProcessHeaders;

        /// <summary>
        /// Indicates if the events tracked by the dispose tracker functionality
        /// are included in the file.
        /// </summary>
        [DataMember]
        public bool DisposeTrackerEnabled;

        /// <summary>
        /// Indicates if real-time data was collected while the data was collected.
        /// </summary>
        [DataMember]
        public bool CollectRealTime;

        /// <summary>
        /// Indicates if the heap utiliziation tracker functionality was 
        /// enabled when collecting the data.
        /// </summary>
        [DataMember]
        public bool TrackHeapUtilization;

        /// <summary>
        /// Indicates if the snapshot data includes data collected
        /// by the resource tracker functionality.
        /// </summary>
        [DefaultValue( false )]
        [DataMember]
        public bool ResourceTrackerEnabled;

        /// <summary>
        /// Indicates if the profiled process was attached at runtime.
        /// </summary>
        [DataMember]
        [DefaultValue( false )]
        public bool IsAttached;

        /// <summary>
        /// Indicates if the profiled process was a 64-bit process.
        /// </summary>
        [DefaultValue( false )]
        [DataMember]
        public bool Is64Bit;

        /// <summary>
        /// Indicates if the AppDomain and thread tracking were enabled.
        /// </summary>
        [DataMember]
        public AppDomainThreadTracking AppDomainThreadTracking;

        /// <summary>
        /// Indicates the level of instance tracking that were enabled
        /// when the file was saved.
        /// </summary>
        [DataMember]
        public InstanceTracking InstanceTracking;

        /// <summary>
        /// Indicates if call stacks tracking was enabled when the
        /// file was saved.
        /// </summary>
        [DataMember]
        public bool CallStacksEnabled;

        /// <summary>
        /// Indicates if the allocation data was tagged (i.e
        /// if the instance address should be displayed in the call stack view).
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( false )]
        public bool HasInstanceAddress;

        /// <summary>
        /// Absolute path of the project file related to
        /// the profiled process.
        /// </summary>
        [DataMember]
        public string? AbsoluteProjectPath;

        /// <summary>
        /// Relative path of the project file related to
        /// the profiled process.
        /// </summary>
        [DataMember]
        public string? RelativeProjectPath;

        /// <summary>
        /// Various/Opaque flags that can be used when generating
        /// the snapshot file.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( 0 )]
        public int Flags;

        /// <summary>
        /// Contains the start time of the profiled process (if available).
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        [DefaultValue( null )]
        public string? SessionStartTime;

    }
}
