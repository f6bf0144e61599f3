/*
 * Holds the settings and snapshot list of one profiling session stored in a file, and moves them
 * between memory and the file formats. A session is built in one of four ways: from a path and
 * loaded lazily by EnsureLoaded, created fresh for a profiler context with its own new file,
 * copied with CopyFrom, or filled from a SessionFileHeader. CreateFileHeader and ApplyHeader carry
 * the same fields in opposite directions, and ReadLegacyHeader parses the older binary layout.
 * Snapshots are kept in an array ordered by Q, which FindSnapshotAt relies on, and two sessions
 * are equal when PathHelper.r accepts their file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Definitions
{
	public sealed partial class ProfilerSession : IEquatable<ProfilerSession>
	{
		/// <summary>
		/// Only records the path; isLoaded stays false, so nothing is read until EnsureLoaded runs.
		/// </summary>
		internal ProfilerSession(ProfilerInstance profiler, string filePath)
		{
			this.profiler = profiler;
			this.filePath = filePath;
			this.streamVersions = new Dictionary<string, int>();
		}

		/// <summary>
		/// Starts a new, already loaded session with no snapshots. The context is kept only when it
		/// is a ProfilerSource; otherwise Source returns null.
		/// </summary>
		internal ProfilerSession(ProfilerContext context, bool isActiveSession, bool addFlag)
		{
			this.streamVersions = new Dictionary<string, int>();
			this.cga = (context as ProfilerSource);
			if (isActiveSession)
			{
				this.filePath = PathHelper.v(Path.Combine(Path.GetTempPath(), "MemProfiler"), "ActiveSession", ".prfsession");
			}
			// Every non-active session reaches this with a null path, as does an active one if
			// PathHelper.v gave null, and a fresh temporary file is then used.
			if (this.filePath == null)
			{
				this.filePath = Path.GetTempFileName();
			}
			this.isActiveSession = isActiveSession;
			this.isOpen = true;
			this.version = ProfilerSession.currentVersion;
			this.internalVersion = 1121;
			this.originalInternalVersion = this.internalVersion;
			this.flags = SessionFlags.e;
			if (addFlag)
			{
				this.flags |= SessionFlags.g;
			}
			if (isActiveSession)
			{
				SessionFileCreator.S(this.filePath);
			}
			else
			{
				StreamFileCreator.m(this.filePath);
			}
			this.snapshots = new SnapshotInfo[0];
			this.isLoaded = true;
		}

		internal void CopyFrom(ProfilerSession other)
		{
			// The copy is marked with internal version 1121 while keeping the other session's
			// original version, so GetOriginalInternalVersion still reports the source value. The
			// file path is not copied, and the snapshot list starts empty.
			this.internalVersion = 1121;
			this.originalInternalVersion = other.originalInternalVersion;
			this.flags = other.GetFlags();
			this.absoluteProjectPath = other.absoluteProjectPath;
			this.appDomainThreadTracking = other.appDomainThreadTracking;
			this.hasInstanceAddress = other.hasInstanceAddress;
			this.callStacksEnabled = other.callStacksEnabled;
			this.collectRealTime = other.collectRealTime;
			this.disposeTrackerEnabled = other.disposeTrackerEnabled;
			this.instanceTracking = other.instanceTracking;
			this.isAttached = other.isAttached;
			this.relativeProjectPath = other.relativeProjectPath;
			this.resourceTrackerEnabled = other.resourceTrackerEnabled;
			this.trackHeapUtilization = other.trackHeapUtilization;
			this.is64Bit = other.is64Bit;
			this.snapshots = new SnapshotInfo[0];
			this.isLoaded = true;
		}

		internal void EnsureLoaded()
		{
			// Reads the file only once. If the reader throws, isLoaded stays false and the next
			// call tries again.
			if (!this.isLoaded)
			{
				using (SessionReader reader = SessionReader.J(this.filePath))
				{
					reader.R(this);
				}
				this.isLoaded = true;
			}
		}

		public bool IsOpen
		{
			get
			{
				return this.isOpen;
			}
		}

		internal ProfilerInstance GetProfiler()
		{
			return this.profiler;
		}

		internal bool IsActiveSession()
		{
			return this.isActiveSession;
		}

		public bool CollectRealTime
		{
			get
			{
				return this.collectRealTime;
			}
			internal set
			{
				this.collectRealTime = value;
			}
		}

		public bool TrackHeapUtilization
		{
			get
			{
				return this.trackHeapUtilization;
			}
			internal set
			{
				this.trackHeapUtilization = value;
			}
		}

		public bool DisposeTrackerEnabled
		{
			get
			{
				return this.disposeTrackerEnabled;
			}
			internal set
			{
				this.disposeTrackerEnabled = value;
			}
		}

		public bool ResourceTrackerEnabled
		{
			get
			{
				return this.resourceTrackerEnabled;
			}
			internal set
			{
				this.resourceTrackerEnabled = value;
			}
		}

		public bool CallStacksEnabled
		{
			get
			{
				return this.callStacksEnabled;
			}
			internal set
			{
				this.callStacksEnabled = value;
			}
		}

		public Rank InstanceTracking
		{
			get
			{
				return this.instanceTracking;
			}
			internal set
			{
				this.instanceTracking = value;
			}
		}

		public Band AppDomainThreadTracking
		{
			get
			{
				return this.appDomainThreadTracking;
			}
			internal set
			{
				this.appDomainThreadTracking = value;
			}
		}

		public bool HasThreadTracking
		{
			get
			{
				// True only for Band.Value2 and Band.Value1; any other value means no thread
				// tracking.
				return this.appDomainThreadTracking == Band.Value2 || this.appDomainThreadTracking == Band.Value1;
			}
		}

		public bool IsAttached
		{
			get
			{
				return this.isAttached;
			}
			internal set
			{
				this.isAttached = value;
			}
		}

		public bool HasInstanceAddress
		{
			get
			{
				return this.hasInstanceAddress;
			}
			internal set
			{
				this.hasInstanceAddress = value;
			}
		}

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

		internal void SetAbsoluteProjectPath(string path)
		{
			this.absoluteProjectPath = path;
		}

		internal void SetRelativeProjectPath(string path)
		{
			this.relativeProjectPath = path;
		}

		public ProfilerSource Source
		{
			get
			{
				return this.cga;
			}
		}

		internal void RaiseChanged(EventArgs e)
		{
			((ProfilerContext)this.cga).F().N.H(this.SessionChanged, this, EventArgs.Empty);
		}

		public event EventHandler SessionChanged;

		/// <summary>
		/// filePath is still null here, so ApplyHeader resolves it from the header paths and
		/// basePath.
		/// </summary>
		internal ProfilerSession(ProfilerInstance profiler, SessionFileHeader header, string basePath)
		{
			this.streamVersions = new Dictionary<string, int>();
			this.profiler = profiler;
			this.ApplyHeader(header, basePath);
			this.isLoaded = true;
		}

		internal SessionFileHeader CreateFileHeader(string baseDirectory)
		{
			string absolutePath = this.filePath;
			string relativePath;
			// A base directory without a trailing backslash gets one before the relative path is
			// computed, so a folder Sessions becomes Sessions\. With no base directory, the
			// absolute path is stored as the relative path as well.
			if (!string.IsNullOrEmpty(baseDirectory))
			{
				if (!baseDirectory.EndsWith("\\"))
				{
					baseDirectory += "\\";
				}
				relativePath = PathHelper.l(baseDirectory, absolutePath);
			} else {
				relativePath = this.filePath;
			}
			List<StreamVersion> streamVersionList = new List<StreamVersion>();
			foreach (KeyValuePair<string, int> keyValuePair in this.streamVersions)
			{
				// Streams still at 1121 are left out because GetStreamVersion falls back to the
				// internal version for a missing name. When no stream differs, the header gets
				// null instead of an empty array.
				if (keyValuePair.Value != 1121)
				{
					streamVersionList.Add(new StreamVersion
					{
						StreamName = keyValuePair.Key,
						Version = keyValuePair.Value
					});
				}
			}
			List<SnapshotHeader> snapshotHeaders = new List<SnapshotHeader>();
			// GetSnapshots returns every snapshot, so the Weekday.Value6 filter is applied here;
			// those snapshots are not written to the header.
			SnapshotInfo[] snapshotArray = this.GetSnapshots();
			foreach (SnapshotInfo snapshot in snapshotArray)
			{
				if (snapshot.n != Weekday.Value6)
				{
					snapshotHeaders.Add(snapshot.i());
				}
			}
			SessionFileHeader sessionFileHeader = new SessionFileHeader();
			string versionString = ProfilerSession.currentVersion.ToString();
			sessionFileHeader.AbsolutePath = absolutePath;
			sessionFileHeader.RelativePath = relativePath;
			sessionFileHeader.Version = versionString;
			// Always written as 1121, whatever internalVersion the session was loaded with.
			sessionFileHeader.InternalVersion = 1121;
			sessionFileHeader.OriginalInternalVersion = this.originalInternalVersion;
			sessionFileHeader.StreamVersions = ((streamVersionList.Count > 0) ? streamVersionList.ToArray() : null);
			sessionFileHeader.SnapshotHeaders = snapshotHeaders.ToArray();
			sessionFileHeader.DisposeTrackerEnabled = this.disposeTrackerEnabled;
			sessionFileHeader.CollectRealTime = this.collectRealTime;
			sessionFileHeader.TrackHeapUtilization = this.trackHeapUtilization;
			sessionFileHeader.ResourceTrackerEnabled = this.resourceTrackerEnabled;
			sessionFileHeader.IsAttached = this.isAttached;
			sessionFileHeader.Is64Bit = this.is64Bit;
			sessionFileHeader.AppDomainThreadTracking = (AppDomainThreadTracking)this.appDomainThreadTracking;
			sessionFileHeader.InstanceTracking = (InstanceTracking)this.instanceTracking;
			sessionFileHeader.CallStacksEnabled = this.callStacksEnabled;
			sessionFileHeader.Flags = (int)this.flags;
			sessionFileHeader.HasInstanceAddress = this.hasInstanceAddress;
			sessionFileHeader.AbsoluteProjectPath = this.absoluteProjectPath;
			sessionFileHeader.RelativeProjectPath = this.relativeProjectPath;
			return sessionFileHeader;
		}

		internal void ApplyHeader(SessionFileHeader header, string basePath)
		{
			// A missing version string becomes Version 0.0, which never exceeds currentVersion, so
			// headers without a version are accepted.
			Version headerVersion = (header.Version != null) ? new Version(header.Version) : new Version();
			if (headerVersion > ProfilerSession.currentVersion)
			{
				throw new IOException(string.Format("The session file has been created by a more recent version of the profiler. You will need at least version {0} of .NET Memory Profiler to open this file.", headerVersion));
			}
			this.version = headerVersion;
			this.flags = (SessionFlags)header.Flags;
			// Only a session without a path takes one from the header. The relative path resolved
			// under basePath wins; the absolute path is used only when the relative one is missing
			// on disk and the absolute one exists. If neither exists, the relative result is kept.
			if (string.IsNullOrEmpty(this.filePath))
			{
				string absolutePath = header.AbsolutePath;
				string relativePath = header.RelativePath;
				string resolvedPath = PathHelper.H(basePath, relativePath);
				if (!File.Exists(resolvedPath) && File.Exists(absolutePath))
				{
					resolvedPath = absolutePath;
				}
				this.filePath = resolvedPath;
			}
			this.version = ((header.Version != null) ? new Version(header.Version) : new Version());
			this.internalVersion = header.InternalVersion;
			// Zero marks a header without this value, so the internal version is then also used as
			// the original.
			if (header.OriginalInternalVersion != 0)
			{
				this.originalInternalVersion = header.OriginalInternalVersion;
			} else {
				this.originalInternalVersion = header.InternalVersion;
			}
			// Replaced rather than merged; a stream name listed twice keeps the later version.
			this.streamVersions = new Dictionary<string, int>();
			if (header.StreamVersions != null)
			{
				StreamVersion[] versions = header.StreamVersions;
				for (int i = 0; i < versions.Length; i++)
				{
					StreamVersion streamVersion = versions[i];
					this.streamVersions[streamVersion.StreamName] = streamVersion.Version;
				}
			}
			this.is64Bit = header.Is64Bit;
			this.disposeTrackerEnabled = header.DisposeTrackerEnabled;
			this.collectRealTime = header.CollectRealTime;
			this.trackHeapUtilization = header.TrackHeapUtilization;
			this.resourceTrackerEnabled = header.ResourceTrackerEnabled;
			this.isAttached = header.IsAttached;
			this.appDomainThreadTracking = (Band)header.AppDomainThreadTracking;
			this.instanceTracking = (Rank)header.InstanceTracking;
			this.callStacksEnabled = header.CallStacksEnabled;
			this.hasInstanceAddress = header.HasInstanceAddress;
			this.absoluteProjectPath = header.AbsoluteProjectPath;
			this.relativeProjectPath = header.RelativeProjectPath;
			// A null snapshot list yields an empty array, so the loops over snapshots need no null
			// check.
			int count = ((header.SnapshotHeaders != null) ? header.SnapshotHeaders.Length : 0);
			this.snapshots = new SnapshotInfo[count];
			for (int i = 0; i < count; i++)
			{
				this.snapshots[i] = new SnapshotInfo(this, header.SnapshotHeaders[i]);
			}
		}

		public string FilePath
		{
			get
			{
				return this.filePath;
			}
		}

		public string Description { get; }

		public SnapshotInfo[] GetSnapshots()
		{
			// Builds a fresh array with every snapshot, so callers can change it without touching
			// the session's own array.
			return this.GetSnapshotsFiltered(true);
		}

		public SnapshotInfo[] GetSnapshotsFiltered(bool includeAll)
		{
			List<SnapshotInfo> list = new List<SnapshotInfo>();
			// With includeAll false, snapshots whose n equals Weekday.Value6 are skipped.
			for (int i = 0; i < this.snapshots.Length; i++)
			{
				if (includeAll || this.snapshots[i].n != Weekday.Value6)
				{
					list.Add(this.snapshots[i]);
				}
			}
			return list.ToArray();
		}

		internal SnapshotInfo[] GetSnapshotArray()
		{
			// Returns the internal array itself, not a copy, so writes through it change the
			// session.
			return this.snapshots;
		}

		internal bool RemoveSnapshot(SnapshotInfo snapshot)
		{
			// Compares by reference and acts on the first hit only; returns false if the snapshot
			// is absent.
			for (int i = 0; i < this.snapshots.Length; i++)
			{
				if (this.snapshots[i] == snapshot)
				{
					ArrayUtil.E<SnapshotInfo>(ref this.snapshots, i);
					return true;
				}
			}
			return false;
		}

		internal int IndexOfSnapshot(SnapshotInfo snapshot)
		{
			for (int i = 0; i < this.snapshots.Length; i++)
			{
				// Uses Equals, unlike the reference test in RemoveSnapshot, so an equal but
				// distinct SnapshotInfo is found; -1 means absent.
				if (this.snapshots[i].Equals(snapshot))
				{
					return i;
				}
			}
			return -1;
		}

		public bool ContainsSnapshot(SnapshotInfo snapshot)
		{
			int index = this.IndexOfSnapshot(snapshot);
			return index >= 0;
		}

		public SessionOptions Options
		{
			get
			{
				// A new SessionOptions is created on every read and holds no link to this session.
				return new SessionOptions();
			}
		}

		internal int GetOriginalInternalVersion()
		{
			return this.originalInternalVersion;
		}

		internal SessionFlags GetFlags()
		{
			return this.flags;
		}

		public bool Equals(ProfilerSession other)
		{
			return other != null && PathHelper.r(other.filePath, this.filePath);
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as ProfilerSession);
		}

		public override int GetHashCode()
		{
			// A null path hashes to 0. Otherwise the lower-cased path is hashed, so paths
			// differing only in letter case hash alike.
			if (this.filePath == null)
			{
				return 0;
			}
			return this.filePath.ToLowerInvariant().GetHashCode();
		}

		internal void InsertSnapshot(SnapshotInfo snapshot)
		{
			int index = 0;
			// Uses the index of the first snapshot whose Q is at least the new one's, which keeps
			// the array ascending by Q and places the new snapshot before equal values. For
			// example, with Q values 1, 3 and 5, a new Q of 3 gives index 1, and a new Q of 7
			// gives index 3, the end.
			for (int i = 0; i < this.snapshots.Length; i++)
			{
				if (this.snapshots[i].Q >= snapshot.Q)
				{
					break;
				}
				index = i + 1;
			}
			this.snapshots = ArrayUtil.ca<SnapshotInfo>(this.snapshots, index, snapshot);
			// Takes the inserted Q even when it is smaller than existing ones.
			this.lastSnapshotId = snapshot.Q;
		}

		public static bool TryOpen(ProfilerInstance profiler, string path)
		{
			// Returns true only when the session was obtained and loaded. Exceptions for which
			// ExceptionHelper.r returns true are rethrown; all others end in false.
			try
			{
				ProfilerSession session = profiler.g().h(path);
				session.EnsureLoaded();
				return true;
			}
			catch (Exception ex)
			{
				if (ExceptionHelper.r(ex))
				{
					throw;
				}
			}
			return false;
		}

		internal SnapshotInfo FindSnapshotAt(int position)
		{
			// Returns the last snapshot whose Q is below position, or SnapshotInfo.chm if there is
			// none. With Q values 2, 5 and 9, position 6 gives the snapshot with Q 5. The early
			// break depends on the ascending order kept by InsertSnapshot.
			SnapshotInfo result = SnapshotInfo.chm;
			SnapshotInfo[] array = this.snapshots;
			for (int i = 0; i < array.Length; i++)
			{
				SnapshotInfo snapshot = array[i];
				if (snapshot.Q >= position)
				{
					break;
				}
				result = snapshot;
			}
			return result;
		}

		public SnapshotInfo LastSnapshot
		{
			get
			{
				// An empty session returns SnapshotInfo.chm instead of null.
				if (this.snapshots.Length > 0)
				{
					return this.snapshots[this.snapshots.Length - 1];
				}
				return SnapshotInfo.chm;
			}
		}

		internal int GetStreamVersion(string streamName)
		{
			int result;
			// A stream without its own entry reports the session's internal version.
			if (this.streamVersions.TryGetValue(streamName, out result))
			{
				return result;
			}
			return this.internalVersion;
		}

		internal void SetStreamVersion(string streamName, int version)
		{
			this.streamVersions[streamName] = version;
		}

		internal void ReadLegacyHeader(BinaryReader reader)
		{
			// Two signature values are accepted; any other throws IOException before anything else
			// is read.
			int signature = reader.ReadInt32();
			if (signature != 1605480260)
			{
				if (signature != 2048035004)
				{
					throw new IOException("Invalid file format");
				}
			}
			this.internalVersion = reader.ReadInt32();
			// A newer file is rejected with a version built from the number: dividing by 256 gives
			// the major part, bits 4 to 7 the minor, and nonzero low four bits are appended as a
			// further digit. For example, 1153 gives 4 and 8, and its low bits of 1 make the minor
			// 81, so the message says 4.81.
			if (this.internalVersion > 1121)
			{
				int majorVersion = this.internalVersion / 256;
				int minorVersion = this.internalVersion % 256 / 16;
				if ((this.internalVersion & 15) != 0)
				{
					minorVersion = minorVersion * 10 + (this.internalVersion & 15);
				}
				throw new IOException(string.Format("The session file has been created by a more recent version of the profiler. You will need at least version {0}.{1} of .NET Memory Profiler to open this file.", majorVersion, minorVersion));
			}
			this.originalInternalVersion = this.internalVersion;
			this.flags = (SessionFlags)reader.ReadInt32();
			// Two values are read and discarded before the offset of the snapshot table, which
			// ReadLegacySnapshots seeks to directly.
			reader.ReadInt32();
			reader.ReadInt32();
			uint snapshotTableOffset = reader.ReadUInt32();
			// Fields present from these versions on are read past without being kept.
			if (this.internalVersion >= 855)
			{
				reader.ReadInt32();
			}
			if (this.internalVersion >= 1030)
			{
				reader.ReadInt32();
			}
			this.ReadLegacySnapshots(reader, snapshotTableOffset, this.internalVersion);
		}

		private void ReadLegacySnapshots(BinaryReader reader, uint offset, int fileVersion)
		{
			// The table holds a count followed by one entry per snapshot, and fileVersion decides
			// which fields each entry has.
			reader.BaseStream.Seek((long)((ulong)offset), SeekOrigin.Begin);
			int count = reader.ReadInt32();
			this.snapshots = new SnapshotInfo[count];
			for (int i = 0; i < count; i++)
			{
				string name = reader.ReadString();
				string type = reader.ReadString();
				int gdiObjectCount = reader.ReadInt32();
				uint pos = reader.ReadUInt32();
				reader.ReadUInt32();
				Weekday state = Weekday.Value0;
				// From version 857 on, a state value may follow. If it is not one of the accepted
				// values, state falls back to Weekday.Value0 and the stream steps back four bytes
				// so those bytes are read as the next field.
				if (fileVersion >= 857)
				{
					state = (Weekday)reader.ReadInt32();
					if (state != Weekday.Value2 && state != Weekday.Value3 && state != Weekday.Value1 && (int)state != 0 && state != Weekday.Value4)
					{
						state = Weekday.Value0;
						reader.BaseStream.Seek(-4L, SeekOrigin.Current);
					}
				}
				if (fileVersion >= 656)
				{
					reader.ReadUInt32();
				}
				int processId = reader.ReadInt32();
				long callStacksPos = 0L;
				if (fileVersion >= 592)
				{
					callStacksPos = (long)((ulong)reader.ReadUInt32());
				}
				SnapshotFlags snapshotFlags = null;
				// SnapshotFlags stays null unless the file is version 1032 or later and its
				// leading boolean is true, in which case two more booleans follow.
				if (fileVersion >= 1032 && reader.ReadBoolean())
				{
					bool recordDependentHandleInfo = reader.ReadBoolean();
					bool inlineManagedStructs = reader.ReadBoolean();
					snapshotFlags = new SnapshotFlags(recordDependentHandleInfo, inlineManagedStructs);
				}
				// The elapsed time and date are stored at the snapshot's own offset pos. The table
				// position is saved and restored afterwards so the next entry is read from the
				// right place.
				long position = reader.BaseStream.Position;
				reader.BaseStream.Seek((long)((ulong)pos), SeekOrigin.Begin);
				// At that offset, two strings are skipped before the time values, and two integers
				// after them.
				reader.ReadString();
				reader.ReadString();
				TimeSpan elapsed = TimeSpan.FromTicks(reader.ReadInt64());
				DateTime dateTime = new DateTime(reader.ReadInt64());
				reader.ReadInt32();
				reader.ReadInt32();
				reader.BaseStream.Seek(position, SeekOrigin.Begin);
				SnapshotInfo snapshot = new SnapshotInfo(this, name, type, gdiObjectCount, state, callStacksPos, (long)processId, elapsed, dateTime, snapshotFlags);
				this.snapshots[i] = snapshot;
			}
		}

		/// <summary>
		/// Compared with header versions in ApplyHeader and written into every header by
		/// CreateFileHeader.
		/// </summary>
		internal static readonly Version currentVersion = new Version(4, 6, 44);

		private ProfilerInstance profiler;

		private string filePath;

		private Version version;

		private int internalVersion;

		private int originalInternalVersion;

		private SessionFlags flags;

		/// <summary>
		/// Assigned by the other constructors, CopyFrom, ApplyHeader and the legacy reader; the
		/// path-only constructor leaves it unset.
		/// </summary>
		private SnapshotInfo[] snapshots;

		/// <summary>
		/// Holds the Q of the most recently inserted snapshot.
		/// </summary>
		private int lastSnapshotId;

		private bool isOpen;

		private bool isActiveSession;

		/// <summary>
		/// False only for a session built from a path, until EnsureLoaded has read its file.
		/// </summary>
		private bool isLoaded;

		private bool collectRealTime;

		private bool disposeTrackerEnabled;

		private bool trackHeapUtilization;

		private bool resourceTrackerEnabled;

		private Band appDomainThreadTracking;

		private bool isAttached;

		private bool is64Bit;

		private bool hasInstanceAddress;

		private Rank instanceTracking;

		private bool callStacksEnabled;

		private string absoluteProjectPath;

		private string relativeProjectPath;

		/// <summary>
		/// Version overrides keyed by stream name; GetStreamVersion falls back to internalVersion
		/// for names not listed.
		/// </summary>
		private Dictionary<string, int> streamVersions;
	}
}
