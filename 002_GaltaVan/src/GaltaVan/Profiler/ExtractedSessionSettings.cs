/*
 * A serializable record of profiler session settings: plain fields with no logic, each marked for
 * data-contract serialization so the whole set can be written and read back as one object.
 */
using System.Runtime.Serialization;

namespace GaltaVan.Profiler
{
    [DataContract]
    internal class ExtractedSessionSettings
    {
        [DataMember]
        internal AppDomainThreadTracking AppDomainThreadTracking;
        /// <summary>
        /// With no Name on DataMember, the field name becomes the serialized key, so renaming this
        /// field stops it reading previously written data.
        /// </summary>
        [DataMember]
        internal bool CallStacksEnbled;
        [DataMember]
        internal bool CollectRealTime;
        [DataMember]
        internal bool DisposeTrackerEnabled;
        [DataMember]
        internal bool HasInstanceAddress;
        [DataMember]
        internal InstanceTracking InstanceTracking;
        [DataMember]
        internal bool IsAttached;
        [DataMember]
        internal AttachState AttachState;
        [DataMember]
        internal int MaxCollect;
        [DataMember]
        internal int MaxUncollect;
        [DataMember]
        internal bool ResourceTrackerEnabled;
        [DataMember]
        internal bool TrackHeapUtilization;
    }
}
