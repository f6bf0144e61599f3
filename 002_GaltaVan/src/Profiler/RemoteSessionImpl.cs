/*
 * Sends session data to the remote client at lifecycle points: state change, fault,
 * connected-process report and stop. InternalEnqueueSessionDataForUpload takes the pending event
 * list under SyncRoot, but only for a complete upload. It then processes the events outside the
 * lock and builds the sync data under the lock again, starting from the last queued position.
 * Finally it merges the new streams into sessionInfo and queues the result. The
 * isGeneratingUploadData flag rejects a second upload while one is being built. The index fields
 * record CurrentAllocationIndex when each event happens.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote;
using Core = GaltaVan.NetMemProfiler.Core;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler.Remote.Services;

namespace Profiler {
    internal sealed partial class RemoteSession : ProfilingSession {
        /// <summary>
        /// A remote session reports that it can't be stopped.
        /// </summary>
        internal override bool CanStop => false;

        private void InternalEnqueueSessionDataForUpload(bool complete) {
            List<SyncItem> eventCopy;
            lock(SyncRoot) {
                // A second caller gets an exception here instead of waiting for the first to
                // finish.
                if(isGeneratingUploadData) {
                    throw new InvalidOperationException("Session sync upload data is already being generated.");
                }

                isGeneratingUploadData = true;

                // For an incomplete upload, events stays queued and only state and position are
                // sent.
                eventCopy = complete ? events : null;
                // Create new event list
                if (complete) {
                    // Items added while processing runs go into the fresh list and wait for the
                    // next complete upload.
                    events = new List<SyncItem>();
                }
            }

            try {
                GaltaVan.Profiler.Remote.SessionSyncStreamsInfo uploadSyncStreams = null;
                SyncStreams uploadStackRepository = null;
                // Events are processed only for a complete upload; otherwise the pending events
                // stay queued and only state and position are sent.
                if (complete) {
                    // The flag passed here is true only when the session has already stopped.
                    var info=ProcessNewEvents(eventCopy, status == SessionState.Stopped, SessionContext.Default);
                    uploadSyncStreams = info.SyncData;
                    uploadStackRepository = info.Repository;
                }

                GaltaVan.Profiler.Remote.SessionSyncData uploadData;
                int totalUploaded;
                lock (SyncRoot) {
                    totalUploaded = GetSessionTotalUploaded();
                    // The previous total is the starting position. For example, if the last upload
                    // ended at 40 and 55 are now uploaded, the data covers 40 to 55.
                    uploadData = ConstructSessionSyncData(uploadSyncStreams, totalUploaded, uploadStreamPosition);
                    if (uploadSyncStreams != null) {
                        sessionInfo = sessionInfo.Merge(uploadSyncStreams);
                    }
                }

                // The upload is queued outside the lock.
                remoteClient.QueueSessionDataUpload(new SyncCompletedEventArgs(uploadData, uploadStackRepository, null));

                // The position advances only after queuing succeeds, so a throw here leaves the
                // same starting point for the next call.
                uploadStreamPosition = totalUploaded;
            } finally {
                // The flag is cleared even when processing or queuing throws, so later uploads
                // aren't rejected.
                isGeneratingUploadData = false;
            }
        }

        internal SessionSyncData BuildSyncData(int lastPositionInClientStream) {
            // Unlike an upload, this builds data from the whole merged sessionInfo, starting from
            // the position the client reports.
            using (((ISessionHost)this).CreateReadAccessLock()) {
                return ConstructSessionSyncData(sessionInfo, GetSessionTotalUploaded(), lastPositionInClientStream);
            }
        }

        protected override void OnStarting2() {
            base.OnStarting2();
        }

        protected override void OnStopping() { }

        protected override void OnProcessStop(SyncItem ev, SessionContext context) {
            // Stop items build up here until a complete upload takes the list.
            events.Add(ev);
        }

        protected override void OnSnapshotCompare(SettingsChange previous, SettingsChange current, SessionContext context) {
        }

        protected override void OnStopped(SessionContext context) {
            InternalEnqueueSessionDataForUpload(true);
        }

        internal override void OnStateChanged(SessionNotice notice) {
            lastBeginningOfRun = CurrentAllocationIndex;
            base.OnStateChanged(notice);
            // A state change sends a complete upload only when the new status is Stopped. Other
            // states send state and position only.
            InternalEnqueueSessionDataForUpload(status == SessionState.Stopped);
        }

        protected override void OnFaulted(EventArgs e) {
            lastFaultIndex = CurrentAllocationIndex;
            base.OnFaulted(e);
            // A fault sends state and position only. Pending events stay queued.
            InternalEnqueueSessionDataForUpload(false);
        }

        internal override void ReportConnectedProcesses() {
            int index = CurrentAllocationIndex;
            lastBeginningOfRun = index;
            // Both marks take the same allocation index, which is captured once before the base
            // call.
            lastSnapShotIndex = index;
            base.ReportConnectedProcesses();
            InternalEnqueueSessionDataForUpload(false);
        }

        internal override void OnRunning() {
            int index = CurrentAllocationIndex;
            runStartIndex = index;
            lastRunIndex = index;
            base.OnRunning();
        }

        internal override void OnTick() {
            lastSnapShotIndex = CurrentAllocationIndex;
        }

        private SessionStateInfo CreateSessionStateInfo() {
            // The status is cast directly to ActiveSessionState, so the two enums must keep
            // matching values.
            return new SessionStateInfo() {
                State = (ActiveSessionState)status,
                StopMessage = stopMessage,
                StopReason = (Core.Serialization.ProfilerStopReason)((IProfilerSession)this).StopReason
            };
        }

        static RemoteSession() {
            // The logger is set once per type in the static constructor.
            log = TypeLoader.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }
    }
}
