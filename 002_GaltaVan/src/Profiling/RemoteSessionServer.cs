/*
 * Tracks the changes of a profiler session that a remote client follows, and turns them into sync
 * packages. Each change draws a number from one shared counter under the sync lock and records it
 * as the stamp of the part it touches: header, state, settings, start infos or peak snapshots.
 * Snapshot results from the base engine are queued, and a full sync packages them as named
 * streams. The engine hook overrides set these stamps and then call UpdateClientSessionSync, which
 * builds a package of each part stamped at or after the previous package's count and raises
 * SyncDataGenerated outside the lock. CreateSyncData builds the same kind of package from any
 * count, with every stream merged so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Remote.Server
{
    /// <summary>
    /// Remote data impl. The session engine of a session that a remote client runs: it keeps
    /// track of the changes of the session (header, state, settings, start infos, peak snapshots
    /// and snapshot streams), each stamped with a sync change count, and raises SyncDataGenerated
    /// with each package of changes so that the client can be told.
    /// </summary>
    internal sealed class RemoteSessionImpl : ProfilerSessionImpl
    {
        /// <summary>
        /// Guards the change counter, the pending snapshot list, the merged streams and the peak
        /// snapshots. Monitor locks are reentrant, so the nested locks taken through GetSyncLock
        /// inside a lock already held do not deadlock.
        /// </summary>
        private readonly object syncLock = new object();
        private readonly SessionId sessionId;
        private readonly SnapshotList snapshots;
        /// <summary>
        /// Local time at construction, which CreateHeaderData sends as the session start time in
        /// round-trip ("o") format.
        /// </summary>
        private readonly DateTime startTime = DateTime.Now;
        /// <summary>
        /// Holds only the latest peak snapshot per process, because a newer one for the same
        /// process replaces the older one.
        /// </summary>
        private readonly Dictionary<SessionProcessId, PeakSnapshotInfo> peakSnapshots = new Dictionary<SessionProcessId, PeakSnapshotInfo>();
        /// <summary>
        /// Snapshots collected since the last full sync. UpdateClientSessionSync swaps in a new
        /// list rather than clearing this one, so the package being built keeps its own list.
        /// </summary>
        private List<SnapshotResult> currentPerThreadData = new List<SnapshotResult>();
        /// <summary>
        /// All streams sent so far, merged package by package, so that CreateSyncData can hand a
        /// late client every stream.
        /// </summary>
        private SessionSyncStreamsInfo streamsInfo = new SessionSyncStreamsInfo(0);
        /// <summary>
        /// Set while UpdateClientSessionSync builds a package; a second call that sees it set
        /// throws.
        /// </summary>
        private bool newDataThreadActive;
        /// <summary>
        /// Counter behind every stamp. It only grows, and the first change gets 1.
        /// </summary>
        private int syncChangeCount;
        /// <summary>
        /// Change count of the last package raised, used as the lower bound of the next package. It
        /// starts at 0, so the first package includes every part stamped so far.
        /// </summary>
        private int lastSyncChangeCount;

        internal RemoteSessionImpl(SessionId sessionId, ProfileProcessStartInfo[] startInfos, SessionSettings settings)
            : this(sessionId, startInfos, settings, new SnapshotList())
        {
        }

        private RemoteSessionImpl(SessionId sessionId, ProfileProcessStartInfo[] startInfos, SessionSettings settings, SnapshotList snapshots)
            : base(startInfos, settings, snapshots)
        {
            this.sessionId = sessionId;
            this.snapshots = snapshots;
            // Everything the session holds at creation is a change the client has not seen yet.
            int changeCount = NextSyncChangeCount();
            HeaderChangeCount = changeCount;
            StateInfoChangeCount = changeCount;
            SettingsChangeCount = changeCount;
            StartInfoChangeCount = changeCount;
            // Settings edits restamp the settings and the start infos; OnClose removes this
            // handler.
            settings.SettingsChanged += new EventHandler(this.OnSettingsChanged);
        }

        /// <summary>
        /// Raised with each package of changes (also while the engine runs an operation).
        /// </summary>
        internal event EventHandler<SessionSyncDataEventArgs> SyncDataGenerated;

        internal SessionId SessionId
        {
            get { return this.sessionId; }
        }

        #region Session Sync Impl
        private int HeaderChangeCount { get; set; }

        private int StateInfoChangeCount { get; set; }

        private int SettingsChangeCount { get; set; }

        private int StartInfoChangeCount { get; set; }

        private int PeakSnapshotChangeCount { get; set; }

        private object GetSyncLock()
        {
            return this.syncLock;
        }

        private int NextSyncChangeCount()
        {
            lock (GetSyncLock())
            {
                // Pre-increment, so after the first call both syncChangeCount and the result are
                // 1.
                return ++this.syncChangeCount;
            }
        }

        private int GetCurrentSyncChangeCount()
        {
            lock (GetSyncLock())
            {
                return this.syncChangeCount;
            }
        }

        internal override void OnClose()
        {
            // A fresh delegate over the same target and method compares equal, so this removes the
            // handler added in the constructor.
            Settings.SettingsChanged -= new EventHandler(this.OnSettingsChanged);
            base.OnClose();
        }

        /// <summary>
        /// Packages pending snapshot changes and sends them to the client. For a full sync the
        /// pending list is swapped for a fresh one under the sync lock, so snapshots reported
        /// during packaging go to the next package; otherwise they stay pending. Only one package may be built at a time; a second call throws
        /// instead of waiting.
        /// </summary>
        private void UpdateClientSessionSync(bool full)
        {
            List<SnapshotResult> changeList;
            lock (GetSyncLock())
            {
                // The flag is checked and set inside one lock, so two threads cannot both start a
                // package.
                if (newDataThreadActive)
                    throw new InvalidOperationException("Session sync upload data is already being generated.");

                newDataThreadActive = true;
                // Only a full sync takes the pending snapshots; a partial sync leaves them queued
                // for the next full one.
                changeList = full ? currentPerThreadData : null;
                if (full)
                    currentPerThreadData = new List<SnapshotResult>();
            }

            try
            {
                SessionSyncStreamsInfo syncStreamsData = null;
                if (full)
                {
                    // Runs outside the lock, and PackageChanges draws its own change count for the
                    // streams.
                    syncStreamsData = PackageChanges(changeList);
                }

                SessionSyncData changes;
                int changeCount;
                lock (GetSyncLock())
                {
                    // Read after PackageChanges, so the package count covers the stream stamp just
                    // drawn.
                    changeCount = GetCurrentSyncChangeCount();
                    // With the last package at 5, a state restamped 7 goes in, while a header
                    // stamped 3 stays out.
                    changes = PrepareSyncData(syncStreamsData, changeCount, lastSyncChangeCount);

                    // The merge happens in the same lock as PrepareSyncData, so CreateSyncData
                    // sees either both steps or neither.
                    if (syncStreamsData != null)
                        streamsInfo = streamsInfo.Merge(syncStreamsData);
                }

                // Raised outside the lock, so handlers sending the package do not hold up threads
                // that stamp changes.
                OnSyncDataGenerated(new SessionSyncDataEventArgs(changes));
                
                // Set only after the handlers return. If one throws, the next package starts from
                // the old count and sends these changes again.
                lastSyncChangeCount = changeCount;
            }
            finally
            {
                // Cleared even when packaging or a handler throws, so later syncs are not blocked.
                newDataThreadActive = false;
            }
        }

        private void OnSyncDataGenerated(SessionSyncDataEventArgs args)
        {
            // Copied to a local, so a handler removed on another thread between the check and the
            // call cannot cause a call through null.
            EventHandler<SessionSyncDataEventArgs> handler = SyncDataGenerated;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// One stream per process snapshot, grouped by snapshot number and stamped with a new
        /// change count; null when no snapshot is pending.
        /// </summary>
        private SessionSyncStreamsInfo PackageChanges(List<SnapshotResult> changeList)
        {
            // An empty list yields null, so the package gets no StreamsInfo and nothing is merged.
            if (changeList.Count == 0)
                return null;

            var result = new SessionSyncStreamsInfo(NextSyncChangeCount());
            foreach (SnapshotResult snapshot in changeList)
            {
                // Stream names use the process id in invariant digits, so process 42 gives
                // "Process42". Each result adds its own stream under its snapshot number.
                result.AddSnapshotStream(snapshot.SnapshotNo, "Process" + snapshot.ProcessId.ToValue().ToString(CultureInfo.InvariantCulture), false);
            }
            return result;
        }

        /// <summary>
        /// Builds a package from any given change count without touching lastSyncChangeCount or the
        /// pending list. It carries every stream merged so far, not only new ones.
        /// </summary>
        internal SessionSyncData CreateSyncData(int fromChangeCount)
        {
            SessionSyncData changes;
            lock (GetSyncLock())
            {
                changes = PrepareSyncData(streamsInfo, GetCurrentSyncChangeCount(), fromChangeCount);
            }

            return changes;
        }

        private SessionSyncData PrepareSyncData(SessionSyncStreamsInfo syncStreamInfo, int changeCount, int fromChangeCount)
        {
            lock (GetSyncLock())
            {
                var result = new SessionSyncData(this.sessionId, changeCount) {StreamsInfo = syncStreamInfo};

                // Header, state, settings and start infos go in when their stamp is at or above
                // fromChangeCount, so a part stamped exactly at the previous package's count is
                // sent again.
                if (HeaderChangeCount >= fromChangeCount)
                {
                    result.Header = CreateHeaderData();
                    result.HeaderChangeCount = HeaderChangeCount;
                }
                if (StateInfoChangeCount >= fromChangeCount)
                {
                    result.StateInfo = CreateStateInfo();
                    result.StateInfoChangeCount = StateInfoChangeCount;
                }
                if (SettingsChangeCount >= fromChangeCount)
                {
                    result.Settings = Settings.ToSerializable();
                    result.SettingsChangeCount = SettingsChangeCount;
                }
                if (StartInfoChangeCount >= fromChangeCount)
                {
                    var startInfos = new List<GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo>();
                    foreach (ProfileProcessStartInfo profileProcess in StartInfos)
                    {
                        startInfos.Add(profileProcess.ToSerialized());
                    }
                    result.StartInfos = startInfos.ToArray();
                    result.StartInfoChangeCount = StartInfoChangeCount;
                }
                // Peak snapshots need a stamp strictly above fromChangeCount. While the stamp is
                // still 0, they stay out even of a package built from 0.
                if (PeakSnapshotChangeCount > fromChangeCount)
                {
                    var peakSnaphots = new List<GaltaVan.Profiler.PeakSnapshotInfo>();

                    foreach (PeakSnapshotInfo peakSnapshot in peakSnapshots.Values)
                    {
                        if (peakSnapshot != null)
                        {
                            peakSnaphots.Add(peakSnapshot);
                        }
                    }
                    result.PeakSnapshots = peakSnaphots.ToArray();
                    result.PeakSnapshotChangeCount = PeakSnapshotChangeCount;
                }

                return result;
            }
        }

        protected override void OnBeginPeakSnapshot()
        {
        }

        protected override void AddSnapshot(SnapshotResult change, TaskProgress monitor)
        {
            lock (GetSyncLock())
            {
                // Queued under the lock because UpdateClientSessionSync swaps this list under the
                // same lock.
                currentPerThreadData.Add(change);
            }
            base.AddSnapshot(change, monitor);
            // The header lists the snapshots, so each snapshot changes it.
            OnHeaderChanged();
        }

        protected override void UpdateSnapshot(SnapshotReference first, SnapshotReference second, TaskProgress monitor)
        {
            base.UpdateSnapshot(first, second, monitor);
        }

        protected override void OnEndPeakSnapshot(TaskProgress monitor)
        {
            // The only hook here that always asks for a full sync, which packages every snapshot
            // queued by AddSnapshot.
            UpdateClientSessionSync(true);
        }

        protected override void OnProcessesChanged(EventArgs args)
        {
            // Stamped before calling the base, so the package built below includes the state info.
            StateInfoChangeCount = NextSyncChangeCount();

            base.OnProcessesChanged(args);

            // Streams are packaged only while the session runs. Otherwise the queued snapshots
            // wait, and only the stamped parts go out.
            UpdateClientSessionSync(State == ActiveSessionState.Running);
        }

        protected override void OnPeakSnapshotCollected(EventArgs args)
        {
            PeakSnapshotEventArgs peakArgs = args as PeakSnapshotEventArgs;
            if (peakArgs == null)
            {
                // The end of a peak snapshot collection; its snapshots went out with
                // OnEndPeakSnapshot.
                base.OnPeakSnapshotCollected(args);
                return;
            }

            lock (GetSyncLock())
            {
                peakSnapshots[peakArgs.PeakSnapshot.ProcessId] = peakArgs.PeakSnapshot;
                // The stamp is drawn in the same lock as the store, so a package never sees the
                // new count without the new snapshot.
                PeakSnapshotChangeCount = NextSyncChangeCount();
            }

            base.OnPeakSnapshotCollected(args);

            // A partial sync, so the peak snapshot goes out while the queued snapshots stay
            // pending.
            UpdateClientSessionSync(false);
        }

        protected override void OnStateChanged(SessionStateEventArgs args)
        {
            // State and header share one stamp, so both go into the same package.
            int changeCount = NextSyncChangeCount();
            StateInfoChangeCount = changeCount;
            HeaderChangeCount = changeCount;

            base.OnStateChanged(args);

            UpdateClientSessionSync(false);
        }

        private void OnSettingsChanged(object sender, EventArgs args)
        {
            // No package is raised here. The new stamps go out with the next package or the next
            // CreateSyncData call.
            int changeCount = NextSyncChangeCount();
            SettingsChangeCount = changeCount;
            StartInfoChangeCount = changeCount;
        }

        private void OnHeaderChanged()
        {
            HeaderChangeCount = NextSyncChangeCount();
        }

        private SessionStateInfo CreateStateInfo()
        {
            // The enums are converted by numeric value.
            return new SessionStateInfo()
            {
                State = (GaltaVan.NetMemProfiler.Core.Serialization.ActiveSessionState)State,
                StopMessage = StopMessage,
                StopReason = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilerStopReason)StopReason
            };
        }

        /// <summary>
        /// The session file header as the client keeps it: the session's id and start time, and
        /// one snapshot header per collected snapshot number.
        /// </summary>
        private GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader CreateHeaderData()
        {
            var snapshotHeaders = new List<GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader>();
            var snapshotNos = new HashSet<int>();
            // GetSnapshots returns a copy, so this loop runs without holding the list's lock.
            foreach (SnapshotResult snapshot in this.snapshots.GetSnapshots())
            {
                // HashSet.Add returns false for a number already seen, so the first result with
                // each snapshot number supplies the name, collection and time.
                if (snapshotNos.Add(snapshot.SnapshotNo))
                {
                    snapshotHeaders.Add(new GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader
                    {
                        Name = snapshot.Name,
                        SnapshotNo = snapshot.SnapshotNo,
                        // Both enums have the same members and numbers.
                        SnapshotCollection = (GaltaVan.NetMemProfiler.Core.Serialization.SnapshotCollection)snapshot.Collection,
                        SnapshotTime = snapshot.Time.ToString("o", CultureInfo.InvariantCulture)
                    });
                }
            }

            return new GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader
            {
                SessionId = this.sessionId.ToString(),
                SessionStartTime = this.startTime.ToString("o", CultureInfo.InvariantCulture),
                SnapshotHeaders = snapshotHeaders.ToArray()
            };
        }

        #endregion
        private static ILogger RemoteSessionImplLogCategory { get; set; }

        static RemoteSessionImpl()
        {
            RemoteSessionImplLogCategory = LoggerManager.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }

        /// <summary>
        /// Keeps the snapshots the engine collects for the session's header.
        /// </summary>
        private sealed class SnapshotList : ISessionSnapshotManager
        {
            private readonly List<SnapshotResult> snapshots = new List<SnapshotResult>();

            internal SnapshotResult[] GetSnapshots()
            {
                // Locks the private list itself, so only these members contend for this lock.
                lock (this.snapshots)
                {
                    return this.snapshots.ToArray();
                }
            }

            public void Reset()
            {
                lock (this.snapshots)
                {
                    this.snapshots.Clear();
                }
            }

            public void Add(SnapshotResult snapshot, TaskProgress progress)
            {
                lock (this.snapshots)
                {
                    this.snapshots.Add(snapshot);
                }
            }

            public void Update(SnapshotReference snapshot, SnapshotReference baseSnapshot, TaskProgress progress)
            {
            }
        }
    }

    /// <summary>
    /// A package of session changes (see RemoteSessionImpl.SyncDataGenerated).
    /// </summary>
    internal sealed class SessionSyncDataEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one package to the SyncDataGenerated handlers.
        /// </summary>
        internal SessionSyncDataEventArgs(SessionSyncData syncData)
        {
            this.SyncData = syncData;
        }

        internal SessionSyncData SyncData { get; private set; }
    }
}
