/*
 * Keeps one profiler session file's settings and ordered snapshot list in memory, and moves them
 * to and from two forms: a binary file with a fixed header, per-snapshot data blocks and a
 * snapshot index, and a serialization header object that holds absolute and relative paths. A
 * header built from a path alone is filled lazily by EnsureLoaded through ReadHeader and
 * ReadSnapshotOffsets. A header built from a serialization object is filled through ApplyHeader,
 * and ToFileHeader produces the reverse. A header built for a session gets a fresh temp file and
 * starts active and empty. Snapshots are kept sorted by number, and InsertSnapshot and
 * RemoveSnapshot replace the array and set the modified flag. Save writes the file through
 * WriteHeader, which back-patches the index offset once the data blocks are written.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Represents a session file in memory.
    /// </summary>
    public sealed class SessionFileHeader : IEquatable<SessionFileHeader>
    {
        /// <summary>
        /// Manager that looked this header up; set only by the two constructors that take it, and
        /// returned by Host.
        /// </summary>
        private ISessionFileManager context;
        private string filePath;
        private Version version;
        /// <summary>
        /// Version of the file as read, used by GetStreamVersion as the fallback for streams
        /// without their own entry; originalInternalVersion below keeps the version the data was
        /// first written with.
        /// </summary>
        private int internalVersion;
        private int originalInternalVersion;
        private SessionFlags flags;
        /// <summary>
        /// Kept in ascending SnapshotNo order by InsertSnapshot; insert and remove replace the
        /// array instead of changing it, so an array handed out earlier is not changed by them.
        /// </summary>
        private SnapshotHeader[] snapshots;
        private int lastSnapshotNo;
        private bool isActive;
        private bool isProfilingSession;
        private ActiveSession source;
        /// <summary>
        /// False only for headers made from a path, until EnsureLoaded has read the file.
        /// </summary>
        private bool isInitialized;
        private bool collectRealTime;
        private bool disposeTrackerEnabled;
        private bool trackHeapUtilization;
        private bool resourceTrackerEnabled;
        private AppDomainThreadTracking appDomainTracking;
        private bool isAttached;
        private bool is64Bit;
        private bool hasInstanceAddress;
        private InstanceTracking instanceTracking;
        private bool callStacksEnabled;
        private string absoluteProjectPath;
        private string relativeProjectPath;
        private bool isModified;

        public event EventHandler SnapshotsChanged;

        /// <summary>
        /// Per-stream format versions that differ from the header's own; a stream with no entry is
        /// taken to be at internalVersion.
        /// </summary>
        private Dictionary<string, int> streamVersions = new Dictionary<string, int>();

        /// <summary>
        /// Only stores the manager and path; nothing is read until EnsureLoaded runs.
        /// </summary>
        internal SessionFileHeader(ISessionFileManager context, string filePath)
        {
            this.context = context;
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds a new, empty, active header for a running session, so there is no file to read
        /// and the header starts initialized.
        /// </summary>
        internal SessionFileHeader(ActiveSession session, bool profilingSession, bool reuseSnapshots)
        {
            source = session;
            if (profilingSession)
            {
                // The session file for active sessions is always stored in a well defined location
                filePath = CreateUniqueFileName(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MemProfiler"), "ActiveSession", ".prfsession");
            }
            // Reached only when profilingSession is false, since CreateUniqueFileName always
            // returns a path; GetTempFileName creates an empty file under a unique name.
            if (filePath == null)
            {
                filePath = System.IO.Path.GetTempFileName();
            }
            isProfilingSession = profilingSession;
            isActive = true;
            version = CurrentVersion;
            // New session files start at the internal version this code writes, so original and
            // current match.
            internalVersion = 1121;
            originalInternalVersion = 1121;
            // These flags are stored apart from the bool fields behind TrackHeapUtilization and
            // CallStacksEnabled, which stay false here.
            flags = SessionFlags.TrackHeapUtilization | SessionFlags.CallStacksEnabled;
            if (reuseSnapshots)
            {
                flags |= SessionFlags.ReuseActiveSnapshots;
            }
            snapshots = new SnapshotHeader[0];
            isInitialized = true;
        }

        /// <summary>
        /// Copies tracking settings and project paths from another header but keeps this header's
        /// path, source, active state and stream versions. The snapshot list is emptied, and the
        /// internal version is reset to the current one while the other's original internal version
        /// is kept.
        /// </summary>
        internal void CopyFrom(SessionFileHeader other)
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
            snapshots = new SnapshotHeader[0];
            isInitialized = true;
        }

        /// <summary>
        /// Reads the file the first time only. Files made from a path alone start uninitialized;
        /// the other constructors mark themselves initialized. The flag is set only after the read
        /// completes, so a read that throws is tried again on the next call.
        /// </summary>
        internal void EnsureLoaded()
        {
            if (!isInitialized)
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(filePath)))
                {
                    ReadHeader(reader);
                }
                isInitialized = true;
            }
        }

        /// <summary>
        /// Null for headers created for a session, since only the other constructors set the
        /// manager.
        /// </summary>
        internal ISessionFileManager Host()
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

        /// <summary>
        /// True only when the session constructor was asked for a profiling session, whose file
        /// then sits under the temp folder's profiler subfolder.
        /// </summary>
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

        public InstanceTracking InstanceTracking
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

        public AppDomainThreadTracking AppDomainTracking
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

        /// <summary>
        /// True for the two modes that include app domains; any other value, including the default,
        /// gives false.
        /// </summary>
        public bool HasAppDomainTracking
        {
            get
            {
                return appDomainTracking == AppDomainThreadTracking.AppDomainsOnly || appDomainTracking == AppDomainThreadTracking.AppDomainsAndThreads;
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

        /// <summary>
        /// Null unless the header was created for a session, which is what IsTemporaryFile tests.
        /// </summary>
        public ActiveSession Source
        {
            get
            {
                return source;
            }
        }

        /// <summary>
        /// True for the file made for a session (under the temp folder), false for a session file
        /// opened by its path.
        /// </summary>
        public bool IsTemporaryFile
        {
            get
            {
                return source != null;
            }
        }

        /// <summary>
        /// The handler is copied to a local first so a handler removed between the null check and
        /// the call cannot leave a null delegate to invoke; InsertSnapshot and RemoveSnapshot do
        /// not raise it themselves.
        /// </summary>
        internal void RaiseChanged(EventArgs e)
        {
            EventHandler handler = SnapshotsChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Fills every setting and the snapshot list from the serialized header; filePath is still
        /// null here, so ApplyHeader works out the path from the header's paths.
        /// </summary>
        internal SessionFileHeader(ISessionFileManager context, GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader header, string sessionFilePath)
        {
            this.context = context;
            ApplyHeader(header, sessionFilePath);
            isInitialized = true;
        }

        /// <summary>
        /// Builds the serialization object from this header, writing the current profiler and
        /// internal versions rather than the ones read, and skipping hidden snapshots.
        /// </summary>
        internal GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader ToFileHeader(string relativeFrom)
        {
            string absolutePath = filePath;
            string relativePath;
            // With a null or empty base, the absolute path is stored in the relative field as
            // well. Otherwise the base always ends in a directory separator before the relative
            // path is computed.
            if (!string.IsNullOrEmpty(relativeFrom))
            {
                if (!relativeFrom.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    relativeFrom += System.IO.Path.DirectorySeparatorChar;
                }
                relativePath = GetRelativePath(relativeFrom, absolutePath);
            }
            else
            {
                relativePath = filePath;
            }
            List<GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion> streams =
                new List<GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion>();
            // Only stream versions that differ from 1121 are stored, because the header is written
            // with InternalVersion 1121 and GetStreamVersion falls back to that. For example,
            // entries {A: 1121, B: 1030} store only B, and on reload A again reads as 1121.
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
                // Goes over every snapshot and then drops DebugSnapshot ones, which gives the same
                // list as GetSnapshots(false).
                foreach (SnapshotHeader snapshot in this.GetSnapshotHeaders())
                {
                    if (snapshot.Collection != SnapshotCollection.DebugSnapshot)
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
                    InstanceTracking = ToSerialized(instanceTracking),
                    CallStacksEnabled = callStacksEnabled,
                    Flags = (int)flags,
                    HasInstanceAddress = hasInstanceAddress,
                    AbsoluteProjectPath = absoluteProjectPath,
                    RelativeProjectPath = relativeProjectPath,
                };
            }
        }

        /// <summary>
        /// Fills this header from a serialized one. It rejects files from a newer profiler, sets
        /// the path only if none is set yet, and rebuilds the stream versions and snapshot list
        /// from scratch.
        /// </summary>
        internal void ApplyHeader(GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader header, string sessionFilePath)
        {
            // A missing version string counts as 0.0, which never exceeds CurrentVersion. A file
            // marked "4.7" is rejected, because 4.7 is greater than 4.6.44 when the minor parts 7
            // and 6 are compared.
            Version fileVersion = header.Version != null ? new Version(header.Version) : new Version();
            if (fileVersion > CurrentVersion)
            {
                throw new System.IO.IOException(string.Format(
                        "The session file has been created by a more recent version of the profiler. You will need at least version {0} of .NET Memory Profiler to open this file.",
                        fileVersion));
            }
            version = fileVersion;
            flags = (SessionFlags)header.Flags;
            // The relative path is tried first, resolved against sessionFilePath. The stored
            // absolute path is used only when the relative one does not point at an existing file
            // and the absolute one does; if neither exists, the resolved relative path is kept.
            if (string.IsNullOrEmpty(filePath))
            {
                string absolutePath = header.AbsolutePath;
                string relativePath = header.RelativePath;
                string resolvedPath = GetAbsolutePath(sessionFilePath, relativePath);
                if (!System.IO.File.Exists(resolvedPath) && System.IO.File.Exists(absolutePath))
                {
                    resolvedPath = absolutePath;
                }
                filePath = resolvedPath;
            }
            version = header.Version != null ? new Version(header.Version) : new Version();
            internalVersion = header.InternalVersion;
            // Zero means the original version was not recorded, so the current internal version
            // stands in for it.
            originalInternalVersion = header.OriginalInternalVersion != 0 ? header.OriginalInternalVersion : header.InternalVersion;
            // Replaced rather than cleared, so entries from a previous state never survive an
            // apply.
            streamVersions = new Dictionary<string, int>();
            if (header.StreamVersions != null)
            {
                foreach (GaltaVan.NetMemProfiler.Core.Serialization.StreamVersion streamVersion in header.StreamVersions)
                {
                    streamVersions[streamVersion.StreamName] = streamVersion.Version;
                }
            }
            this.is64Bit = header.Is64Bit;
            disposeTrackerEnabled = header.DisposeTrackerEnabled;
            collectRealTime = header.CollectRealTime;
            trackHeapUtilization = header.TrackHeapUtilization;
            resourceTrackerEnabled = header.ResourceTrackerEnabled;
            isAttached = header.IsAttached;
            appDomainTracking = (AppDomainThreadTracking)header.AppDomainThreadTracking;
            instanceTracking = FromSerialized(header.InstanceTracking);
            callStacksEnabled = header.CallStacksEnabled;
            hasInstanceAddress = header.HasInstanceAddress;
            absoluteProjectPath = header.AbsoluteProjectPath;
            relativeProjectPath = header.RelativeProjectPath;
            {
                // A null snapshot list gives an empty array. Each snapshot is created with this
                // header as its owner, in the serialized order.
                int count = header.SnapshotHeaders != null ? header.SnapshotHeaders.Length : 0;
                snapshots = new SnapshotHeader[count];
                {
                    int i;
                    for (i = 0; i < count; i++)
                    {
                        snapshots[i] = new SnapshotHeader(this, header.SnapshotHeaders[i]);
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
                // isActive is set only by the session constructor, which always has a session as
                // the source.
                if (isActive)
                {
                    return source.DisplayName;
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
                    return source.DisplayName;
                }
                return System.IO.Path.GetFileNameWithoutExtension(filePath);
            }
        }

        public SnapshotHeader[] GetSnapshotHeaders()
        {
            return GetSnapshots(true);
        }

        /// <summary>
        /// Returns a new array on each call, so callers may change it freely; without
        /// includeHidden, DebugSnapshot entries are dropped.
        /// </summary>
        public SnapshotHeader[] GetSnapshots(bool includeHidden)
        {
            List<SnapshotHeader> result = new List<SnapshotHeader>();
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (includeHidden || snapshots[i].Collection != SnapshotCollection.DebugSnapshot)
                {
                    result.Add(snapshots[i]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Hands out the live array itself with no copy, hidden snapshots included.
        /// </summary>
        internal SnapshotHeader[] SnapshotArray()
        {
            return snapshots;
        }

        /// <summary>
        /// Removes only the first match, and only a match changes the array and sets the modified
        /// flag; when there is no match nothing changes and false is returned.
        /// </summary>
        internal bool RemoveSnapshot(SnapshotHeader snapshot)
        {
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (snapshots[i] == snapshot)
                {
                    List<SnapshotHeader> remaining = new List<SnapshotHeader>(snapshots);
                    remaining.RemoveAt(i);
                    snapshots = remaining.ToArray();
                    isModified = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares with Equals, unlike RemoveSnapshot, which compares with ==; returns -1 when not
        /// found.
        /// </summary>
        internal int IndexOfSnapshot(SnapshotHeader snapshot)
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
        public bool ContainsSnapshot(SnapshotHeader snapshot)
        {
            int index = IndexOfSnapshot(snapshot);
            return index >= 0;
        }

        /// <summary>
        /// A new settings object is created on each read, so changes made to it are not kept by
        /// this header.
        /// </summary>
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

        /// <summary>
        /// Two headers are equal when their paths match, ignoring case; two headers whose paths are
        /// both null also count as equal.
        /// </summary>
        public bool Equals(SessionFileHeader other)
        {
            return other != null && string.Equals(other.filePath, filePath, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object other)
        {
            return Equals(other as SessionFileHeader);
        }

        /// <summary>
        /// Lowercases the path so paths differing only in case hash alike, in step with Equals; a
        /// null path hashes to 0.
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
        /// Inserts before the first snapshot whose number is equal or greater, which keeps the list
        /// sorted. For numbers [1, 3, 5], inserting 4 stops at index 2 and gives [1, 3, 4, 5]; a
        /// duplicate 3 would go in before the existing 3.
        /// </summary>
        internal void InsertSnapshot(SnapshotHeader snapshot)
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
            List<SnapshotHeader> inserted = new List<SnapshotHeader>(snapshots);
            inserted.Insert(insertAt, snapshot);
            snapshots = inserted.ToArray();
            // Records the inserted number even when it is lower than ones already present.
            lastSnapshotNo = snapshot.SnapshotNo;
            isModified = true;
        }

        /// <summary>
        /// Set when a snapshot is inserted or removed; cleared when the header is written.
        /// </summary>
        internal bool IsModified
        {
            get { return isModified; }
        }

        /// <summary>
        /// Looks the file up through the manager and loads it, returning false for any failure the
        /// helper does not class as critical. On success the loaded header stays with whatever the
        /// manager keeps.
        /// </summary>
        public static bool TryOpen(ISessionFileManager context, string filePath)
        {
            try
            {
                SessionFileHeader file = context.LookupSessionFile(filePath);
                file.EnsureLoaded();
                return true;
            }
            catch (Exception ex)
            {
                // Critical exceptions are rethrown; all others mean the file cannot be opened.
                if (global::Metadata.ExceptionHelper.IsCritical(ex))
                {
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the last snapshot whose number is below snapshotNo, or SnapshotHeader.Empty when
        /// there is none or the array is empty.
        /// </summary>
        internal SnapshotHeader FindSnapshotBefore(int snapshotNo)
        {
            // Relies on the ascending order kept by InsertSnapshot to stop at the first number
            // that is not lower. For [1, 3, 5] and snapshotNo 4 the loop keeps 3, then breaks at
            // 5.
            SnapshotHeader previous = SnapshotHeader.Empty;
            foreach (SnapshotHeader snapshot in snapshots)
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
        /// With the list sorted, this is the snapshot with the highest number; an empty list gives
        /// SnapshotHeader.Empty.
        /// </summary>
        public SnapshotHeader LastSnapshot
        {
            get
            {
                if (snapshots.Length > 0)
                {
                    return snapshots[snapshots.Length - 1];
                }
                return SnapshotHeader.Empty;
            }
        }

        internal int GetStreamVersion(string streamName)
        {
            int streamVersion;
            if (streamVersions.TryGetValue(streamName, out streamVersion))
            {
                return streamVersion;
            }
            return internalVersion;
        }

        /// <summary>
        /// Overwrites any earlier entry for the stream; a value of 1121 is dropped again by
        /// ToFileHeader.
        /// </summary>
        internal void SetStreamVersion(string streamName, int streamVersion)
        {
            streamVersions[streamName] = streamVersion;
        }

        /// <summary>
        /// Reads the fixed header from the start of the stream, then hands over to
        /// ReadSnapshotOffsets. Only the two accepted header values are read; any other value is an
        /// invalid format.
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
                    // Files above the version this code writes are refused, and the error names
                    // the profiler release needed. The number is split as major = v / 256, middle
                    // bits / 16, low four bits appended as an extra digit: 1282 gives 1282 / 256 =
                    // 5, (1282 % 256) / 16 = 0, low bits 2, so minor 0 * 10 + 2 = 2, shown as 5.2.
                    if (internalVersion > 1121)
                    {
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
                    // These two values and the version-gated ones below are read only to move past
                    // them.
                    reader.ReadInt32();
                    reader.ReadInt32();
                    uint snapshotsOffset = reader.ReadUInt32();
                    // Files from version 855 on have one more int here, and files from 1030 on
                    // have another, so the index offset must be read before these.
                    if (internalVersion >= 855)
                    {
                        reader.ReadInt32();
                    }
                    if (internalVersion >= 1030)
                    {
                        reader.ReadInt32();
                    }
                    // The stream may be left anywhere after this, since the snapshot index is
                    // found by seeking, not by reading on.
                    ReadSnapshotOffsets(reader, snapshotsOffset, internalVersion);
                    return;
                default:
                    throw new System.IO.IOException("Invalid file format");
            }
        }

        /// <summary>
        /// Reads count index entries from the given offset. Each entry's fields depend on
        /// fileVersion, and for each entry the total time and timestamp are read from that
        /// snapshot's separate data block.
        /// </summary>
        private void ReadSnapshotOffsets(System.IO.BinaryReader reader, uint offset, int fileVersion)
        {
            // The offset is absolute from the start of the file, as written back into the header
            // by WriteHeader.
            reader.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);
            int count = reader.ReadInt32();
            snapshots = new SnapshotHeader[count];
            for (int i = 0; i < count; i++)
            {
                string label = reader.ReadString();
                string description = reader.ReadString();
                int snapshotNo = reader.ReadInt32();
                uint dataOffset = reader.ReadUInt32();
                reader.ReadUInt32();
                SnapshotCollection collection = SnapshotCollection.Undefined;
                if (fileVersion >= 857)
                {
                    collection = (SnapshotCollection)reader.ReadInt32();
                    // A value outside the known kinds means this field is not stored for the
                    // entry. The reader steps back 4 bytes so those bytes are read again as the
                    // next field, and the kind stays Undefined.
                    if (collection != SnapshotCollection.FullGC
                        && collection != SnapshotCollection.Gen0GC
                        && collection != SnapshotCollection.None
                        && collection != default(SnapshotCollection)
                        && collection != SnapshotCollection.Peak)
                    {
                        collection = SnapshotCollection.Undefined;
                        reader.BaseStream.Seek(-4, System.IO.SeekOrigin.Current);
                    }
                }
                // Version gates for entry fields: from 656 an extra uint is skipped, from 592 a
                // start time follows the size, and from 1032 a flag tells whether two finalizer
                // status bools follow.
                if (fileVersion >= 656)
                {
                    reader.ReadUInt32();
                }
                int dataSize = reader.ReadInt32();
                long timeStart = 0;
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
                // Entries lie back to back, so the position after this entry is saved before
                // jumping to its data block and restored afterwards; without it the next entry
                // would be read from inside the data block.
                long saved = reader.BaseStream.Position;
                reader.BaseStream.Seek(dataOffset, System.IO.SeekOrigin.Begin);
                // The data block starts with two strings and ends with two ints that are read only
                // to move past them; only the time span and timestamp between them are kept.
                reader.ReadString();
                reader.ReadString();
                TimeSpan totalTime = TimeSpan.FromTicks(reader.ReadInt64());
                DateTime timestamp = new DateTime(reader.ReadInt64());
                reader.ReadInt32();
                reader.ReadInt32();
                reader.BaseStream.Seek(saved, System.IO.SeekOrigin.Begin);
                SnapshotHeader snapshot = new SnapshotHeader(this, label, description, snapshotNo, collection, timeStart, dataSize, totalTime, timestamp, finalizerStatus);
                snapshots[i] = snapshot;
            }
        }

        /// <summary>
        /// Writes the session file to FilePath, replacing what is there, in the layout that
        /// EnsureLoaded reads back.
        /// </summary>
        internal void Save()
        {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Create(filePath)))
            {
                WriteHeader(writer);
            }
        }

        /// <summary>
        /// Writes the layout ReadHeader reads, at the current internal version: the fixed header,
        /// one data block per snapshot, then the snapshot index whose offset the header holds.
        /// Hidden snapshots are left out, as in ToFileHeader. A kind the reader does not know is
        /// written as Undefined, which is what the reader would make of it.
        /// </summary>
        internal void WriteHeader(System.IO.BinaryWriter writer)
        {
            // Only visible snapshots are written, so the count and offsets below cover that
            // filtered list, not the whole array.
            SnapshotHeader[] written = GetSnapshots(false);
            isModified = false;
            writer.Write(1605480260);
            writer.Write(1121);
            writer.Write((int)flags);
            writer.Write(0);
            writer.Write(0);
            // The index offset is not known until the data blocks are written, so its spot is
            // remembered and a zero placeholder goes here for now.
            long indexOffsetPosition = writer.BaseStream.Position;
            writer.Write(0u);
            // These two ints keep the header the size that ReadHeader expects for versions 1030
            // and up.
            writer.Write(0);
            writer.Write(0);
            // Each data block's start is recorded so its index entry can point at it; positions
            // are stored as uint, which limits offsets to 4 GB.
            uint[] dataOffsets = new uint[written.Length];
            for (int i = 0; i < written.Length; i++)
            {
                dataOffsets[i] = (uint)writer.BaseStream.Position;
                writer.Write(written[i].Name ?? "");
                writer.Write(written[i].Comment ?? "");
                writer.Write(written[i].RuntimeOnSnapshot.Ticks);
                writer.Write(written[i].SnapshotTime.Ticks);
                // The two trailing ints of each data block are always zero.
                writer.Write(0);
                writer.Write(0);
            }
            // The index starts right after the last data block, with the number of entries first.
            uint indexOffset = (uint)writer.BaseStream.Position;
            writer.Write(written.Length);
            for (int i = 0; i < written.Length; i++)
            {
                SnapshotHeader snapshot = written[i];
                SnapshotCollection collection = snapshot.Collection;
                // Unlike the reader, this check has no default-value case, so any kind outside
                // these four is written as Undefined.
                if (collection != SnapshotCollection.FullGC
                    && collection != SnapshotCollection.Gen0GC
                    && collection != SnapshotCollection.None
                    && collection != SnapshotCollection.Peak)
                {
                    collection = SnapshotCollection.Undefined;
                }
                writer.Write(snapshot.Name ?? "");
                writer.Write(snapshot.Comment ?? "");
                writer.Write(snapshot.SnapshotNo);
                writer.Write(dataOffsets[i]);
                writer.Write(0u);
                writer.Write((int)collection);
                writer.Write(0u);
                // The fields follow the reader's order for version 1121: the snapshot size goes
                // where ReadSnapshotOffsets takes the data size, and the instance data size goes
                // in the slot read as the start time.
                writer.Write((int)snapshot.SnapshotSize);
                writer.Write((uint)snapshot.InstanceDataSize);
                writer.Write(snapshot.FinalizerInfo != null);
                if (snapshot.FinalizerInfo != null)
                {
                    writer.Write(snapshot.FinalizerInfo.FinalizersTimedOut);
                    writer.Write(snapshot.FinalizerInfo.SingleFinalizerTimedOut);
                }
            }
            // Back-patches the real index offset over the placeholder, then returns to the end so
            // the writer is left after all written content.
            writer.BaseStream.Seek(indexOffsetPosition, System.IO.SeekOrigin.Begin);
            writer.Write(indexOffset);
            writer.BaseStream.Seek(0, System.IO.SeekOrigin.End);
        }

        /// <summary>
        /// The serialized enum numbers Full and None the other way round (Full = 0, None = 2), so
        /// the members are mapped by name, both ways.
        /// </summary>
        private static GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking ToSerialized(InstanceTracking tracking)
        {
            // Any value other than Full or Limited is written as None.
            switch (tracking)
            {
                case InstanceTracking.Full:
                    return GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking.Full;
                case InstanceTracking.Limited:
                    return GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking.Limited;
                default:
                    return GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking.None;
            }
        }

        private static InstanceTracking FromSerialized(GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking tracking)
        {
            switch (tracking)
            {
                case GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking.Full:
                    return InstanceTracking.Full;
                case GaltaVan.NetMemProfiler.Core.Serialization.InstanceTracking.Limited:
                    return InstanceTracking.Limited;
                default:
                    return InstanceTracking.None;
            }
        }

        /// <summary>
        /// The first of baseName + extension, baseName1 + extension, ... that does not exist in
        /// the folder, which is created when missing. The file is created empty to reserve the
        /// name; when another session has created it first, the next number is taken.
        /// </summary>
        private static string CreateUniqueFileName(string folder, string baseName, string extension)
        {
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(folder);
            for (int i = 0; ; i++)
            {
                // Number 0 adds no suffix, so the names run ActiveSession.prfsession,
                // ActiveSession1.prfsession, ActiveSession2.prfsession and so on.
                string path = System.IO.Path.Combine(folder, baseName + (i == 0 ? "" : i.ToString()) + extension);
                try
                {
                    // CreateNew fails when the file exists, and the filter moves on only in that
                    // case; an IOException for any other reason, such as a denied folder, is
                    // passed on to the caller.
                    new System.IO.FileStream(path, System.IO.FileMode.CreateNew).Dispose();
                    return path;
                }
                catch (System.IO.IOException) when (System.IO.File.Exists(path))
                {
                }
            }
        }

        /// <summary>
        /// The path relative to the base folder (with ".." for each folder to go up). A path with
        /// no common root with the base is returned as it is.
        /// </summary>
        private static string GetRelativePath(string baseFolder, string path)
        {
            char[] separators = new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            string[] from = System.IO.Path.GetFullPath(baseFolder).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] to = System.IO.Path.GetFullPath(path).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            int common = 0;
            // The last segment of the target is never counted as shared, so a file name is always
            // kept in the result. Base C:\Data\Sessions\ and target C:\Data\Other\a.prfsession
            // share two segments, giving ..\Other\a.prfsession on Windows.
            while (common < from.Length && common < to.Length - 1 && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }
            // No shared leading segment, for example another drive, means no relative form exists,
            // so the path is returned unchanged rather than in its full form.
            if (common == 0)
            {
                return path;
            }
            List<string> parts = new List<string>();
            for (int i = common; i < from.Length; i++)
            {
                parts.Add("..");
            }
            for (int i = common; i < to.Length; i++)
            {
                parts.Add(to[i]);
            }
            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts.ToArray());
        }

        /// <summary>
        /// Resolves a relative path against the base folder; an absolute one is kept. A missing
        /// relative path stays missing.
        /// </summary>
        private static string GetAbsolutePath(string baseFolder, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return relativePath;
            }
            // Path.Combine returns relativePath alone when it is rooted, so a stored absolute path
            // comes back as a full path unchanged; a null base is taken as an empty string.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder ?? "", relativePath));
        }

        private static readonly ILogger logger = LoggerManager.GetLogger("GaltaVan.Profiler.SessionFileHeader");
        /// <summary>
        /// Compared with a file's version in ApplyHeader and written as the version in
        /// ToFileHeader.
        /// </summary>
        internal static readonly Version CurrentVersion = new Version(4, 6, 44);
    }
}
