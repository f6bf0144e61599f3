using Profiling;
using GaltaVan.Profiler.Remote;
using System;
using System.Collections.Generic;

namespace Profiling
{
    /// <summary>
    /// Remote data impl. Keeps track of client and server changes and sends changes between
    /// them using the message dispatcher.
    /// </summary>
    internal sealed class RemoteSessionServer : ProfilingSession
    {
        #region Session Sync Impl
        internal override bool IsEnabled
        {
            get { return false; }
        }

        internal override void DisposeSessions()
        {
            base.DisposeSessions();
            MessageDispatcher.Start(SessionHeaderBuilder.SessionSyncClear);
        }

        /// <summary>
        /// Packages pending snapshot changes and sends them to the client. The pending list is
        /// swapped for a fresh one under the sync lock, so snapshots reported during packaging go
        /// to the next package. Only one package may be built at a time; a second call throws
        /// instead of waiting.
        /// </summary>
        private void UpdateClientSessionSync(bool full)
        {
            List<SnapshotResult> changeList;
            lock (GetSyncLock())
            {
                if (newDataThreadActive)
                    throw new InvalidOperationException("Session sync upload data is already being generated.");

                newDataThreadActive = true;
                changeList = currentPerThreadData;
                currentPerThreadData = new List<SnapshotResult>();
            }

            try
            {
                SnapshotWriter changeInfo = null;
                SessionSyncStreamsInfo syncStreamsData = null;
                // Stream data is packaged only for a full sync; otherwise only counters and
                // header, state, settings, start and peak data are sent.
                if (full)
                {
                    SyncResult changeData = PackageChanges(changeList, CurrentState == SessionState.Active, ProgressMonitor.None);
                    syncStreamsData = changeData.syncData;
                    changeInfo = changeData.changeInfo;
                }

                SessionSyncData changes;
                int changeCount;
                lock (GetSyncLock())
                {
                    // The count is read under the lock together with the merge, so the package and
                    // the merged streams reflect the same change count.
                    changeCount = GetCurrentSyncChangeCount();
                    changes = PrepareSyncData(syncStreamsData, changeCount, lastSyncChangeCount);

                    if (syncStreamsData != null)
                        streamsInfo = streamsInfo.Merge(syncStreamsData);
                }

                MessageDispatcher.SyncChangesToClient(new SyncDataMessage(changes, changeInfo, null));
                
                // Advanced only after the send returns, so a failed send leaves these changes due
                // for the next package.
                lastSyncChangeCount = changeCount;
            }
            finally
            {
                // Reset even when packaging or sending throws, so later syncs are not blocked.
                // lastSyncChangeCount stays unchanged on failure, so the next package covers the
                // same changes again.
                newDataThreadActive = false;
            }
        }

        /// <summary>
        /// Builds a package of everything changed since fromChangeCount, with all merged stream
        /// info, for a client asking to catch up.
        /// </summary>
        internal SessionSyncData CreateSyncData(int fromChangeCount)
        {
            SessionSyncData changes;
            using (SessionLock clientSync = AcquireLock())
            {
                changes = PrepareSyncData(streamsInfo, GetCurrentSyncChangeCount(), fromChangeCount);
            }

            return changes;
        }

        /// <summary>
        /// Includes each part whose change count is at or after fromChangeCount. Example: with
        /// fromChangeCount 5, a header changed at count 5 is sent, one changed at count 4 is not.
        /// </summary>
        private SessionSyncData PrepareSyncData(SessionSyncStreamsInfo syncStreamInfo, int changeCount, int fromChangeCount)
        {
            lock (GetSyncLock())
            {
                var result = new SessionSyncData(TimestampClockTicksPerSecond, changeCount) {StreamsInfo = syncStreamInfo};

                if (HeaderChangeCount >= fromChangeCount)
                {
                    result.Header = SessionHeaderBuilder.GetHeaderData(null);
                    result.HeaderChangeCount = HeaderChangeCount;
                }
                if (StateInfoChangeCount >= fromChangeCount)
                {
                    result.StateInfo = CreateStateInfo();
                    result.StateInfoChangeCount = StateInfoChangeCount;
                }
                if (SettingsChangeCount >= fromChangeCount)
                {
                    result.Settings = Session.GetSettingsData();
                    result.SettingsChangeCount = SettingsChangeCount;
                }
                if (StartInfoChangeCount >= fromChangeCount)
                {
                    var startInfos = new List<GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo>();
                    foreach (ProfileProcessInfo profileProcess in profileProcesses)
                    {
                        startInfos.Add(profileProcess.ToStartInfo());
                    }
                    result.StartInfos = startInfos.ToArray();
                    result.StartInfoChangeCount = StartInfoChangeCount;
                }
                // Strictly greater, unlike the other parts: a peak change made exactly at
                // fromChangeCount is not resent.
                if (PeakSnapshotChangeCount > fromChangeCount)
                {
                    var peakSnaphots = new List<GaltaVan.Profiler.PeakSnapshotInfo>();

                    foreach (LeakTarget proc in GetAllProcesses())
                    {
                        var peakSnapshot = proc.PeakSnapshot;

                        // Processes without a peak snapshot are skipped, so the array may be
                        // shorter than the process list or empty.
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

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        protected override void OnBeforeCollect()
        {
        }

        protected override void OnSnapshotReady(SnapshotResult change, ProgressMonitor monitor)
        {
            currentPerThreadData.Add(change);
        }

        protected override void OnSnapshotsReady(SnapshotReference first, SnapshotReference second, ProgressMonitor monitor)
        {
        }

        protected override void OnFinishing(ProgressMonitor monitor)
        {
            UpdateClientSessionSync(true);
        }

        internal override void OnSessionAttached(StateChangedEventArgs args)
        {
            // The state count is bumped before the base handler runs, so the sync sent afterwards
            // includes the new state.
            StateInfoChangeCount = NextSyncChangeCount();

            base.OnSessionAttached(args);

            // Stream data is packaged only while the session is active.
            UpdateClientSessionSync(CurrentState == SessionState.Active);
        }

        protected override void OnPeakSnapshotTaken(EventArgs args)
        {
            PeakSnapshotChangeCount = NextSyncChangeCount();

            base.OnPeakSnapshotTaken(args);

            UpdateClientSessionSync(false);
        }

        internal override void OnStateAndHeaderChanged()
        {
            // One shared count marks state and header as changed in the same step.
            int changeCount = NextSyncChangeCount();
            StateInfoChangeCount = changeCount;
            HeaderChangeCount = changeCount;

            base.OnStateAndHeaderChanged();

            UpdateClientSessionSync(false);
        }

        internal override void UpdateSessions()
        {
            // Settings and start info share one count; no sync is sent here, so they go out with
            // the next package.
            int changeCount = NextSyncChangeCount();
            SettingsChangeCount = changeCount;
            StartInfoChangeCount = changeCount;

            base.UpdateSessions();
        }

        /// <summary>
        /// Only marks the header; it is sent with the next package.
        /// </summary>
        internal override void OnHeaderChanged()
        {
            HeaderChangeCount = NextSyncChangeCount();
        }

        private SessionStateInfo CreateStateInfo()
        {
            return new SessionStateInfo()
            {
                State = (GaltaVan.NetMemProfiler.Core.Serialization.ActiveSessionState)CurrentState,
                StopMessage = stopMessage,
                StopReason = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilerStopReason)stopReason
            };
        }

        #endregion
        private static Logger RemoteSessionImplLogCategory { get; set; }

        static RemoteSessionServer()
        {
            RemoteSessionImplLogCategory = LoggerFactory.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }
    }
}
