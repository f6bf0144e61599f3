/*
 * Loads, holds and writes the settings and snapshot list of a profiler session file. A
 * ProfilerSession is built in one of three ways: empty for a new run, from a store and file name,
 * or from a SessionFileHeader through ApplyHeader. ToFileHeader turns it back into a header.
 * ReadHeader and ReadSnapshotHeaderIndex parse a binary session file directly. The snapshot array
 * is kept in timestamp order by InsertSnapshot, and FindSnapshotBefore and LastAddedSnapshot rely
 * on that order. Per-stream versions fall back to the session's internal version when a stream has
 * no entry of its own. SessionEntry is a read-only pairing of a SessionSource with a MemberEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace App.Analysis
{
    /// <summary>
    /// Immutable pair of a source and a member handle; the fields are set only by the internal
    /// constructor and exposed read-only.
    /// </summary>
    public struct SessionEntry
    {
        private SessionSource source;
        private MemberEntry handle;

        internal SessionEntry(SessionSource source, MemberEntry handle)
        {
            this.source = source;
            this.handle = handle;
        }

        public MemberEntry Handle
        {
            get { return handle; }
        }

        public SessionSource Source
        {
            get { return source; }
        }
    }

    /// <summary>
    /// Represents a profiler session file.
    /// </summary>
    public sealed class ProfilerSession : IEquatable<ProfilerSession>
    {
        public event EventHandler Changed;

        static readonly RuntimeTypeKey logger = RuntimeTypeKeyFactory.Create("GaltaVan.Profiler.SessionFileHeader");

        private const int PROFILER_VERSION = 1121;

        /// <summary>
        /// Store the session was loaded through; only the store-based constructors set it, so it is
        /// null for sessions created for a new run.
        /// </summary>
        private SessionStore store;
        private string mFileName;
        internal static readonly Version CurrentVersion = new Version(4, 6, 44);
        private System.Version mVersion;
        /// <summary>
        /// Version used to read streams; GetStreamVersion returns it for any stream without its own
        /// entry.
        /// </summary>
        private int mInternalVersion;
        /// <summary>
        /// Version the file was first written with. Unlike mInternalVersion, CopyFrom and
        /// ToFileHeader carry it over unchanged.
        /// </summary>
        private int mOriginalInternalVersion;
        /// <summary>
        /// Holds per-stream versions. ToFileHeader writes out only the entries that differ from
        /// PROFILER_VERSION.
        /// </summary>
        private Dictionary<String, int> mStreamVersions = new Dictionary<String, int>();
        private SessionFlags mBinDetailsFlags;
        private bool mWin64;
        private bool mDisposeTrackerEnabled;
        private bool mCollectRealTime;
        private bool mTrackHeapUtilization;
        private bool mResourceTrackerEnabled;
        private bool mIsAttached;
        private ThreadTrackingMode mThreadTrackingMode;
        private InstanceTrackingMode mInstanceTrackingMode;
        private bool mCallStacksEnabled;
        private ProfiledTarget mTarget;

        private Snapshot[] mSnapshots;
        private int mLastTimeStamp;
        private bool mHasInstanceAddress;
        /// <summary>
        /// Save reads the file only while this is false. All constructors except the
        /// store-and-file-name one set it to true.
        /// </summary>
        private bool saved;
        private string mAbsoluteProjectPath;
        private string mRelativeProjectPath;
        private bool mTemporary;
        private bool mIsInMemory;

        #region Constructors

        /// <summary>
        /// Sets only the store and file name; saved stays false, so the first Save call reads the
        /// session from that file.
        /// </summary>
        internal ProfilerSession(SessionStore store, string fileName)
        {
            this.store = store;
            this.mFileName = fileName;
        }


        /// <summary>
        /// Picks the file name first: a unique name in a temporary folder for an active session,
        /// otherwise a name from Path.GetTempFileName, which also creates an empty file there. The
        /// file at that name is then deleted, so the session starts with no data on disk.
        /// </summary>
        internal ProfilerSession(KeyIndex target, bool temporary, bool inMemory)
        {
            mStreamVersions = new Dictionary<string, int>();
            mTarget = target as ProfiledTarget;

            if (temporary)
            {
                mFileName = SessionPaths.CreateUniqueFileName(Path.Combine(Path.GetTempPath(), "MemProfiler"), "ActiveSession", ".prfsession");
            }

            if (mFileName == null)
            {
                mFileName = Path.GetTempFileName();
            }
            mTemporary = temporary;
            mIsInMemory = true;
            mVersion = CurrentVersion;
            mInternalVersion = PROFILER_VERSION;
            this.mOriginalInternalVersion = PROFILER_VERSION;
            // Allocation stack traces are always requested for a new session; inMemory only adds
            // the in-memory storage flag on top.
            mBinDetailsFlags = SessionFlags.RetrieveAllocationStacktrace;
            if (inMemory)
            {
                mBinDetailsFlags |= SessionFlags.StoreAllocationsInMemory;
            }

            if (temporary)
            {
                // Temporary and non-temporary sessions delete their file through different
                // helpers.
                SessionOpener.DeleteFile(mFileName);
            }
            else
            {
                SessionWriter.DeleteProfilingFile(mFileName);
            }
            mSnapshots = new Snapshot[0];
            this.saved = true;
        }

        /// <summary>
        /// mFileName is still null when ApplyHeader runs, so ApplyHeader always resolves the
        /// session file path from the header's paths.
        /// </summary>
        internal ProfilerSession(SessionStore store, SessionFileHeader header, string directoryPath)
        {
            this.store = store;
            this.ApplyHeader(header, directoryPath);
            this.saved = true;
        }

        /// <summary>
        /// When not yet marked saved, opens mFileName with a SessionReader and has it read into
        /// this session, then sets the flag so later calls do nothing. If reading throws, the flag
        /// stays false.
        /// </summary>
        internal void Save()
        {
            if (!this.saved)
            {
                using (SessionReader reader = SessionReader.Create(this.mFileName))
                {
                    reader.ReadSession(this);
                }
                this.saved = true;
            }
        }

        /// <summary>
        /// Copies the tracking settings, flags and project paths, but not the file name, target,
        /// stream versions or snapshots; the snapshot list starts empty. The internal version is
        /// reset to PROFILER_VERSION, while the original internal version comes from the source.
        /// </summary>
        internal void CopyFrom(ProfilerSession s)
        {
            mInternalVersion = PROFILER_VERSION;
            this.mOriginalInternalVersion = s.mOriginalInternalVersion;
            this.mBinDetailsFlags = s.GetFlags();
            this.mAbsoluteProjectPath = s.mAbsoluteProjectPath;
            this.mThreadTrackingMode = s.mThreadTrackingMode;
            this.mHasInstanceAddress = s.mHasInstanceAddress;
            this.mCallStacksEnabled = s.mCallStacksEnabled;
            this.mCollectRealTime = s.mCollectRealTime;
            this.mDisposeTrackerEnabled = s.mDisposeTrackerEnabled;
            this.mInstanceTrackingMode = s.mInstanceTrackingMode;
            this.mIsAttached = s.mIsAttached;
            this.mRelativeProjectPath = s.mRelativeProjectPath;
            this.mResourceTrackerEnabled = s.mResourceTrackerEnabled;
            this.mTrackHeapUtilization = s.mTrackHeapUtilization;
            this.mWin64 = s.mWin64;
            this.mSnapshots = new Snapshot[0];
            this.saved = true;
        }

        internal SessionFileHeader ToFileHeader(string directoryPath)
        {
            string absolutePath = this.mFileName;
            string relativePath;
            // With a directory, the stored relative path is computed against it, and a trailing
            // backslash is appended first so the directory counts as a folder. With a null or
            // empty directory, the full file name is stored as the relative path too.
            if (!String.IsNullOrEmpty(directoryPath))
            {
                if (!directoryPath.EndsWith("\\"))
                    directoryPath += "\\";

                relativePath = SessionPaths.GetRelativePath(directoryPath, absolutePath);
            }
            else
            {
                relativePath = this.mFileName;
            }

            List<StreamVersion> streamVersions = new List<StreamVersion>();
            foreach (KeyValuePair<String, int> kv in mStreamVersions)
            {
                // Skipping streams at PROFILER_VERSION stays lossless. The header's
                // InternalVersion is written as PROFILER_VERSION, and after ApplyHeader,
                // GetStreamVersion falls back to that value for any missing stream.
                if (kv.Value != PROFILER_VERSION)
                {
                    streamVersions.Add(new StreamVersion() { StreamName = kv.Key, Version = kv.Value });
                }
            }

            List<SnapshotHeader> snapHeaders = new List<SnapshotHeader>();
            foreach (Snapshot s in this.GetAllSnapshots())
            {
                // Snapshots still importing are left out, so a header written mid-import lists
                // only the finished ones.
                if (s.Status != SnapshotState.Importing)
                {
                    snapHeaders.Add(s.CreateHeader());
                }
            }

            SessionFileHeader retval = new SessionFileHeader()
            {
                AbsolutePath = absolutePath,
                RelativePath = relativePath,
                Version = CurrentVersion.ToString(),
                InternalVersion = PROFILER_VERSION,
                OriginalInternalVersion = this.mOriginalInternalVersion,
                StreamVersions = streamVersions.Count > 0 ? streamVersions.ToArray() : null,
                SnapshotHeaders = snapHeaders.ToArray(),
                DisposeTrackerEnabled = this.mDisposeTrackerEnabled,
                CollectRealTime = mCollectRealTime,
                TrackHeapUtilization = this.mTrackHeapUtilization,
                ResourceTrackerEnabled = this.mResourceTrackerEnabled,
                IsAttached = this.mIsAttached,
                Is64Bit = this.mWin64,
                AppDomainThreadTracking = (AppDomainThreadTracking)mThreadTrackingMode,
                InstanceTracking = (InstanceTracking)mInstanceTrackingMode,
                CallStacksEnabled = this.mCallStacksEnabled,
                Flags = (int)mBinDetailsFlags,
                HasInstanceAddress = mHasInstanceAddress,
                AbsoluteProjectPath = this.mAbsoluteProjectPath,
                RelativeProjectPath = this.mRelativeProjectPath,
            };

            return retval;
        }

        /// <summary>
        /// Rejects a header whose Version is newer than CurrentVersion, using System.Version
        /// component comparison. A null Version becomes 0.0 and always passes. It then replaces
        /// every setting, the stream versions and the whole snapshot array with the header's
        /// contents.
        /// </summary>
        internal void ApplyHeader(SessionFileHeader header, string directoryPath)
        {
            Version version = header.Version != null ? new Version(header.Version) : new Version();
            if (version > CurrentVersion)
            {
                throw new IOException(
                    String.Format("The session file has been created by a more recent version of the profiler. You will need at least version {0} of .NET Memory Profiler to open this file.", version));
            }

            this.mVersion = version;
            this.mBinDetailsFlags = (SessionFlags)header.Flags;

            // The file path is resolved only when none is set yet, so a session that already has a
            // file name keeps it.
            if (String.IsNullOrEmpty(this.mFileName))
            {
                // Prefer the relative path, in case the files have been moved.
                string absolutePath = header.AbsolutePath;
                string relativePath = header.RelativePath;
                // The relative path is resolved against directoryPath. The absolute path replaces
                // it only if the resolved file is missing and the absolute file exists; if neither
                // exists, the resolved relative path is kept.
                string relativeFullPath = SessionPaths.GetAbsolutePath(directoryPath, relativePath);
                // Fallback to the absolute path
                if (!File.Exists(relativeFullPath) && File.Exists(absolutePath))
                    relativeFullPath = absolutePath;

                this.mFileName = relativeFullPath;
            }

            this.mVersion = header.Version != null ? new Version(header.Version) : new Version();
            this.mInternalVersion = header.InternalVersion;
            // Files without an original version use the internal version.
            this.mOriginalInternalVersion = header.OriginalInternalVersion != 0 ?
                header.OriginalInternalVersion : header.InternalVersion;

            // A fresh dictionary is created so stream versions from an earlier header cannot
            // remain.
            this.mStreamVersions = new Dictionary<string, int>();
            if (header.StreamVersions != null)
            {
                foreach (StreamVersion kv in header.StreamVersions)
                {
                    mStreamVersions[kv.StreamName] = kv.Version;
                }
            }

            this.mWin64 = header.Is64Bit;
            this.mDisposeTrackerEnabled = header.DisposeTrackerEnabled;
            mCollectRealTime = header.CollectRealTime;
            this.mTrackHeapUtilization = header.TrackHeapUtilization;
            this.mResourceTrackerEnabled = header.ResourceTrackerEnabled;
            this.mIsAttached = header.IsAttached;
            this.mThreadTrackingMode = (ThreadTrackingMode)header.AppDomainThreadTracking;
            this.mInstanceTrackingMode = (InstanceTrackingMode)header.InstanceTracking;
            this.mCallStacksEnabled = header.CallStacksEnabled;
            mHasInstanceAddress = header.HasInstanceAddress;
            this.mAbsoluteProjectPath = header.AbsoluteProjectPath;
            this.mRelativeProjectPath = header.RelativeProjectPath;

            // A null SnapshotHeaders array yields an empty snapshot array. Otherwise each header
            // becomes a Snapshot in the same order.
            int count = header.SnapshotHeaders != null ? header.SnapshotHeaders.Length : 0;
            this.mSnapshots = new Snapshot[count];
            for (int i = 0; i < count; i++)
            {
                this.mSnapshots[i] = new Snapshot(this, header.SnapshotHeaders[i]);
            }
        }

        #endregion Constructors

        #region Properties

        internal SessionStore GetStore()
        {
            return store;
        }

        public bool IsLive
        {
            get { return mIsInMemory; }
        }

        internal bool IsActiveSession()
        {
            return mTemporary;
        }

        public bool CollectRealTime
        {
            get { return mCollectRealTime; }
            internal set { mCollectRealTime = value; }
        }

        public bool TrackHeapUtilization
        {
            get { return mTrackHeapUtilization; }
            internal set { mTrackHeapUtilization = value; }
        }

        public bool DisposeTrackerEnabled
        {
            get { return mDisposeTrackerEnabled; }
            internal set { mDisposeTrackerEnabled = value; }
        }

        public bool ResourceTrackerEnabled
        {
            get { return mResourceTrackerEnabled; }
            internal set { mResourceTrackerEnabled = value; }
        }

        public bool CallStacksEnabled
        {
            get { return mCallStacksEnabled; }
            internal set { mCallStacksEnabled = value; }
        }

        public InstanceTrackingMode InstanceTracking
        {
            get { return mInstanceTrackingMode; }
            internal set { mInstanceTrackingMode = value; }
        }

        public ThreadTrackingMode AppDomainThreadTracking
        {
            get { return mThreadTrackingMode; }
            internal set { mThreadTrackingMode = value; }
        }

        /// <summary>
        /// True for exactly the two modes that include per-AppDomain tracking.
        /// </summary>
        public bool IsAppDomainTracked
        {
            get
            {
                return mThreadTrackingMode == ThreadTrackingMode.PerAppDomain || mThreadTrackingMode == ThreadTrackingMode.PerAppDomainAndThread;
            }
        }

        public bool IsAttached
        {
            get { return mIsAttached; }
            internal set { mIsAttached = value; }
        }

        public bool HasInstanceAddress
        {
            get { return mHasInstanceAddress; }
            internal set { mHasInstanceAddress = value; }
        }

        public bool Is64Bit
        {
            get { return mWin64; }
            internal set { mWin64 = value; }
        }

        internal void SetAbsoluteProjectPath(string path)
        {
            mAbsoluteProjectPath = path;
        }

        internal void SetRelativeProjectPath(string path)
        {
            mRelativeProjectPath = path;
        }

        public ProfiledTarget Target
        {
            get { return mTarget; }
        }

        public string FilePath
        {
            get
            {
                return mFileName;
            }
        }

        /// <summary>
        /// A live session is named after its target's process, with the machine name in parentheses
        /// when the target has a machine. Otherwise the session file name without its extension is
        /// used.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (mIsInMemory)
                {
                    KeyIndex target = mTarget;
                    if (target.Machine != null)
                    {
                        return string.Format("{0} ({1})", target.ProcessName, target.Machine.Name);
                    }
                    else
                    {
                        return target.ProcessName;
                    }
                }
                else
                    return Path.GetFileNameWithoutExtension(mFileName);
            }
        }

        /// <summary>
        /// Includes snapshots that are still importing.
        /// </summary>
        public Snapshot[] GetAllSnapshots()
        {
            return GetSnapshots(true);
        }

        /// <summary>
        /// Gets an array of snapshots that can be displayed to the client side. Snapshots
        /// that are currently being imported are not included.
        /// </summary>
        /// <param name="includePending">
        /// <c>true</c> if snapshots that are currently being imported should be included,
        /// <c>false</c> if they should be excluded.
        /// </param>
        /// <returns>The list of available snapshot.</returns>
        public Snapshot[] GetSnapshots(bool includePending)
        {
            // Builds a new array, so callers can change the result without affecting the session.
            List<Snapshot> snapshots = new List<Snapshot>();
            for (int i = 0; i < mSnapshots.Length; i++)
            {
                if (includePending || mSnapshots[i].Status != SnapshotState.Importing)
                    snapshots.Add(mSnapshots[i]);
            }
            return snapshots.ToArray();
        }

        /// <summary>
        /// Returns the session's own array, importing snapshots included, rather than a filtered
        /// copy.
        /// </summary>
        internal Snapshot[] GetSnapshotArray()
        {
            return mSnapshots;
        }

        /// <summary>
        /// Matches with the == operator and removes only the first match. Returns false when the
        /// snapshot is not in the list.
        /// </summary>
        internal bool RemoveSnapshot(Snapshot snapshot)
        {
            for (int i = 0; i < mSnapshots.Length; i++)
            {
                if (mSnapshots[i] == snapshot)
                {
                    CollectionHelpers.DeleteAtIndex(ref mSnapshots, i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches with Equals, unlike RemoveSnapshot, and returns the first matching index or -1.
        /// </summary>
        internal int IndexOfSnapshot(Snapshot snapshot)
        {
            for (int i = 0; i < mSnapshots.Length; i++)
            {
                if (mSnapshots[i].Equals(snapshot))
                    return i;
            }

            return -1;
        }

        public bool ContainsSnapshot(Snapshot snapshot)
        {
            int index = IndexOfSnapshot(snapshot);
            return index >= 0;
        }

        /// <summary>
        /// Returns a new, empty SessionFilter on every call.
        /// </summary>
        public SessionFilter Options
        {
            get
            {
                return new SessionFilter();
            }
        }

        internal int GetOriginalInternalVersion()
        {
            return mOriginalInternalVersion;
        }

        internal SessionFlags GetFlags()
        {
            return mBinDetailsFlags;
        }

        /// <summary>
        /// Two sessions are equal when SessionPaths.EqualFileNames accepts their file names; a null
        /// argument is never equal.
        /// </summary>
        public bool Equals(ProfilerSession other)
        {
            return other != null && SessionPaths.EqualFileNames(other.mFileName, mFileName);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProfilerSession);
        }

        /// <summary>
        /// Hashes the lower-cased file name, so names differing only in letter case get the same
        /// hash. This stays consistent with Equals as long as EqualFileNames treats such names as
        /// equal. A null name hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (mFileName != null)
                return mFileName.ToLowerInvariant().GetHashCode();
            else
                return 0;
        }

        /// <summary>
        /// Inserts before the first snapshot whose timestamp is equal or greater, keeping the array
        /// ordered. For timestamps 10, 20, 30, a new 20 gets index 1, ahead of the existing 20. A
        /// new 40 goes at the end.
        /// </summary>
        internal void InsertSnapshot(Snapshot snapshot)
        {
            int idx = 0;
            for (int i = 0; i < mSnapshots.Length; i++)
            {
                if (mSnapshots[i].TimeStamp >= snapshot.TimeStamp)
                    break;
                idx = i + 1;
            }

            mSnapshots = CollectionHelpers.InsertAtIndex(mSnapshots, idx, snapshot);
            // Records the inserted snapshot's timestamp even when it was inserted before later
            // ones.
            mLastTimeStamp = snapshot.TimeStamp;
        }


        /// <summary>
        /// Checks whether a session file can be opened.
        /// </summary>
        /// <param name="store">The session store used to load the session.</param>
        /// <param name="fileName">The name of the session file.</param>
        /// <returns><c>true</c> if the file could be opened, otherwise <c>false</c>.</returns>
        public static bool TryOpen(SessionStore store, string fileName)
        {
            // Loads through the store's session manager and calls Save so the file is actually
            // read. Any failure returns false, except a thread abort, which is rethrown so the
            // abort is not swallowed.
            try
            {
                ProfilerSession s = store.GetSessionManager().LoadSession(fileName);
                s.Save();

                return true;
            }
            catch (Exception e)
            {
                if (ExceptionFilter.IsThreadAbort(e))
                    throw;
            }
            return false;
        }

        /// <summary>
        /// Returns the last snapshot whose timestamp is strictly below the given one, relying on
        /// ascending order. For timestamps 10, 20, 30, an argument of 25 gives the snapshot at 20,
        /// and 10 gives Snapshot.Empty.
        /// </summary>
        internal Snapshot FindSnapshotBefore(int timeStamp)
        {
            Snapshot retval = Snapshot.Empty;
            foreach (Snapshot s in mSnapshots)
            {
                if (s.TimeStamp >= timeStamp)
                    break;
                retval = s;
            }
            return retval;
        }

        /// <summary>
        /// The last added snapshot, <c>Snapshot.Empty</c> if there are no snapshots.
        /// </summary>
        public Snapshot LastAddedSnapshot
        {
            get
            {
                if (mSnapshots.Length > 0)
                {
                    // Because InsertSnapshot keeps timestamp order, this is the snapshot with the
                    // greatest timestamp.
                    return mSnapshots[mSnapshots.Length - 1];
                }
                return Snapshot.Empty;
            }
        }


        /// <summary>
        /// Returns the stream's own version if one was set or read; otherwise returns the session's
        /// internal version.
        /// </summary>
        internal int GetStreamVersion(string streamName)
        {
            int retval;
            if (mStreamVersions.TryGetValue(streamName, out retval))
                return retval;

            return mInternalVersion;
        }

        internal void SetStreamVersion(string streamName, int version)
        {
            mStreamVersions[streamName] = version;
        }

        /// <summary>
        /// Only two leading tag values are accepted; any other value throws "Invalid file format".
        /// The fields after the tag are read in a fixed order, and some are read only to skip them.
        /// Files from version 855 and from 1030 on carry one extra int each before the snapshot
        /// index.
        /// </summary>
        internal void ReadHeader(BinaryReader reader)
        {
            uint val = reader.ReadUInt32();
            switch (val)
            {
                case 1605480260:
                case 2048035004:
                    mInternalVersion = reader.ReadInt32();
                    if (mInternalVersion > PROFILER_VERSION)
                    {
                        // Turns the too-new internal version into a major.minor text for the error
                        // message. For example, 1299 gives major 5. Then 1299 % 256 is 19, and 19
                        // / 16 is 1. The low nibble is 3, so minor becomes 1 * 10 + 3 = 13, giving
                        // "5.13".
                        int major = mInternalVersion / 256;
                        int minor = mInternalVersion % 256 / 16;
                        if ((mInternalVersion & 0x0f) != 0)
                            minor = minor * 10 + (mInternalVersion & 0x0f);
                        throw new IOException(String.Format(
                           "The session file has been created by a more recent version of the profiler. You will need at least version {0}.{1} of .NET Memory Profiler to open this file.", major, minor));
                    }
                    else
                    {
                        // A file read this way has no separate original version, so the internal
                        // version serves as the original.
                        this.mOriginalInternalVersion = mInternalVersion;
                        mBinDetailsFlags = (SessionFlags)reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt32();
                        uint snapshotIndexOffset = reader.ReadUInt32();
                        if (mInternalVersion >= 855)
                        {
                            reader.ReadInt32();
                        }
                        if (mInternalVersion >= 1030)
                        {
                            reader.ReadInt32();
                        }

                        ReadSnapshotHeaderIndex(reader, snapshotIndexOffset, mInternalVersion);
                    }
                    break;

                default:
                    throw new IOException("Invalid file format");

            }
        }

        private void ReadSnapshotHeaderIndex(System.IO.BinaryReader reader, uint snapshotIndexOffset, int internalVersion)
        {
            // First go to the start of the block, so we can skip any possibly added info by a possibly newer version
            reader.BaseStream.Seek(snapshotIndexOffset, SeekOrigin.Begin);

            // The count read here sizes the array and replaces any earlier snapshots. Each entry's
            // layout depends on internalVersion, so every version check below must stay in step
            // with the writer.
            int count = reader.ReadInt32();
            mSnapshots = new Snapshot[count];

            for (int idx = 0; idx < count; idx++)
            {
                string path = reader.ReadString();
                string name = reader.ReadString();

                int timeStamp = (int)reader.ReadInt32();


                uint snapshotOffset = (uint)reader.ReadUInt32();

                // Not used
                reader.ReadUInt32();

                SnapshotState options = SnapshotState.Default;
                // From version 857 on, the next int is read as a snapshot state. If it is none of
                // the five recognized states, the reader steps back 4 bytes and treats those bytes
                // as the next field, using Default.
                if (internalVersion >= 857)
                {
                    options = (SnapshotState)reader.ReadInt32();
                    if (options != SnapshotState.AbsoluteProfiling && options != SnapshotState.RelativeProfiling &&
                        options != SnapshotState.SnapshotReference && options != SnapshotState.StandardGC && options != SnapshotState.ResourceProfilingNormal)
                    {
                        // Wrong guess about content, restore
                        options = SnapshotState.Default;
                        reader.BaseStream.Seek(-4, SeekOrigin.Current);
                    }
                }

                if (internalVersion >= 656)
                {
                    // Not used
                    reader.ReadUInt32();
                }

                int totalMem = reader.ReadInt32();
                long allocations = 0;
                if (internalVersion >= 592)
                    allocations = reader.ReadUInt32();

                SnapshotOptions resourceDetailsCounters = null;

                if (internalVersion >= 1032)
                {
                    // From version 1032 on, a flag tells whether two more booleans follow; without
                    // it the counters stay null.
                    bool hasCounters = reader.ReadBoolean();
                    if (hasCounters)
                    {
                        bool includesDictionaries = reader.ReadBoolean();
                        bool includesStrings = reader.ReadBoolean();
                        resourceDetailsCounters = new SnapshotOptions(includesDictionaries, includesStrings);
                    }
                }

                TimeSpan runTime;
                DateTime dateTime;
                // Saves the index position before jumping to the snapshot's own block. The seek
                // back afterwards lets the next index entry be read from where this one ended.
                long returnCount = reader.BaseStream.Position;
                reader.BaseStream.Seek(snapshotOffset, SeekOrigin.Begin);

                string fileName = reader.ReadString();
                string typeName = reader.ReadString();
                // Run time and date are stored as tick counts in the snapshot's block, after two
                // strings.
                runTime = TimeSpan.FromTicks(reader.ReadInt64());
                dateTime = new DateTime(reader.ReadInt64());
                reader.ReadInt32();
                reader.ReadInt32();
                reader.BaseStream.Seek(returnCount, SeekOrigin.Begin);
                Snapshot snapshot = new Snapshot(this, path, name, timeStamp, options, allocations, totalMem, runTime, dateTime, resourceDetailsCounters);
                mSnapshots[idx] = snapshot;
            }
        }

        #endregion Properties
    }

    /// <summary>
    /// Has no members; ProfilerSession.Options returns a new instance of it.
    /// </summary>
    public class SessionFilter
    {
    }
}
