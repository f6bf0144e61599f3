/*
 * Keeps a change counter for each part of a remote profiling session (header, state, settings,
 * start infos, peak snapshots) and sends the parts that changed as a SessionChangedNotification on
 * remoteNotifications. Each lifecycle override stamps a part with GetNextDataChangeCount and
 * usually then calls SendSyncUpload. OnSnapshotCreated queues call trees, which SendSyncUpload
 * takes and, when uploading, turns into stream info that is merged into
 * accumulatedSyncStreamsInfo. syncUploadChangeCount is the threshold for the next upload, and
 * CreateSyncData lets a caller supply its own threshold instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization.V2;

namespace ProfilerClient
{
    internal sealed partial class RemoteSessionImpl : MemorySnapshotSession
    {
        private static readonly GaltaVan.Diagnostics.IDiagnosticsTrace logger = TypeRegistry.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");

        internal override bool IsEnabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The generatingSyncUploadData flag rejects a second upload started while one is still in
        /// progress. The slow PrepareCallTrees step runs outside SyncRoot.
        /// </summary>
        private void SendSyncUpload(bool doUpload)
        {
            List<CallTree> newCallTrees;

            lock (this.SyncRoot)
            {
                if (this.generatingSyncUploadData)
                {
                    throw new System.InvalidOperationException("Session sync upload data is already being generated.");
                }

                this.generatingSyncUploadData = true;

                // The queue is swapped for a new list under the lock, so call trees added during
                // preparation wait for the next upload instead of being lost or sent twice.
                newCallTrees = this.newCallTrees;
                this.newCallTrees = new List<CallTree>();
            }

            try
            {

                SessionSyncStreamsInfo streamsInfo = null;
                CallTreeDiffList call2 = null;
                // When doUpload is false, streamsInfo and call2 stay null, so the notification
                // carries only the changed session parts.
                if (doUpload)
                {
                    var newCallTreeData = PrepareCallTrees(newCallTrees,
                         this.activeState == ItemState.Running, PeakSessionImpl.LeakKind.Normal);
                    streamsInfo = newCallTreeData.SyncStreamsInfo;
                    call2 = newCallTreeData.DiffedCallTrees;
                }

                int nextDataChangeCount;
                SessionSyncData callTreeSyncData;
                lock (this.SyncRoot)
                {
                    // This count becomes the new threshold. It is read under the same lock that
                    // builds the data, so both see the same counters.
                    nextDataChangeCount = this.DataChangeCount;
                    // For example, with syncUploadChangeCount 5, headerChangeCount 7 and
                    // settingsChangeCount 3, the header is included and the settings are left out.
                    callTreeSyncData = PrepareCallTreeSyncData(streamsInfo, nextDataChangeCount, this.syncUploadChangeCount);

                    if (streamsInfo != null)
                    {
                        // Each batch is merged into the running total, so CreateSyncData can
                        // return stream info covering every upload so far.
                        this.accumulatedSyncStreamsInfo = this.accumulatedSyncStreamsInfo.Merge(streamsInfo);
                    }
                }

                var changedNotification = new SessionChangedNotification(callTreeSyncData, call2, null) { };
                this.remoteNotifications.AddNotification(changedNotification);

                // The threshold moves only after the notification is queued. If an earlier step
                // throws, it stays put and the next upload resends those parts, while finally
                // still clears the flag.
                this.syncUploadChangeCount = nextDataChangeCount;
            }
            finally
            {
                this.generatingSyncUploadData = false;
            }
        }

        /// <summary>
        /// Applies the caller's count as the threshold and uses the accumulated stream info rather
        /// than a single batch.
        /// </summary>
        internal GaltaVan.Profiler.Remote.SessionSyncData CreateSyncData(int dataChangeCount)
        {
            SessionSyncData syncData;
            using (this.AcquireReadLock())
            {
                syncData = PrepareCallTreeSyncData(this.accumulatedSyncStreamsInfo, this.DataChangeCount, dataChangeCount);
            }

            return syncData;
        }

        /// <summary>
        /// nextDataChangeCount stamps the result and dataChangeCount is the threshold. SyncRoot may
        /// already be held by SendSyncUpload, which works because C# lock is reentrant for the same
        /// thread.
        /// </summary>
        private SessionSyncData PrepareCallTreeSyncData(SessionSyncStreamsInfo streamsInfo, int nextDataChangeCount, int dataChangeCount)
        {
            lock (this.SyncRoot)
            {
                if (streamsInfo != null)
                {
                    var syncChangeCount = streamsInfo.SyncChangeCount;
                }

                SessionSyncData syncData = new SessionSyncData(this.SessionInfo, nextDataChangeCount)
                {
                    StreamsInfo = streamsInfo,
                };

                // The header, state, settings and start-info checks use >=, so a part stamped
                // exactly at the threshold is sent again.
                if (this.headerChangeCount >= dataChangeCount)
                {
                    syncData.Header = this.Header.ToSerializedHeader(null);
                    syncData.HeaderChangeCount = this.headerChangeCount;
                }

                if (this.stateInfoChangeCount >= dataChangeCount)
                {
                    syncData.StateInfo = this.GetStateInfo();
                    syncData.StateInfoChangeCount = this.stateInfoChangeCount;
                }

                if (this.settingsChangeCount >= dataChangeCount)
                {
                    syncData.Settings = this.Settings.GetSavedSettings();
                    syncData.SettingsChangeCount = this.settingsChangeCount;
                }

                if (this.startInfosChangeCount >= dataChangeCount)
                {
                    List<GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo> startInfos = new List<GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo>();
                    // Each child is cast to ProfilerStartInfo by the foreach.
                    foreach (ProfilerStartInfo child in this.Children)
                    {
                        startInfos.Add(child.GetProcessStartInfo());
                    }

                    syncData.StartInfos = startInfos.ToArray();
                    syncData.StartInfoChangeCount = this.startInfosChangeCount;
                }

                // Peak snapshots use a strict >, so a change stamped exactly at the threshold is
                // not resent.
                if (this.peakSnapshotChangeCount > dataChangeCount)
                {
                    List<GaltaVan.Profiler.PeakSnapshotInfo> peakSnapshots = new List<GaltaVan.Profiler.PeakSnapshotInfo>();
                    foreach (var peakLeakSnapshot in this.PeakLeakSnapshots)
                    {
                        GaltaVan.Profiler.PeakSnapshotInfo peakSnapshotInfo = peakLeakSnapshot.PeakSnapshotInfo;
                        // Snapshots without PeakSnapshotInfo are left out of the array.
                        if (peakSnapshotInfo != null)
                        {
                            peakSnapshots.Add(peakSnapshotInfo);
                        }
                    }

                    syncData.PeakSnapshots = peakSnapshots.ToArray();
                    syncData.PeakSnapshotChangeCount = this.peakSnapshotChangeCount;
                }

                return syncData;
            }
        }

        protected override void ResetSession()
        {
            base.ResetSession();
        }

        protected override void OnBeforeCollect()
        {
        }

        protected override void OnSnapshotCreated(CallTree treeInfo, PeakSessionImpl.LeakKind peakKind)
        {
            // Queued until the next SendSyncUpload swaps the list.
            this.newCallTrees.Add(treeInfo);
        }

        protected override void OnSnapshotsReady(CallTreeInfo oldTreeInfo, CallTreeInfo newTreeInfo, PeakSessionImpl.LeakKind peakKind)
        {
        }

        protected override void OnFinishing(PeakSessionImpl.LeakKind peakKind)
        {
            // Finishing is the point where queued call trees are prepared and uploaded.
            SendSyncUpload(true);
        }

        internal override void OnSessionLoaded(ItemEventArgs e)
        {
            // The state is stamped before uploading so it falls at or above the threshold. Call
            // trees go up only if the session is Running.
            this.stateInfoChangeCount = this.GetNextDataChangeCount();

            base.OnSessionLoaded(e);

            this.SendSyncUpload(this.activeState == ItemState.Running);
        }

        protected override void OnUpdated(EventArgs e)
        {
            // Only the peak snapshot part is marked changed, and the upload skips call trees.
            this.peakSnapshotChangeCount = this.GetNextDataChangeCount();

            base.OnUpdated(e);

            this.SendSyncUpload(false);
        }

        internal override void NotifyConnectedProcesses()
        {
            // A single count stamps both parts, so any threshold at or below it sends them
            // together.
            int nextDataChangeCount = this.GetNextDataChangeCount();
            this.stateInfoChangeCount = nextDataChangeCount;
            this.headerChangeCount = nextDataChangeCount;

            base.NotifyConnectedProcesses();

            this.SendSyncUpload(false);
        }

        internal override void OnSettingsChanged()
        {
            // No upload happens here, so these changes travel with the next SendSyncUpload or
            // CreateSyncData.
            int nextDataChangeCount = this.GetNextDataChangeCount();
            this.settingsChangeCount = nextDataChangeCount;
            this.startInfosChangeCount = nextDataChangeCount;

            base.OnSettingsChanged();
        }

        internal override void OnHeaderChanged()
        {
            // The header change is only recorded and goes out with a later upload.
            this.headerChangeCount = this.GetNextDataChangeCount();
        }

        private SessionStateInfo GetStateInfo()
        {
            // The states and reasons are converted by enum cast, which relies on their numeric
            // values matching.
            return new SessionStateInfo()
            {
                State = (ActiveSessionState)this.activeState,
                StopMessage = this.stopMessage,
                StopReason = (ProfilerStopReason)this.stopReason
            };
        }
    }
}
