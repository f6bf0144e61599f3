/*
 * Holds a profiling session's state as separate sections, each stamped with its own change count,
 * plus a tree of stream descriptors, all serialized as data contracts. GetFromChangeCount trims a
 * full instance down to the sections and streams whose count reaches a caller's known count. Merge
 * folds such a trimmed instance into an accumulated one, taking newer sections and combining the
 * stream lists. Streams are grouped as named full streams, named incremental groups keyed inside
 * by change count, and per-snapshot full and delta lists. The Add methods stamp each new
 * descriptor with the container's current SyncChangeCount, so set that count before adding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler.RealTime.PerfCounters;

namespace GaltaVan.Profiler.Remote
{
    /// <summary>
    /// Serialized with the data contract serializer; members marked EmitDefaultValue = false are
    /// left out when null or zero, so a trimmed copy from GetFromChangeCount carries only the
    /// sections it kept.
    /// </summary>
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class SessionSyncData
    {
        /// <summary>
        /// Every other section starts null with a zero change count until assigned.
        /// </summary>
        public SessionSyncData(SessionId sessionId, int syncChangeCount)
        {
            this.SessionId = sessionId;
            this.SyncChangeCount = syncChangeCount;
        }

        /// <summary>
        /// Merge requires both sides to carry an equal SessionId and throws otherwise.
        /// </summary>
        [DataMember]
        public SessionId SessionId { get; set; }

        #region FileHeader
        [DataMember(EmitDefaultValue = false)]
        public NetMemProfiler.Core.Serialization.SessionFileHeader Header { get; set; }

        /// <summary>
        /// Change count at which Header was last set; Merge and GetFromChangeCount use it only
        /// while Header is non-null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int HeaderChangeCount { get; set; }
        #endregion

        #region State
        [DataMember(EmitDefaultValue = false)]
        public SessionStateInfo StateInfo { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int StateInfoChangeCount { get; set; }
        #endregion

        #region Start infos

        [DataMember(EmitDefaultValue = false)]
        public NetMemProfiler.Core.Serialization.ProfileProcessStartInfo[] StartInfos { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int StartInfoChangeCount { get; set; }
        #endregion

        #region Profiler settings

        [DataMember(EmitDefaultValue = false)]
        public NetMemProfiler.Core.Serialization.SessionSettings Settings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int SettingsChangeCount { get; set; }
        #endregion

        /// <summary>
        /// Unlike the other sections this has no change count of its own; each stream descriptor
        /// inside carries its own SyncChangeCount.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SessionSyncStreamsInfo StreamsInfo { get; set; }

        /// <summary>
        /// Merge and GetFromChangeCount select this by PeakSnapshotChangeCount alone, not by
        /// whether the array is null, so a newer count with a null array replaces older snapshots.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PeakSnapshotInfo[] PeakSnapshots { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int PeakSnapshotChangeCount { get; set; }

        /// <summary>
        /// Selected by PerfCountersChangeCount in the same way as PeakSnapshots.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public CollectedPerformanceCountersData CollectedPerfCounters { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int PerfCountersChangeCount { get; set; }

        /// <summary>
        /// Overall version of the instance; Merge ignores any incoming instance whose
        /// SyncChangeCount is not greater than this one.
        /// </summary>
        [DataMember]
        public int SyncChangeCount { get; set; }        

        // IMPORTANT: The return value must be assigned to the data member of the client proxy.
        public SessionSyncData Merge(SessionSyncData other)
        {
            // A mismatched session is rejected instead of mixing state from two sessions.
            if (other == null)
                throw new ArgumentNullException("other");

            if (this.SessionId != other.SessionId)
                throw new InvalidOperationException();

            // Stale or equal data is dropped whole and the current instance is returned unchanged,
            // e.g. this at 7 and other at 7 gives this.
            if (this.SyncChangeCount >= other.SyncChangeCount)
                return this;

            // Stream lists are combined rather than replaced; when this side has none, other's
            // StreamsInfo is used as is, possibly null.
            var mergedStreamsInfo = this.StreamsInfo != null ?
                this.StreamsInfo.Merge(other.StreamsInfo) : other.StreamsInfo;

            // The four nullable sections follow one rule: a non-null value from other wins
            // together with its count, otherwise this side's value and count stay. Peak snapshots
            // and counters instead go to the side with the higher count, ties keeping this side;
            // e.g. this at 4 and other at 4 keeps this.PeakSnapshots.
            return new SessionSyncData(other.SessionId, other.SyncChangeCount)
            {
                Header = other.Header ?? this.Header,
                HeaderChangeCount = other.Header != null ? other.HeaderChangeCount : this.HeaderChangeCount,

                StateInfo = other.StateInfo ?? this.StateInfo,
                StateInfoChangeCount = other.StateInfo != null ? other.StateInfoChangeCount : this.StateInfoChangeCount,

                StartInfos = other.StartInfos ?? this.StartInfos,
                StartInfoChangeCount = other.StartInfos != null ? other.StartInfoChangeCount : this.StartInfoChangeCount,

                Settings =  other.Settings ?? this.Settings,
                SettingsChangeCount = other.Settings != null ? other.SettingsChangeCount : this.SettingsChangeCount,

                StreamsInfo = mergedStreamsInfo,

                PeakSnapshotChangeCount = Math.Max(other.PeakSnapshotChangeCount, this.PeakSnapshotChangeCount),
                PeakSnapshots = other.PeakSnapshotChangeCount > this.PeakSnapshotChangeCount ?
                    other.PeakSnapshots : this.PeakSnapshots,

                PerfCountersChangeCount = Math.Max(other.PerfCountersChangeCount, this.PerfCountersChangeCount),
                CollectedPerfCounters = other.PerfCountersChangeCount > this.PerfCountersChangeCount ?
                                            other.CollectedPerfCounters : this.CollectedPerfCounters
            };
        }

        /// <summary>
        /// Builds a copy with the same SessionId and SyncChangeCount, holding only sections changed
        /// at or after knownChangeCount; everything else stays null or zero so serialization omits
        /// it.
        /// </summary>
        public SessionSyncData GetFromChangeCount(int knownChangeCount)
        {
            SessionSyncData data = new SessionSyncData(this.SessionId, this.SyncChangeCount);

            if (this.Header != null)
            {
                // Inclusive test: with knownChangeCount 5, a Header stamped 5 is sent again.
                if (this.HeaderChangeCount >= knownChangeCount)
                {
                    data.Header = this.Header;
                    data.HeaderChangeCount = this.HeaderChangeCount;
                }
            }

            if (this.StateInfo != null)
            {
                if (this.StateInfoChangeCount >= knownChangeCount)
                {
                    data.StateInfo = this.StateInfo;
                    data.StateInfoChangeCount = this.StateInfoChangeCount;
                }
            }

            if (this.StartInfos != null)
            {
                if (this.StartInfoChangeCount >= knownChangeCount)
                {
                    data.StartInfos = this.StartInfos;
                    data.StartInfoChangeCount = this.StartInfoChangeCount;
                }
            }

            if (this.Settings != null)
            {
                if (this.SettingsChangeCount >= knownChangeCount)
                {
                    data.Settings = this.Settings;
                    data.SettingsChangeCount = this.SettingsChangeCount;
                }
            }

            // Strict test, unlike the sections above: with knownChangeCount 5, peak snapshots
            // stamped 5 are not sent, stamped 6 are.
            if (this.PeakSnapshotChangeCount > knownChangeCount)
            {
                data.PeakSnapshots = this.PeakSnapshots;
                data.PeakSnapshotChangeCount = this.PeakSnapshotChangeCount;
            }

            if (this.PerfCountersChangeCount > knownChangeCount)
            {
                data.CollectedPerfCounters = this.CollectedPerfCounters;
                data.PerfCountersChangeCount = this.PerfCountersChangeCount;
            }

            // Streams are filtered one by one; the result is non-null even when no stream passes
            // the filter.
            if (this.StreamsInfo != null)
            {
                data.StreamsInfo = this.StreamsInfo.GetFromChangeCount(knownChangeCount);
            }

            return data;
        }
    }

    /// <summary>
    /// Tree of stream descriptors for a session, trimmed and merged in step with SessionSyncData.
    /// </summary>
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class SessionSyncStreamsInfo
    {
        /// <summary>
        /// Value given to every descriptor added afterwards by the Add methods.
        /// </summary>
        public SessionSyncStreamsInfo(int syncChangeCount)
        {
            this.SyncChangeCount = syncChangeCount;
        }

        /// <summary>
        /// Names are unique within this list; AddFullStream throws on a repeated name and merging
        /// replaces by name.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<SessionStreamInfo> FullStreams { get; set; }

        /// <summary>
        /// One entry per name, each holding a growing list of descriptors that differ by change
        /// count.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<IncrementalStreamInfo> IncrementalStreams { get; set; }

        /// <summary>
        /// One entry per snapshot number, each with separate full and delta lists.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<SnapshotStreamsInfo> SnapshotStreams { get; set; }

        [DataMember]
        public int SyncChangeCount { get; set; }

        /// <summary>
        /// Finds or creates the entry for snapshotNo, then appends a new non-real-time descriptor
        /// to its delta or full list; repeated calls with the same name add further descriptors
        /// rather than replacing.
        /// </summary>
        public void AddSnapshotStream(int snapshotNo, string name, bool isDelta)
        {
            if (this.SnapshotStreams == null)
                this.SnapshotStreams = new List<SnapshotStreamsInfo>();

            SnapshotStreamsInfo snapshotStreams =
                this.SnapshotStreams.Find(delegate(SnapshotStreamsInfo ss) { return ss.SnapshotNo == snapshotNo; });

            if (snapshotStreams == null)
            {
                snapshotStreams = new SnapshotStreamsInfo
                {
                    SnapshotNo = snapshotNo
                };

                this.SnapshotStreams.Add(snapshotStreams);
            }

            snapshotStreams.AddStream(new SessionStreamInfo(name, SyncChangeCount, isRealTime:false), isDelta);
        }

        /// <summary>
        /// Appends a new descriptor stamped with SyncChangeCount to the group for name, creating
        /// the group on first use; the descriptor carries the same name as its group.
        /// </summary>
        public void AddIncrementalStream(string name)
        {
            if (this.IncrementalStreams == null)
                this.IncrementalStreams = new List<IncrementalStreamInfo>();

            IncrementalStreamInfo incStreams =
                this.IncrementalStreams.Find(delegate(IncrementalStreamInfo si) { return si.Name == name; });

            if (incStreams == null)
            {
                incStreams = new IncrementalStreamInfo(name);

                this.IncrementalStreams.Add(incStreams);
            }

            incStreams.AddStream(new SessionStreamInfo(name, SyncChangeCount, isRealTime:false));
        }

        /// <summary>
        /// The name must be new, otherwise ArgumentException is thrown before anything is added.
        /// </summary>
        public void AddFullStream(string name, bool isRealTime)
        {
            if (this.FullStreams == null)
                this.FullStreams = new List<SessionStreamInfo>();

            var existingStream = this.FullStreams.Find(delegate(SessionStreamInfo s) { return s.Name == name; });
            if (existingStream != null)
                throw new ArgumentException("A stream with the name \"" + name + "\" was allready added");

            this.FullStreams.Add(new SessionStreamInfo(name, this.SyncChangeCount, isRealTime));
        }

        /// <summary>
        /// Lazily yields every descriptor, first the full streams, then each incremental group's
        /// entries, then each snapshot's full and then delta streams, skipping null lists.
        /// </summary>
        public IEnumerable<SessionStreamInfo> AllStreams
        {
            get
            {
                if (this.FullStreams != null)
                {
                    foreach (var fs in this.FullStreams)
                        yield return fs;
                }

                if (this.IncrementalStreams != null)
                {
                    foreach (var incS in this.IncrementalStreams)
                    {
                        if(incS.IncrementalStreams != null)
                        { 
                            foreach (var incrementalS in incS.IncrementalStreams)
                                yield return incrementalS;
                        }
                    }
                }

                if (this.SnapshotStreams != null)
                {
                    foreach (var ss in this.SnapshotStreams)
                    {
                        if (ss.FullStreams != null)
                        {
                            foreach (var fs in ss.FullStreams)
                                yield return fs;
                        }

                        if (ss.DeltaStreams != null)
                        {
                            foreach (var ds in ss.DeltaStreams)
                                yield return ds;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new instance stamped with other's SyncChangeCount whose three lists are never
        /// null, even if empty. Lists are copied, but unmatched entries from either side are shared
        /// as the same objects.
        /// </summary>
        public SessionSyncStreamsInfo Merge(SessionSyncStreamsInfo other)
        {
            // A null other leaves this instance returned unchanged.
            if (other == null)
                return this;

            List<SessionStreamInfo> mergedFullStreams = MergeFullStreams(this.FullStreams, other.FullStreams);
            List<IncrementalStreamInfo> mergedIncrementalStreams =
                this.IncrementalStreams != null
                ? new List<IncrementalStreamInfo>(this.IncrementalStreams) : new List<IncrementalStreamInfo>();

            List<SnapshotStreamsInfo> mergedSnapshotStreams = this.SnapshotStreams != null
                                                                     ? new List<SnapshotStreamsInfo>(this.SnapshotStreams) : new List<SnapshotStreamsInfo>();

            if (other.IncrementalStreams != null)
            {
                foreach (var incrementalStream in other.IncrementalStreams)
                {
                    // Groups are matched by name; a matching group is rebuilt from both entry
                    // lists instead of being changed in place.
                    int existingIndex = mergedIncrementalStreams.FindIndex(incStream => incStream.Name == incrementalStream.Name);
                    if (existingIndex >= 0)
                    {
                        IncrementalStreamInfo existing = mergedIncrementalStreams[existingIndex];
                        IncrementalStreamInfo merged = new IncrementalStreamInfo(existing.Name)
                        {
                            IncrementalStreams = MergeIncrementalStreams(existing.IncrementalStreams, incrementalStream.IncrementalStreams)
                        };

                        mergedIncrementalStreams[existingIndex] = merged;
                    }
                    else
                    {
                        mergedIncrementalStreams.Add(incrementalStream);
                    }
                }
            }

            if (other.SnapshotStreams != null)
            {
                foreach (var snapshotStreamsInfo in other.SnapshotStreams)
                {
                    // Snapshots are matched by number, and their full and delta lists are each
                    // combined by stream name.
                    int existingIndex = mergedSnapshotStreams.FindIndex(ss => ss.SnapshotNo == snapshotStreamsInfo.SnapshotNo);
                    if (existingIndex >= 0)
                    {
                        SnapshotStreamsInfo existing = mergedSnapshotStreams[existingIndex];
                        SnapshotStreamsInfo merged = new SnapshotStreamsInfo()
                        {
                            SnapshotNo = existing.SnapshotNo,
                            FullStreams =
                                MergeFullStreams(existing.FullStreams, snapshotStreamsInfo.FullStreams),
                            DeltaStreams =
                                MergeFullStreams(existing.DeltaStreams, snapshotStreamsInfo.DeltaStreams)
                        };

                        mergedSnapshotStreams[existingIndex] = merged;
                    }
                    else
                    {
                        mergedSnapshotStreams.Add(snapshotStreamsInfo);
                    }
                }
            }

            return new SessionSyncStreamsInfo(other.SyncChangeCount)
            {
                FullStreams = mergedFullStreams,
                IncrementalStreams = mergedIncrementalStreams,
                SnapshotStreams = mergedSnapshotStreams
            };
        }

        /// <summary>
        /// Copies currStreams, then replaces any entry with a matching name in its place and
        /// appends the rest. Example: current [a, b] and new [b2, c], where b2 is named b, gives
        /// [a, b2, c].
        /// </summary>
        static private List<SessionStreamInfo> MergeFullStreams(IList<SessionStreamInfo> currStreams, IList<SessionStreamInfo> newStreams)
        {
            List<SessionStreamInfo> result = new List<SessionStreamInfo>();

            if (currStreams != null)
            {
                result.AddRange(currStreams);
            }

            if (newStreams != null)
            {
                foreach (var fullStream in newStreams)
                {
                    int existingIndex = result.FindIndex(fs => fs.Name == fullStream.Name);
                    if (existingIndex >= 0)
                        result[existingIndex] = fullStream;
                    else
                    {
                        result.Add(fullStream);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Combines two entry lists of one incremental group, keyed by SyncChangeCount, and returns
        /// them sorted ascending by that count.
        /// </summary>
        static private List<SessionStreamInfo> MergeIncrementalStreams(List<SessionStreamInfo> currStreams, List<SessionStreamInfo> newStreams)
        {
            List<SessionStreamInfo> result = new List<SessionStreamInfo>();

            if (currStreams != null)
            {
                result.AddRange(currStreams);
            }

            if (newStreams != null)
            {
                foreach (var newStream in newStreams)
                {
                    // The new entry itself is matched against the growing result, so a count
                    // repeated within newStreams is treated as already present.
                    SessionStreamInfo existingStream = result.Find(
                        s => s.SyncChangeCount == newStream.SyncChangeCount);

                    if (existingStream == null)
                    {
                        // Not found, simply add the stream to the result.
                        result.Add(newStream);
                    }
                    else
                    {
                        // Entries sharing a change count must be the same stream; a different Id
                        // means the two sides disagree and the merge aborts.
                        if (existingStream.Id != newStream.Id)
                            throw new InvalidOperationException("Corrupted session stream info");

                        // Availability only moves from false to true. The flag is set on the
                        // existing object, which is also held in currStreams.
                        if (!existingStream.IsAvailable)
                        {
                            if (newStream.IsAvailable)
                            {
                                existingStream.IsAvailable = true;
                            }
                        }
                    }
                }
            }

            // Example: current counts [1, 3] and new [2, 3 available] give [1, 2, 3], with 3 now
            // available.
            result.Sort((s1, s2) => s1.SyncChangeCount.CompareTo(s2.SyncChangeCount));

            return result;
        }

        /// <summary>
        /// Keeps only descriptors with SyncChangeCount at or above knownChangeCount; empty lists
        /// and empty snapshot or incremental entries are left null or dropped, so serialization
        /// omits them.
        /// </summary>
        public SessionSyncStreamsInfo GetFromChangeCount(int knownChangeCount)
        {
            SessionSyncStreamsInfo result = new SessionSyncStreamsInfo(this.SyncChangeCount);

            if (this.FullStreams != null)
            {
                List<SessionStreamInfo> streams = new List<SessionStreamInfo>();
                foreach (var s in this.FullStreams)
                {
                    if (s.SyncChangeCount >= knownChangeCount)
                    {
                        // Send all streams not yet known to the client.
                        streams.Add(s);
                    }
                }

                if (streams.Count > 0)
                    result.FullStreams = streams;
            }

            if (this.SnapshotStreams != null)
            {
                List<SnapshotStreamsInfo> snapshotStreams = new List<SnapshotStreamsInfo>();
                foreach (var s in this.SnapshotStreams)
                {
                    List<SessionStreamInfo> fullStreams = new List<SessionStreamInfo>();
                    if (s.FullStreams != null)
                    {
                        foreach (var fs in s.FullStreams)
                        {
                            if (fs.SyncChangeCount >= knownChangeCount)
                            {
                                fullStreams.Add(fs);
                            }
                        }
                    }

                    List<SessionStreamInfo> deltaStreams = new List<SessionStreamInfo>();
                    if (s.DeltaStreams != null)
                    {
                        foreach (var fs in s.DeltaStreams)
                        {
                            if (fs.SyncChangeCount >= knownChangeCount)
                            {
                                deltaStreams.Add(fs);
                            }
                        }
                    }

                    // A snapshot is sent only if at least one of its full or delta streams passed
                    // the filter.
                    if (fullStreams.Count > 0 || deltaStreams.Count > 0)
                    {
                        SnapshotStreamsInfo ss = new SnapshotStreamsInfo();
                        ss.SnapshotNo = s.SnapshotNo;

                        if (fullStreams.Count > 0)
                            ss.FullStreams = fullStreams;

                        if (deltaStreams.Count > 0)
                            ss.DeltaStreams = deltaStreams;

                        snapshotStreams.Add(ss);
                    }
                }

                if (snapshotStreams.Count > 0)
                    result.SnapshotStreams = snapshotStreams;
            }

            if (this.IncrementalStreams != null)
            {
                List<IncrementalStreamInfo> incrementalStreams = new List<IncrementalStreamInfo>();

                foreach (var incrStreams in this.IncrementalStreams)
                {
                    List<SessionStreamInfo> streams = new List<SessionStreamInfo>();

                    // Every incremental group is expected to hold a non-null entry list here.
                    foreach (var s in incrStreams.IncrementalStreams)
                    {
                        if (s.SyncChangeCount >= knownChangeCount)
                        {
                            streams.Add(s);
                        }
                    }

                    if (streams.Count > 0)
                    {
                        IncrementalStreamInfo incr = new IncrementalStreamInfo(incrStreams.Name);
                        incr.IncrementalStreams = streams;
                        incrementalStreams.Add(incr);
                    }
                }

                if (incrementalStreams.Count > 0)
                    result.IncrementalStreams = incrementalStreams;
            }

            return result;
        }
    }

    /// <summary>
    /// A named sequence of stream descriptors; SessionSyncStreamsInfo keeps their change counts
    /// unique when merging.
    /// </summary>
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class IncrementalStreamInfo
    {
        public IncrementalStreamInfo(string name)
        {
            this.Name = name;
        }

        [DataMember]
        public string Name
        { get; set; }

        [DataMember]
        public List<SessionStreamInfo> IncrementalStreams
        { get; set; }

        /// <summary>
        /// Creates the list on first use, then appends in call order.
        /// </summary>
        internal void AddStream(SessionStreamInfo sessionStreamInfo)
        {
            if (this.IncrementalStreams == null)
                this.IncrementalStreams = new List<SessionStreamInfo>();

            this.IncrementalStreams.Add(sessionStreamInfo);
        }
    }

    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class SnapshotStreamsInfo
    {
        public SnapshotStreamsInfo()
        {
        }

        [DataMember]
        public int SnapshotNo
        { get; set; }

        [DataMember]
        public List<SessionStreamInfo> FullStreams
        { get; set; }


        [DataMember]
        public List<SessionStreamInfo> DeltaStreams
        { get; set; }

        /// <summary>
        /// Picks the delta or full list by isDelta, creating it on first use.
        /// </summary>
        public void AddStream(SessionStreamInfo streamInfo, bool isDelta)
        {
            if (isDelta)
            {
                if (this.DeltaStreams == null)
                    this.DeltaStreams = new List<SessionStreamInfo>();

                this.DeltaStreams.Add(streamInfo);
            }
            else
            {
                if (this.FullStreams == null)
                    this.FullStreams = new List<SessionStreamInfo>();

                this.FullStreams.Add(streamInfo);
            }
        }
    }

    /// <summary>
    /// Describes one stream; Id identifies it, while Name and SyncChangeCount locate it during
    /// merging.
    /// </summary>
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class SessionStreamInfo
    {
        public SessionStreamInfo(string name, int syncChangeCount, bool isRealTime)
        {
            // Each constructed descriptor gets a fresh Id, so two descriptors made separately with
            // equal name and count still differ by Id.
            this.Id = Guid.NewGuid();
            this.Name = name;
            this.SyncChangeCount = syncChangeCount;
            this.IsRealTime = isRealTime;
        }

        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Starts false; merging only ever raises it to true.
        /// </summary>
        [DataMember]
        public bool IsAvailable { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int SyncChangeCount { get; set; }

        /// <summary>
        /// Not set in this code; stays zero unless assigned elsewhere.
        /// </summary>
        [DataMember]
        public long StreamSize { get; set; }

        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsRealTime { get; set; }
	}
}
