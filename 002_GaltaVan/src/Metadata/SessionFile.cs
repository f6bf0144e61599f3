using System;
using System.Collections.Generic;

namespace Metadata
{
    /// <summary>
    /// Represents a session file in memory.
    /// </summary>
    public sealed class SessionFile : IEquatable<SessionFile>
    {
        private ProfilerContext context;
        private string filePath;
        private Version version;
        private int internalVersion;
        private int originalInternalVersion;
        private SessionFlags flags;
        private SnapshotInfo[] snapshots;
        private int lastSnapshotNo;
        private bool isActive;
        private bool isProfilingSession;
        private ProfileSource source;
        private bool isInitialized;
        private bool collectRealTime;
        private bool disposeTrackerEnabled;
        private bool trackHeapUtilization;
        private bool resourceTrackerEnabled;
        private AppDomainMode appDomainTracking;
        private bool isAttached;
        private bool is64Bit;
        private bool hasInstanceAddress;
        private InstanceTrackingMode instanceTracking;
        private bool callStacksEnabled;
        private string absoluteProjectPath;
        private string relativeProjectPath;

        public event EventHandler Changed;

        private Dictionary<string, int> streamVersions = new Dictionary<string, int>();

        internal SessionFile(ProfilerContext context, string filePath)
        {
            this.context = context;
            this.filePath = filePath;
        }

        /// <summary>
        /// Creates the file for a new session. A profiling session uses a fixed path under the temp
        /// folder. Any other session gets a new temp file from GetTempFileName, which creates an
        /// empty file.
        /// </summary>
        internal SessionFile(ProfileSession session, bool profilingSession, bool reuseSnapshots)
        {
            source = (object)session as ProfileSource;
            if (profilingSession)
            {
                // The session file for active sessions is always stored in a well defined location
                filePath = ProfilerHost.CombinePath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MemProfiler"), "ActiveSession", ".prfsession");
            }
            // Only sessions that got no path above reach this; for non-profiling sessions this is
            // always the case.
            if (filePath == null)
            {
                filePath = System.IO.Path.GetTempFileName();
            }
            isProfilingSession = profilingSession;
            isActive = true;
            version = CurrentVersion;
            internalVersion = 1121;
            originalInternalVersion = 1121;
            flags = SessionFlags.TrackHeapUtilization | SessionFlags.CallStacksEnabled;
            if (reuseSnapshots)
            {
                flags |= SessionFlags.ReuseActiveSnapshots;
            }
            if (profilingSession)
            {
                SessionFileCreator.Create(filePath);
            }
            else
            {
                SessionFileSetup.Initialize(filePath);
            }
            snapshots = new SnapshotInfo[0];
            isInitialized = true;
        }

        /// <summary>
        /// Takes the options and original version from another file. The internal version becomes
        /// current, and snapshots and the file path are not copied, so the copy starts with no
        /// snapshots.
        /// </summary>
        internal void CopyFrom(SessionFile other)
        {
            internalVersion = 1121;
            originalInternalVersion = other.originalInternalVersion;
            flags = other.GetFlags();
            absoluteProjectPath = other.absoluteProjectPath;
            appDomainTracking = other.appDomainTracking;
            hasInstanceAddress = other.hasInstanceAddress;
            callStacksEnabled = other.callStacksEnabled;
            collectRealTime = other.collectRealTime;
            disposeTrackerEnabled = other.disposeTrackerEnabled;
            instanceTracking = other.instanceTracking;
            isAttached = other.isAttached;
            relativeProjectPath = other.relativeProjectPath;
            resourceTrackerEnabled = other.resourceTrackerEnabled;
            trackHeapUtilization = other.trackHeapUtilization;
            this.is64Bit = other.is64Bit;
            snapshots = new SnapshotInfo[0];
            isInitialized = true;
        }

        /// <summary>
        /// Writes the current state to the file the first time only. Files made from a path alone
        /// start uninitialized; the other constructors mark themselves initialized.
        /// </summary>
        internal void EnsureLoaded()
        {
            if (!isInitialized)
            {
                using (SessionWriter writer = SessionWriter.Create(filePath))
                {
                    writer.Write(this);
                }
                isInitialized = true;
            }
        }

        internal ProfilerContext Host()
        {
            return context;
        }

        /// <summary>
        /// Gets a boolean value indicating whether the file is active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
        }

        internal bool IsProfilingSession()
        {
            return isProfilingSession;
        }

        public bool CollectRealTime
        {
            get
            {
                return collectRealTime;
            }
            internal set
            {
                collectRealTime = value;
            }
        }

        public bool TrackHeapUtilization
        {
            get
            {
                return trackHeapUtilization;
            }
            internal set
            {
                trackHeapUtilization = value;
            }
        }

        public bool DisposeTrackerEnabled
        {
            get
            {
                return disposeTrackerEnabled;
            }
            internal set
            {
                disposeTrackerEnabled = value;
            }
        }

        public bool ResourceTrackerEnabled
        {
            get
            {
                return resourceTrackerEnabled;
            }
            internal set
            {
                resourceTrackerEnabled = value;
            }
        }

        public bool CallStacksEnabled
        {
            get
            {
                return callStacksEnabled;
            }
            internal set
            {
                callStacksEnabled = value;
            }
        }

        public InstanceTrackingMode InstanceTracking
        {
            get
            {
                return instanceTracking;
            }
            internal set
            {
                instanceTracking = value;
            }
        }

        public AppDomainMode AppDomainTracking
        {
            get
            {
                return appDomainTracking;
            }
            internal set
            {
                appDomainTracking = value;
            }
        }

        public bool HasAppDomainTracking
        {
            get
            {
                // True for both modes that track AppDomains, with or without threads.
                return appDomainTracking == AppDomainMode.TrackAppDomains || appDomainTracking == AppDomainMode.TrackAppDomainsAndThreads;
            }
        }

        public bool IsAttached
        {
            get
            {
                return isAttached;
            }
            internal set
            {
                isAttached = value;
            }
        }

        public bool HasInstanceAddress
        {
            get
            {
                return hasInstanceAddress;
            }
            internal set
            {
                hasInstanceAddress = value;
            }
        }

        /// <summary>
        /// Is this profiling session done on a 64 bit VM?
        /// </summary>
        public bool Is64Bit
        {
            get
            {
                return this.is64Bit;
            }
            internal set
            {
                this.is64Bit = value;
            }
        }

        internal void SetAbsoluteProjectPath(string absPath)
        {
            absoluteProjectPath = absPath;
        }

        internal void SetRelativeProjectPath(string relPath)
        {
            relativeProjectPath = relPath;
        }

        public ProfileSource Source
        {
            get
            {
                return source;
            }
        }

        internal void RaiseChanged(EventArgs e)
        {
            source.GetRuntime().Events.Raise(Changed, this, EventArgs.Empty);
        }

        internal SessionFile(ProfilerContext context, GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader header, string sessionFilePath)
        {
            this.context = context;
            ApplyHeader(header, sessionFilePath);
            isInitialized = true;
        }

        internal GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader ToFileHeader(string relativeFrom)
        {
            string absolutePath = filePath;
            string relativePath;
            // With a null or empty base, the absolute path is stored in the relative field as
            // well. Otherwise the base always ends in a backslash before the relative path is
            // computed.
            if (!string.IsNullOrEmpty(relativeFrom))
            {
                if (!relativeFrom.EndsWith("\\"))
                {
                    relativeFrom += "\\";
                }
                relativePath = ProfilerHost.GetRelativePath(relativeFrom, absolutePath);
            }
            else
            {
                relativePath = filePath;
            }
            List<GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion> streams =
                new List<GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion>();
            // Streams at version 1121 are left out. On load, InternalVersion is 1121 and
            // GetStreamVersion falls back to it, so they read back unchanged. When no stream
            // differs, StreamVersions is null.
            foreach (KeyValuePair<string, int> streamVersion in streamVersions)
            {
                if (streamVersion.Value != 1121)
                {
                    streams.Add(new GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion()
                    {
                        StreamName = streamVersion.Key,
                        Version = streamVersion.Value
                    });
                }
            }
            {
                List<GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader> snapshotHeaders =
                    new List<GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader>();
                // Hidden snapshots are not written to the header, so they are not restored by
                // ApplyHeader.
                foreach (SnapshotInfo snapshot in this.GetAllSnapshots())
                {
                    if (snapshot.Collection != SnapshotCollectionKind.Hidden)
                    {
                        snapshotHeaders.Add(snapshot.ToHeader());
                    }
                }
                return new GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader()
                {
                    AbsolutePath = absolutePath,
                    RelativePath = relativePath,
                    Version = CurrentVersion.ToString(),
                    InternalVersion = 1121,
                    OriginalInternalVersion = originalInternalVersion,
                    StreamVersions = streams.Count > 0 ? streams.ToArray() : null,
                    SnapshotHeaders = snapshotHeaders.ToArray(),
                    DisposeTrackerEnabled = disposeTrackerEnabled,
                    CollectRealTime = collectRealTime,
                    TrackHeapUtilization = trackHeapUtilization,
                    ResourceTrackerEnabled = resourceTrackerEnabled,
                    IsAttached = isAttached,
                    Is64Bit = this.is64Bit,
                    AppDomainThreadTracking = (GaltaVan.NetMemProfiler.Core.Serialization.AppDomainThreadTracking)appDomainTracking,
                    InstanceTracking = (GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking)instanceTracking,
                    CallStacksEnabled = callStacksEnabled,
                    Flags = (int)flags,
                    HasInstanceAddress = hasInstanceAddress,
                    AbsoluteProjectPath = null,
                    RelativeProjectPath = null,
                };
            }
        }

        internal void ApplyHeader(GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader header, string sessionFilePath)
        {
            // A missing version becomes 0.0, which never exceeds CurrentVersion, so such a header
            // is accepted.
            Version fileVersion = header.Version != null ? new Version(header.Version) : new Version();
            if (fileVersion > CurrentVersion)
            {
                throw new System.IO.IOException(string.Format(
                        "The session file has been created by a more recent version of the profiler. You will need at least version {0} of .NET Memory Profiler to open this file.",
                        fileVersion));
            }
            version = fileVersion;
            flags = (SessionFlags)header.Flags;
            // The path is resolved only when none is set yet, as with the header constructor. A
            // path given to the other constructor wins.
            if (string.IsNullOrEmpty(filePath))
            {
                string absolutePath = header.AbsolutePath;
                string relativePath = header.RelativePath;
                string resolvedPath = ProfilerHost.GetAbsolutePath(sessionFilePath, relativePath);
                // Prefers the relative path resolved against the session file's location. The
                // stored absolute path is used only when that target is missing and the absolute
                // one exists. If both are missing, the resolved relative path is kept.
                if (!System.IO.File.Exists(resolvedPath) && System.IO.File.Exists(absolutePath))
                {
                    resolvedPath = absolutePath;
                }
                filePath = resolvedPath;
            }
            version = header.Version != null ? new Version(header.Version) : new Version();
            internalVersion = header.InternalVersion;
            // Headers with no original internal version (0) take the current internal version as
            // the original.
            originalInternalVersion = header.OriginalInternalVersion != 0 ? header.OriginalInternalVersion : header.InternalVersion;
            streamVersions = new Dictionary<string, int>();
            if (header.StreamVersions != null)
            {
                foreach (GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion streamVersion in header.StreamVersions)
                {
                    // The indexer is used so that a repeated stream name keeps its last version
                    // instead of throwing.
                    streamVersions[streamVersion.StreamName] = streamVersion.Version;
                }
            }
            this.is64Bit = header.Is64Bit;
            disposeTrackerEnabled = header.DisposeTrackerEnabled;
            collectRealTime = header.CollectRealTime;
            trackHeapUtilization = header.TrackHeapUtilization;
            resourceTrackerEnabled = header.ResourceTrackerEnabled;
            isAttached = header.IsAttached;
            appDomainTracking = (AppDomainMode)header.AppDomainThreadTracking;
            instanceTracking = (InstanceTrackingMode)header.InstanceTracking;
            callStacksEnabled = header.CallStacksEnabled;
            hasInstanceAddress = header.HasInstanceAddress;
            absoluteProjectPath = header.AbsoluteProjectPath;
            relativeProjectPath = header.RelativeProjectPath;
            {
                // A null snapshot list yields an empty array, never null.
                int count = header.SnapshotHeaders != null ? header.SnapshotHeaders.Length : 0;
                snapshots = new SnapshotInfo[count];
                {
                    int i;
                    for (i = 0; i < count; i++)
                    {
                        snapshots[i] = new SnapshotInfo(this, header.SnapshotHeaders[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the (absolute) file path of the session file.
        /// </summary>
        public string FilePath
        {
            get
            {
                return filePath;
            }
        }

        /// <summary>
        /// Gets a file name including extension. If the file is active, the name
        /// of the profiled application is returned instead.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // isActive is set only by the session constructor, where source comes from a
                // ProfileSession, so the casts below hold.
                if (isActive)
                {
                    if (((ProfileSession)source).BaseFile != null)
                    {
                        return string.Format("{0} ({1})", source.Name, ((ProfileSession)source).BaseFile.DisplayName);
                    }
                    return source.Name;
                }
                return System.IO.Path.GetFileName(filePath);
            }
        }

        /// <summary>
        /// Gets a file name without extension. If the file is active, the name
        /// of the profiled application is returned instead.
        /// </summary>
        public string BaseName
        {
            get
            {
                if (isActive)
                {
                    if (((ProfileSession)source).BaseFile != null)
                    {
                        return string.Format("{0} ({1})", source.Name, ((ProfileSession)source).BaseFile.BaseName);
                    }
                    return source.Name;
                }
                return System.IO.Path.GetFileNameWithoutExtension(filePath);
            }
        }

        /// <summary>
        /// Returns a new array including hidden snapshots, so changing it does not affect the
        /// session.
        /// </summary>
        public SnapshotInfo[] GetAllSnapshots()
        {
            return GetSnapshots(true);
        }

        public SnapshotInfo[] GetSnapshots(bool includeHidden)
        {
            List<SnapshotInfo> result = new List<SnapshotInfo>();
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (includeHidden || snapshots[i].Collection != SnapshotCollectionKind.Hidden)
                {
                    result.Add(snapshots[i]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the internal array itself, not a copy. Callers share it with this instance.
        /// </summary>
        internal SnapshotInfo[] SnapshotArray()
        {
            return snapshots;
        }

        /// <summary>
        /// Matches by reference, unlike IndexOfSnapshot, which uses Equals. An equal but distinct
        /// instance is not removed.
        /// </summary>
        internal bool RemoveSnapshot(SnapshotInfo snapshot)
        {
            for (int i = 0; i < snapshots.Length; i++)
            {
                if ((object)snapshots[i] == (object)snapshot)
                {
                    CollectionExtensions.RemoveAt(ref snapshots, i);
                    return true;
                }
            }
            return false;
        }

        internal int IndexOfSnapshot(SnapshotInfo snapshot)
        {
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (snapshots[i].Equals(snapshot))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets a boolean value whether the specified snapshot is contained within the session.
        /// </summary>
        public bool ContainsSnapshot(SnapshotInfo snapshot)
        {
            int index = IndexOfSnapshot(snapshot);
            return index >= 0;
        }

        public SessionSettings Settings
        {
            get
            {
                return new SessionSettings();
            }
        }

        internal int GetOriginalInternalVersion()
        {
            return originalInternalVersion;
        }

        internal SessionFlags GetFlags()
        {
            return flags;
        }

        public bool Equals(SessionFile other)
        {
            return other != null && ProfilerHost.PathEquals(other.filePath, filePath);
        }

        public override bool Equals(object other)
        {
            return Equals(other as SessionFile);
        }

        /// <summary>
        /// Lowercases the path so that paths differing only in case share a hash. A null path
        /// hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (filePath == null)
            {
                return 0;
            }
            return filePath.ToLowerInvariant().GetHashCode();
        }

        /// <summary>
        /// Keeps the array in ascending SnapshotNo order, which FindSnapshotBefore and LastSnapshot
        /// rely on. A snapshot whose number is already present goes before the existing one.
        /// lastSnapshotNo takes the inserted number even when it is not the largest.
        /// </summary>
        internal void InsertSnapshot(SnapshotInfo snapshot)
        {
            int insertAt = 0;
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (snapshots[i].SnapshotNo >= snapshot.SnapshotNo)
                {
                    break;
                }
                insertAt = i + 1;
            }
            snapshots = CollectionExtensions.Insert<SnapshotInfo>(snapshots, insertAt, snapshot);
            lastSnapshotNo = snapshot.SnapshotNo;
        }

        /// <summary>
        /// Returns false for any non-critical failure while getting or loading the file. Critical
        /// exceptions are rethrown.
        /// </summary>
        public static bool TryOpen(ProfilerContext context, string filePath)
        {
            try
            {
                SessionFile file = context.GetSessionFiles().Get(filePath);
                file.EnsureLoaded();
                return true;
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.IsCritical(ex))
                {
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the last snapshot whose number is below snapshotNo, or SnapshotInfo.Empty when
        /// there is none or the array is empty.
        /// </summary>
        internal SnapshotInfo FindSnapshotBefore(int snapshotNo)
        {
            SnapshotInfo previous = SnapshotInfo.Empty;
            foreach (SnapshotInfo snapshot in snapshots)
            {
                if (snapshot.SnapshotNo >= snapshotNo)
                {
                    break;
                }
                previous = snapshot;
            }
            return previous;
        }

        /// <summary>
        /// The last entry has the highest number, given the order kept by InsertSnapshot. Empty is
        /// returned when there are no snapshots.
        /// </summary>
        public SnapshotInfo LastSnapshot
        {
            get
            {
                if (snapshots.Length > 0)
                {
                    return snapshots[snapshots.Length - 1];
                }
                return SnapshotInfo.Empty;
            }
        }

        /// <summary>
        /// Streams with no recorded version use the file's internal version.
        /// </summary>
        internal int GetStreamVersion(string streamName)
        {
            int streamVersion;
            if (streamVersions.TryGetValue(streamName, out streamVersion))
            {
                return streamVersion;
            }
            return internalVersion;
        }

        internal void SetStreamVersion(string streamName, int streamVersion)
        {
            streamVersions[streamName] = streamVersion;
        }

        /// <summary>
        /// Accepts only the two header values in the cases below; any other leading value fails as
        /// an invalid format. The internal version read next must not exceed 1121, the highest this
        /// code reads. A file read here keeps its internal version as the original one.
        /// </summary>
        internal void ReadHeader(System.IO.BinaryReader reader)
        {
            int fileHeader = reader.ReadInt32();
            switch (fileHeader)
            {
                case 1605480260:
                case 2048035004:
                    internalVersion = reader.ReadInt32();
                    int major, minor;
                    if (internalVersion > 1121)
                    {
                        // Turns the internal version into the version text for the message. For
                        // example, 1137 gives major 1137 / 256 = 4, minor (1137 % 256) / 16 = 7,
                        // and low nibble 1 makes the minor 71, so the message reads "4.71".
                        major = internalVersion / 256;
                        minor = (internalVersion % 256) / 16;
                        if ((internalVersion & 15) != 0)
                        {
                            minor = (minor * 10) + (internalVersion & 15);
                        }
                        throw new System.IO.IOException(string.Format(
                                "The session file has been created by a more recent version of the profiler. You will need at least version {0}.{1} of .NET Memory Profiler to open this file.",
                                major, minor));
                    }
                    originalInternalVersion = internalVersion;
                    flags = (SessionFlags)reader.ReadInt32();
                    // These two values and the ones read only from versions 855 and 1030 are read
                    // just to step past them, so that the reader stays aligned with the file
                    // layout.
                    reader.ReadInt32();
                    reader.ReadInt32();
                    uint snapshotsOffset = reader.ReadUInt32();
                    if (internalVersion >= 855)
                    {
                        reader.ReadInt32();
                    }
                    if (internalVersion >= 1030)
                    {
                        reader.ReadInt32();
                    }
                    ReadSnapshotOffsets(reader, snapshotsOffset, internalVersion);
                    return;
                default:
                    throw new System.IO.IOException("Invalid file format");
            }
        }

        /// <summary>
        /// Reads the snapshot index at the given offset. Which fields each entry holds depends on
        /// the file version, so the version checks below must stay in file order.
        /// </summary>
        private void ReadSnapshotOffsets(System.IO.BinaryReader reader, uint offset, int fileVersion)
        {
            reader.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);
            int count = reader.ReadInt32();
            snapshots = new SnapshotInfo[count];
            for (int i = 0; i < count; i++)
            {
                string label = reader.ReadString();
                string description = reader.ReadString();
                int snapshotNo = reader.ReadInt32();
                uint dataOffset = reader.ReadUInt32();
                reader.ReadUInt32();
                SnapshotCollectionKind collection = SnapshotCollectionKind.Unknown;
                if (fileVersion >= 857)
                {
                    collection = (SnapshotCollectionKind)reader.ReadInt32();
                    // A value outside the known kinds means this field is not stored for the
                    // entry. The reader steps back 4 bytes so those bytes are read again as the
                    // next field, and the kind stays Unknown.
                    if (collection != SnapshotCollectionKind.Full
                        && collection != SnapshotCollectionKind.Heap
                        && collection != SnapshotCollectionKind.Gc
                        && collection != default(SnapshotCollectionKind)
                        && collection != SnapshotCollectionKind.Auto)
                    {
                        collection = SnapshotCollectionKind.Unknown;
                        reader.BaseStream.Seek(-4, System.IO.SeekOrigin.Current);
                    }
                }
                if (fileVersion >= 656)
                {
                    reader.ReadUInt32();
                }
                int dataSize = reader.ReadInt32();
                long timeStart = 0;
                // The start time is stored as a 32-bit value and widened to long. Files older than
                // version 592 leave it at 0.
                if (fileVersion >= 592)
                {
                    timeStart = reader.ReadUInt32();
                }
                FinalizerStatus finalizerStatus = null;
                if (fileVersion >= 1032)
                {
                    bool hasFinalizerStatus = reader.ReadBoolean();
                    if (hasFinalizerStatus)
                    {
                        bool finalizersTimedOut = reader.ReadBoolean();
                        bool singleFinalizerTimedOut = reader.ReadBoolean();
                        finalizerStatus = new FinalizerStatus(finalizersTimedOut, singleFinalizerTimedOut);
                    }
                }
                // Total time and timestamp live in the snapshot's data block. The position is
                // saved and restored so that the next index entry is read from the right place.
                long saved = reader.BaseStream.Position;
                reader.BaseStream.Seek(dataOffset, System.IO.SeekOrigin.Begin);
                reader.ReadString();
                reader.ReadString();
                TimeSpan totalTime = TimeSpan.FromTicks(reader.ReadInt64());
                DateTime timestamp = new DateTime(reader.ReadInt64());
                reader.ReadInt32();
                reader.ReadInt32();
                reader.BaseStream.Seek(saved, System.IO.SeekOrigin.Begin);
                SnapshotInfo snapshot = new SnapshotInfo(this, label, description, snapshotNo, collection, timeStart, dataSize, totalTime, timestamp, finalizerStatus);
                snapshots[i] = snapshot;
            }
        }

        private static readonly Logger2 logger = LogFactory.GetLogger("GaltaVan.Profiler.SessionFileHeader");
        internal static readonly Version CurrentVersion = new Version(4, 6, 44);
    }
}
