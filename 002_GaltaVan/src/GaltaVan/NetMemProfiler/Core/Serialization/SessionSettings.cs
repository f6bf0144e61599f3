namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// Serialized session settings: one member for each key of the session settings store, named
    /// after the key. Enum-valued keys hold the number of the runtime enum member, as the store
    /// keeps them.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SessionSettings
    {
        /// <summary>
        /// Each field name must match its settings store key. Data members are optional by default,
        /// so a renamed or absent member loads as false, 0 or null without an error.
        /// </summary>
        [DataMember]
        public bool EnableDelayedObjectCleanup;

        [DataMember]
        public bool EnableRootIdentification;

        [DataMember]
        public bool CollectRealTime;

        [DataMember]
        public int MaxCollectedMemory;

        [DataMember]
        public int MaxUncollectedMemory;

        [DataMember]
        public bool EnableDisposeTracker;

        [DataMember]
        public bool DisableInlining;

        [DataMember]
        public bool EnableResourceTracker;

        [DataMember]
        public bool HookAllUnmanagedFunctions;

        [DataMember]
        public int UseCodeInjection;

        [DataMember]
        public bool EnableNativeProfiling;

        [DataMember]
        public int InstanceTracking;

        [DataMember]
        public bool TrackHeapUtilization;

        [DataMember]
        public int SessionEndAction;

        /// <summary>
        /// Null when no folder is stored; a null string is still written out, as a nil element.
        /// </summary>
        [DataMember]
        public string AutosaveFolder;

        [DataMember]
        public string AutosaveFilePattern;

        [DataMember]
        public int MemoryLeakAction;

        [DataMember]
        public bool EnableLowTrust2;

        [DataMember]
        public bool CollectFullSnapshot;

        [DataMember]
        public bool StartUI;

        [DataMember]
        public bool StopSession;

        [DataMember]
        public bool HaltThread;

        [DataMember]
        public bool EnableAllocationCallStacks;

        [DataMember]
        public bool AutomaticallySaveSnapShots;

        [DataMember]
        public bool IncludeInstanceData;

        [DataMember]
        public int MaxTriggeredSnapShots;

        [DataMember]
        public bool SelectSaveSnapShots;

        [DataMember]
        public int LoadSymbols;

        [DataMember]
        public bool AutoCollectSnapshots;

        [DataMember]
        public int AutoCollectInterval;

        [DataMember]
        public int AutoCollectStopCount;

        [DataMember]
        public bool AutoStopSession;

        [DataMember]
        public bool IncludeInstanceAddress;

        [DataMember]
        public bool TrackPeakMemory;

        [DataMember]
        public int PeakMemoryTreshold;

        [DataMember]
        public int AppDomainThreadTracking;
    }
}
