/*
 * Specializes ProfilerSession for the remote server side. It refuses to collect and keeps
 * connections in its own list instead of passing them to the data collector. Each kind of change
 * (state, stop, process, snapshot) is stamped with a value from NextChangeCount and marked through
 * SetDataChanged. GetSyncData builds sync data under the read lock from the settings, the trigger
 * state and a given last trace content index.
 */
using System;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler.Remote;

namespace Profiling.Sessions
{
	internal sealed partial class RemoteSession : ProfilerSession
	{
        static RemoteSession()
        {
            // The logger is set once per type under the remote session implementation's logger
            // name.
            remoteLog = LogManager.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }

        internal override bool CanCollect()
        {
            // Overrides the base CanCollect, which returns true, so this session reports that it
            // cannot collect.
            return false;
        }

        internal SessionSyncData GetSyncData(int lastTraceContentIndex)
        {
            SessionSyncData retval;
            using (AcquireReadLock())
            {
                retval = CreateSyncData(Settings, GetTriggerState(), lastTraceContentIndex);
            }

            return retval;
        }

        protected override void ResetState()
        {
            base.ResetState();
        }

        protected override void OnSessionStart()
        {
        }

        protected override void OnProcessConnected(ProcessConnection connection, ProgressContext progress)
        {
            // Connections are only stored here; unlike the base hook, they are not given to the
            // data collector.
            connections.Add(connection);
        }

        protected override void OnRequestChanged(RequestInfo oldRequest, RequestInfo newRequest, ProgressContext progress)
        {
        }

        protected override void OnCollectionFinished(ProgressContext progress)
        {
            SetDataChanged(true);
        }

        internal override void SaveStateChange(SessionStateChangedEventArgs args)
        {
            // The stamp is taken before the base records the change. Data is marked changed only
            // when the new state is Stopped.
            stateChangeCount = NextChangeCount();
            base.SaveStateChange(args);
            SetDataChanged(CurrentState == SessionState.Stopped);
        }

        protected override void SaveStopState(EventArgs args)
        {
            stopChangeCount = NextChangeCount();
            base.SaveStopState(args);
            SetDataChanged(false);
        }

        internal override void NotifyProcessesConnected()
        {
            // One counter value is shared by the state and process stamps, so both show the same
            // number for this event.
            int changeCount = NextChangeCount();
            stateChangeCount = changeCount;
            processChangeCount = changeCount;
            base.NotifyProcessesConnected();
            SetDataChanged(false);
        }

        internal override void SaveSnapshotCount()
        {
            // Snapshot and snapshot-data stamps share one counter value before the base saves the
            // count.
            int changeCount = NextChangeCount();
            snapshotChangeCount = changeCount;
            snapshotDataChangeCount = changeCount;
            base.SaveSnapshotCount();
        }

        internal override void SaveCounter()
        {
            processChangeCount = NextChangeCount();
        }

        private SessionStateInfo CreateStateInfo()
        {
            return new SessionStateInfo
            {
                State = (ActiveSessionState)CurrentState,
                StopMessage = StopMessage,
                StopReason = (ProfilerStopReason)lastStopReason
            };
        }
    }
}
