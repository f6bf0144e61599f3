/*
 * Produces incremental session sync data and pushes it to a sync producer. Each tracked part
 * (header, state, settings, start infos, peak snapshots) is stamped from nextDataChangeCount when
 * it changes. CreateSessionSyncData includes a part only when its stamp is at or after the
 * caller's last sync count. Event overrides stamp the affected parts, and most then call
 * uploadDataThreaded, which builds a segment, hands it to the producer and records the count it
 * covered. Samples collect in nextSamples until a flush or stop turns them into heap streams info,
 * which is also merged into allStreamsInfo so BuildSessionSyncData can describe the whole session.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Skipper;
using GaltaVan.Profiler.Fileformat;
using GaltaVan.Profiler.Remote.Collaboration;
using GaltaVan.Profiler.Remote.Client;
using GaltaVan.Profiler.Remote.SqlPersistence;
using GaltaVan.Profiler.Remote.Server;
using GaltaVan.Profiler.NetMemory;
using GaltaVan.Profiler.Remote.Services;
using System.ServiceModel;
using GaltaVan.Profiler.Client;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.NetMemory;

namespace RemoteProfilerSessions
{
    internal sealed partial class SessionSyncGenerator : RemoteSessionBase
    {
        static SessionSyncGenerator()
        {
            log = LogManager.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }

        internal override bool IsSessionSyncSupported { get { return false; } }


        internal override void OnSessionFinalizing()
        {
            base.OnSessionFinalizing();
            // The null-forgiving operator means syncProducer must already be set when finalization
            // runs.
            syncProducer!.NotifySessionEnded(ServerRemoteService.SessionEndInfo);
        }

        /// <summary>
        /// Builds one sync segment and sends it to the producer; generateStreamsInfo decides
        /// whether pending samples become heap streams info in this segment.
        /// </summary>
        private void uploadDataThreaded(bool generateStreamsInfo)
        {


            List<TransientSampleInternal> readSamples;
            lock (getFileWriteLock())
            {
                // Only one upload may run at a time. A second caller gets
                // InvalidOperationException, and the flag stays as it was because this check sits
                // outside the try.
                if (uploadInProgress)
                    throw new InvalidOperationException("Session sync upload data is already being generated.");

                // When stream info is generated, the sample list is swapped for a fresh one under the
                // write lock, so samples recorded while this upload runs go to the next segment.
                uploadInProgress = true;
                readSamples = nextSamples!;
                // Without stream generation the same list stays in nextSamples, so its samples
                // remain pending for a later flush.
                if (generateStreamsInfo)
                    nextSamples = new List<TransientSampleInternal>();
            }

            try
            {
                SessionSyncStreamsInfo? streamsInfo = null;
                HeapDataReader? heapReader = null;

                if (generateStreamsInfo)
                {
                    // Heap streams are built outside the file write lock from the detached
                    // samples, passing whether the session has stopped.
                    var result = createHeapStreamsInfo(readSamples, currentState == ProfilerSessionState.Stopped, FileWriteMode.AllData);
                    streamsInfo = result.StreamsInfo;
                    heapReader = result.HeapReader;
                }

                int syncChangeCount;
                SessionSyncData data;
                lock (getFileWriteLock())
                {
                    // The count is read under the lock together with building the data and merging
                    // the streams info.
                    syncChangeCount = getDataChangeCount();

                    // uploadChangeCount, the count covered by the previous upload, selects which
                    // parts changed since then.
                    data = CreateSessionSyncData(streamsInfo, syncChangeCount, uploadChangeCount);

                    if (streamsInfo != null)
                    {
                        allStreamsInfo = allStreamsInfo.Merge(streamsInfo);
                    }
                }

                // And we update the change count to the last sync change count                   
                syncProducer!.NotifyDataReady(new SyncDataSegment(data, heapReader, null));
                // This is stored only after NotifyDataReady returns; if that call throws, the old
                // count stays and the next upload includes those parts again.
                uploadChangeCount = syncChangeCount;
            }
            finally
            {
                // The flag is cleared even when building or sending fails, so later events can
                // still upload.
                uploadInProgress = false;
            }
        }

        /// <summary>
        /// Builds data for a consumer that last synced at lastSyncChangeCount, using allStreamsInfo
        /// so every merged stream segment is included, not just the latest.
        /// </summary>
        internal SessionSyncData BuildSessionSyncData(int lastSyncChangeCount)
        {
            using (acquireWriteDataLock())
            {
                return CreateSessionSyncData(allStreamsInfo, getDataChangeCount(), lastSyncChangeCount);
            }
        }

        private SessionSyncData CreateSessionSyncData(SessionSyncStreamsInfo? streamsInfo, int syncChangeCount, int lastSyncChangeCount)
        {
            lock (getFileWriteLock())
            {
                SessionSyncData syncData = new SessionSyncData(sessionId, syncChangeCount)
                {
                    StreamsInfo = streamsInfo
                };


                // With lastSyncChangeCount 5, a headerChangeCount of 5 or 7 sends the header,
                // while 4 leaves it out.
                if (headerChangeCount >= lastSyncChangeCount)
                {
                    // Include header
                    syncData.Header = ServerRemoteService.MapServerSessionHeaderInfo(null);
                    syncData.HeaderChangeCount = headerChangeCount;
                }

                if (sessionStateChangeCount >= lastSyncChangeCount)
                {
                    // Include state info
                    syncData.StateInfo = getSessionState();
                    syncData.StateInfoChangeCount = sessionStateChangeCount;
                }

                if (settingsChangeCount >= lastSyncChangeCount)
                {
                    // Include settings
                    syncData.Settings = ServerRemoteService.GetProfilerSettings();
                    syncData.SettingsChangeCount = settingsChangeCount;

                }

                if (startInfoChangeCount >= lastSyncChangeCount)
                {
                    // Include start infos
                    List<ProfileProcessStartInfo> processInfos = new List<ProfileProcessStartInfo>();

                    foreach (TransientProcessStartInfo item in transientStartInfos)
                    {
                        processInfos.Add(item.GetBaseProcessInfo());
                    }

                    syncData.StartInfos = processInfos.ToArray();
                    syncData.StartInfoChangeCount = startInfoChangeCount;

                }

                // This comparison is strict, so with lastSyncChangeCount 5 a
                // peakSnapshotChangeCount of 5 leaves the snapshots out, unlike the other parts.
                if (peakSnapshotChangeCount > lastSyncChangeCount)
                {
                    // Include peak snapshots
                    List<PeakSnapshotInfo> snapshotInfos = new List<PeakSnapshotInfo>();

                    foreach (PeakSnapshotData item in getPeakSnapshotDataItems())
                    {
                        PeakSnapshotInfo? peakSnapshotInfo = item.PeakSnapshotInfo;
                        // Items without a PeakSnapshotInfo are skipped, so the array can be
                        // shorter than the item list.
                        if (peakSnapshotInfo != null)
                        {

                            snapshotInfos.Add(peakSnapshotInfo);
                        }
                    }

                    syncData.PeakSnapshots = snapshotInfos.ToArray();
                    syncData.PeakSnapshotChangeCount = peakSnapshotChangeCount;
                }

                return syncData;
            }
        }

        private SessionStateInfo getSessionState()
        {
            // The session state and stop reason are cast to the sync enum types, which keeps their
            // numeric values.
            return new SessionStateInfo()
            {
                State = (ActiveSessionState)currentState,
                StopMessage = stopMessage,
                StopReason = (ProfilerStopReason)currentStopReason
            };
        }

        protected override void OnSessionStarting()
        {
            base.OnSessionStarting();
        }

        protected override void OnSessionReset()
        {
        }

        protected override void RecordStreamEvent(TransientSampleInternal sample, FileWriteMode fileWriteModeUsed)
        {
            // Samples only accumulate here; they become streams info at the next flush or stop.
            nextSamples!.Add(sample);
        }

        protected override void OnChangesCommitted(CommitInfo previousCommit, CommitInfo currentCommit, FileWriteMode fileWriteModeUsed)
        {
        }

        protected override void OnFlushRequested(FileWriteMode fileWriteModeUsed)
        {
            // A flush turns pending samples into heap streams info and uploads them.
            uploadDataThreaded(true);
        }

        internal override void OnStateChanged(SessionStateEventArgs e)
        {
            // The state is stamped before the base call and the upload, so the new state falls
            // inside the segment sent next.
            sessionStateChangeCount = nextDataChangeCount();

            base.OnStateChanged(e);
            // Streams info is built only when the new state is Stopped, which sends the remaining
            // samples.
            uploadDataThreaded(currentState == ProfilerSessionState.Stopped);
        }

        protected override void OnPeakSnapshotAdded(EventArgs e)
        {
            this.peakSnapshotChangeCount = nextDataChangeCount();

            base.OnPeakSnapshotAdded(e);
            // Peak snapshots are uploaded without streams info, and pending samples stay for the
            // next flush.
            uploadDataThreaded(false);
        }

        internal override void OnStateAndHeaderChanged()
        {
            // Header and state share one stamp because they change together.
            int dataChangeCount = nextDataChangeCount();

            sessionStateChangeCount = dataChangeCount;
            headerChangeCount = dataChangeCount;

            base.OnStateAndHeaderChanged();
            uploadDataThreaded(false);
        }

        internal override void OnSettingsChanged()
        {
            // Settings and start infos get a stamp but no upload here; they travel with the next
            // segment or BuildSessionSyncData.
            int dataChangeCount = nextDataChangeCount();

            this.settingsChangeCount = dataChangeCount;
            this.startInfoChangeCount = dataChangeCount;

            base.OnSettingsChanged();
        }

        internal override void OnHeaderChanged()
        {
            // The header is only stamped here; it is sent with the next upload or
            // BuildSessionSyncData.
            int dataChangeCount = nextDataChangeCount();

            headerChangeCount = dataChangeCount;
        }
    }
}
