/*
 * Drives a profiling session over a set of profiled processes: starting and stopping it, taking
 * snapshots and peak snapshots, auto-collecting, and reporting state changes. Public operations
 * run their work as background tasks through RunAsync or Schedule. Both mark the session busy,
 * begin a pending scope, and cancel pending work on each process before the callback runs. A stop
 * goes through StopProfiledProcesses: it records the reason, moves to Stopping, stops processes in
 * a BeginStop then CompleteStop pair with listener calls in between, may collect peak snapshots
 * and autosave, and then sets Stopped. Shared state is read and written under AcquireReadLock and
 * AcquireWriteLock, and SetState pulses the sync root on each real change.
 */
namespace App.Profiling
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Threading;
	using GaltaVan.Collections;
	using GaltaVan.Diagnostics;
	using GaltaVan.Profiler;

    internal partial class ProfilerSession2 : ProfilerSession
    {
        private static readonly KeyValue SessionKey;
        private static readonly Log logger;
        private static readonly KeyValue StartKey;
        private static readonly int[] startProgressSteps;
        private static readonly int[] stopProgressSteps;
        private static readonly KeyValue StopKey;
        private static readonly KeyValue SnapshotKey;
        private static readonly KeyValue PeakSnapshotKey;
        private static readonly KeyValue AutoCollectKey;
        private static readonly KeyValue SaveKey;
        /// <summary>
        /// Built and registered once with CounterRegistry in the static constructor; each entry
        /// pairs a named counter key with a number.
        /// </summary>
        private static readonly CounterEntry[] counterEntries;

        public override ProfileTarget ProfileTarget()
        {
            return this.profileTarget;
        }

        public override void SetProfileTarget(ProfileTarget f)
        {
            // Compared by reference, so an equal but distinct target still rebuilds the DAC
            // folder. Setting the same instance again keeps the existing temporary copy.
            if (!ReferenceEquals(this.profileTarget, f))
            {
                this.profileTarget = f;
                this.UpdateDacFolder();
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Fine")]
        public override ProfilerTask CreateDefaultTask()
        {
            // Going through Schedule means the default task marks the session busy and cancels
            // pending process work before peak snapshots are collected for every connection.
            return this.Schedule(new SessionCallback(this.CollectPeakSnapshotsForAll));
        }

        private object BeginPeakSnapshot()
        {
            return null;
        }

        private void EndPeakSnapshot(object f, SyncContext progress)
        {
        }

        public override bool IsTracked(int trackingId)
        {
            bool ret;
            // An id missing from trackedIds yields false, because TryGetValue leaves the out value
            // at its default.
            using (SyncScope sync = this.AcquireReadLock())
            {
                this.trackedIds.TryGetValue(trackingId, out ret);
                return ret;
            }
        }

        public override ResultTask<int> TakeSnapshot(string name, SnapshotFlags options)
        {
            // The name and options are captured by the delegate, and the current connections are
            // read only when the task runs. The int result is whatever CollectSnapshot returns.
            return this.RunAsync<int>(delegate(SyncContext progress)
            {
                progress.SetStatus("Collecting snapshot", ProgressKind.Indeterminate, false);
                return this.CollectSnapshot(name, options, this.GetConnections(), progress);
            });
        }

        public override bool IsProfilingPaused()
        {
            return false;
        }

        public override ProfilerTask StopSession()
        {
            // Stops with UserStopped through StopSessionCore; the task's bool result is true
            // whenever StopProfiledProcesses returns without throwing.
            return this.RunAsync<bool>(this.StopSessionCore);
        }

        public override ProfilerTask StartSession(TimeSpan f)
        {
            // The delay f is captured and passed to StartProfiling only when the scheduled task
            // runs.
            return this.Schedule(new SessionCallback(delegate(SyncContext progress)
                {
                    progress.SetStatus("Starting session", ProgressKind.Indeterminate, false);
                    this.StartProfiling(f, progress);
                }));
        }

        /// <summary>
        /// Performs common initialization before an asynchronous process.
        /// </summary>
        /// <param name="startDelegateWrapper">A wrapper method for more specific start methods.</param>
        internal ResultTask<T> RunAsync<T>(ResultCallback<T> startDelegateWrapper)
        {
            // Busy is entered on the caller's thread, so the session reports busy before the task
            // is queued. The task's finally disposes it whether the callback succeeds or throws.
            ScopeDisposable busyScope = this.EnterBusy();
            // The pending scope is begun here and entered inside the task; neither this method nor
            // the task disposes it.
            ScopeDisposable pendingScope = this.CreatePendingScope();
            pendingScope.Begin();
            return ProfilerTask.RunWithResult<T>(delegate(SyncContext progress)
                {
                    // Entering the pending scope and then cancelling pending work on each process
                    // clears earlier queued operations before the new callback runs.
                    pendingScope.Enter();
                    try
                    {
                        foreach (ProfiledProcess process in this.processes)
                        {
                            process.CancelPending();
                        }

                        return startDelegateWrapper(progress);
                    }
                    finally
                    {
                        busyScope.Dispose();
                    }
                });
        }

        /// <summary>
        /// Performs common initialization before an asynchronous process.
        /// </summary>
        /// <param name="startDelegateWrapper">A wrapper method for more specific start methods.</param>
        internal ProfilerTask Schedule(SessionCallback startDelegateWrapper)
        {
            // Same sequence as RunAsync, but for callbacks without a result, so ProfilerTask.Run
            // is used instead of RunWithResult.
            ScopeDisposable busyScope = this.EnterBusy();
            ScopeDisposable pendingScope = this.CreatePendingScope();
            pendingScope.Begin();
            return ProfilerTask.Run(new SessionCallback(delegate(SyncContext progress)
                {
                    pendingScope.Enter();
                    try
                    {
                        foreach (ProfiledProcess process in this.processes)
                        {
                            process.CancelPending();
                        }

                        startDelegateWrapper(progress);
                    }
                    finally
                    {
                        busyScope.Dispose();
                    }
                }));
        }

        private ProfilerTask Enqueue(ActionCallback action)
        {
            // Runs the action as a task directly, without the busy and pending scopes that
            // RunAsync and Schedule add; ScheduleAction relies on this.
            return ProfilerTask.RunAction(action);
        }

        public override void QuickStop()
        {
            // The busy scope covers only the synchronous stop and is released once QuickStopCore
            // returns or throws.
            using (ScopeDisposable busyScope = this.EnterBusy())
            {
                this.QuickStopCore();
            }
        }

        private void QuickStopCore()
        {
            ProfiledProcess[] profileProcess;
            // The tracing marker spans the whole stop and is disposed in the finally even if
            // stopping throws.
            Tracing.ScopedMarker marker = Tracing.BeginScope(logger, "QuickStop");
            try
            {
                using (SyncScope sync = this.AcquireReadLock())
                {
                    // The list is copied under the read lock, so cancelling and stopping run
                    // without holding it.
                    profileProcess = this.processes.ToArray();
                }

                foreach (ProfiledProcess process in profileProcess)
                {
                    process.CancelPending();
                }

                // QuickStop makes StopProfiledProcesses skip the listeners' OnStopping call and
                // the autosave, and it passes true to each OnStopped. SyncContext.None means no
                // progress is reported.
                this.StopProfiledProcesses(true, global::StopReason.QuickStop, null, SyncContext.None);
            }
            finally
            {
                marker.Dispose();
            }
        }

        public override void DetachAll()
        {
            ProfiledProcess[] profileProcess;
            // Connections are detached by attaching null under the write lock. The processes are
            // then detached from a copied array outside any lock.
            using (SyncScope sync = this.AcquireWriteLock())
            {
                foreach (ProcessConnection connection in this.GetConnections())
                {
                    connection.Attach(null);
                }
            }

            using (SyncScope sync = this.AcquireReadLock())
            {
                profileProcess = this.processes.ToArray();
            }

            foreach (ProfiledProcess process in profileProcess)
            {
                process.Detach();
            }
        }

        public override void ResumeLeakReport(ProcessConnection connection)
        {
            // A connection with no matching profiled process throws InvalidOperationException
            // instead of resuming anything.
            ProfiledProcess profiledProcess = this.FindProcess(connection);
            if (profiledProcess == null)
            {
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
            }

            profiledProcess.ResumeLeakReport();
        }

        internal int NextId()
        {
            // The interlocked increment gives each caller a distinct id even across threads; each
            // call returns the counter's new value.
            return Interlocked.Increment(ref this.idCounter);
        }

        /// <summary>Gets the process info for the specified process.</summary>
        /// <value>The process info.</value>
        public override ProcessInfo GetProcessInfo(SessionProcessId o)
        {
            ProcessInfo ret;

            using (SyncScope sync = this.AcquireReadLock())
            {
                // An unknown id returns null rather than throwing; both the lookup and
                // GetProcessInfo run under the read lock.
                ProfiledProcess process = this.FindProcess(o);
                ret = (process != null) ? process.GetProcessInfo() : null;
            }

            return ret;
        }

        public override SessionState SessionState()
        {
            return this.state;
        }

        public override string StatusMessage()
        {
            return this.statusMessage;
        }

        public override StopReason StopReason()
        {
            return this.stopReason;
        }

        internal string DacFolder()
        {
            return this.dacFolder;
        }

        internal string ProfileTargetName()
        {
            // A missing target gives an empty name, so callers never receive null.
            if (this.profileTarget == null)
            {
                return string.Empty;
            }

            return this.profileTarget.Name;
        }

        public override void RemoveReport(int trackingId)
        {
            using (SyncScope sync = this.AcquireWriteLock())
            {
                // The tracked id is removed only while the session is Running; in any other state
                // it stays.
                if (this.CurrentState == global::App.Profiling.SessionState.Running)
                {
                    this.trackedIds.Remove(trackingId);
                }
            }
        }

        internal override void ReportConnectedProcesses()
        {
            // The base report runs first. Each connection still in pendingConnections is then
            // printed once and removed, so a later call does not print it again. Without a
            // console, pendingConnections is left untouched.
            base.ReportConnectedProcesses();
            ConsoleOutput console = this.GetConsole();
            if (console != null)
            {
                lock (this.pendingConnections)
                {
                    foreach (ProcessConnection connection in this.GetConnections())
                    {
                        if (this.pendingConnections.Remove(connection))
                        {
                            console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", connection.Process.Name));
                        }
                    }
                }
            }
        }

        private void SetStopReason(StopReason kind, string reason)
        {
            // stopReason is always replaced, but statusMessage changes only for the listed kinds.
            // Any other kind, such as QuickStop, keeps the previous message.
            this.stopReason = kind;
            switch (kind)
            {
                default:
                    return;
                case global::StopReason.ProcessTerminated:
                    this.statusMessage = "The profiled process has been terminated.";
                    return;
                case global::StopReason.ConnectionLost:
                    this.statusMessage = "The connection to the profiled process was lost and profiling ended.";
                    return;
                case global::StopReason.StartupCancelled:
                    this.statusMessage = "Startup of the profiler was cancelled.";
                    return;
                case global::StopReason.OutOfMemory:
                    this.statusMessage = "Profiling session stopped due to an out-of-memory condition.";
                    return;
                case global::StopReason.Error:
                    // reason is used only for Error. For example, a reason of "disk full" produces
                    // a message ending in: with the error: "disk full".
                    this.statusMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", reason);
                    return;
                case global::StopReason.AutoStopped:
                    this.statusMessage = "The profiling session was automatically stopped.";
                    return;
                case global::StopReason.UserStopped:
                case global::StopReason.UserClosed:
                case global::StopReason.UserCancelled:
                    this.statusMessage = "The profiling session was stopped by the user.";
                    return;
            }
        }

        private ProfiledProcess FindProcess(ProcessConnection connection)
        {
            // Looks up by the connection's process id value; callers such as ResumeLeakReport
            // treat a null result as no matching process.
            ProfiledProcess profiledProcess = this.processes.Find(connection.ProcessId.ToValue());
            return profiledProcess;
        }

        private ProfiledProcess FindProcess(SessionProcessId o)
        {
            ProfiledProcess profiledProcess = this.processes.Find(o.ToValue());
            return profiledProcess;
        }

        public override string ProfilerLogPath()
        {
            // StopProfiledProcesses closes the log and clears this field, so after a stop the path
            // is null.
            if (this.profilerLog == null)
            {
                return null;
            }
            else
            {
                return this.profilerLog.GetLogPath();
            }
        }

        private void WriteSettings(SnapshotSource source)
        {
            SessionSyncStreams writer = this.GetSettingsStore().CreateWriter();
            // All items are written inside one BeginWrite scope, which is disposed after the last
            // item or on an exception.
            using (IDisposable writeScope = writer.BeginWrite())
            {
                foreach (SettingItem item in source.Items)
                {
                    string text = SettingFormatter.Format(item);
                    writer.Write(text);
                }
            }
        }

        internal void StopProcess(ProfiledProcess f, StopReason kind, string reason)
        {
            // Stopping is queued through ScheduleAction, so this returns before the process has
            // stopped.
            this.ScheduleAction("Stopping session", new SessionCallback(delegate(SyncContext progress)
                    {
                        this.StopSingleProcess(f, kind, reason, progress);
                    }));
        }

        protected virtual void OnStarting()
        {
        }

        protected virtual void OnFinalize()
        {
            // The base implementations forward to GetCallbacks(); an override that does not call
            // base drops that notification.
            this.GetCallbacks().NotifyFinalize();
        }

        protected virtual void OnStoppingProcess(SyncItem f, SyncContext progress)
        {
            this.GetCallbacks().NotifyStoppingProcess(f, progress);
        }

        protected virtual void OnSnapshotCompared(SyncDelta first, SyncDelta second, SyncContext progress)
        {
            this.GetCallbacks().NotifySnapshotCompared(first, second, progress);
        }

        protected virtual void OnStopped(SyncContext progress)
        {
        }

        internal bool ConfirmClose()
        {
            // Raises Closing with a fresh CancelEventArgs and returns its Cancel flag, so true
            // means a handler vetoed the close.
            System.ComponentModel.CancelEventArgs eventArgs = new System.ComponentModel.CancelEventArgs();
            this.RaiseClosing(eventArgs);
            return eventArgs.Cancel;
        }

        internal override void DisposeProcesses()
        {
            bool connected = false;
            ProfiledProcess[] profileProcess;
            using (SyncScope sync = this.AcquireReadLock())
            {
                // Running or Starting means processes may still be live, so QuickStop runs first.
                // The state check and the stop use separate lock scopes.
                if (this.state == global::App.Profiling.SessionState.Running || this.state == global::App.Profiling.SessionState.Starting)
                {
                    connected = true;
                }
            }

            if (connected)
            {
                this.QuickStop();
            }

            using (SyncScope sync = this.AcquireWriteLock())
            {
                if (this.processes != null)
                {
                    // The list is copied and cleared under the write lock and each process is
                    // disposed outside it. Null entries are skipped, and a null list yields an
                    // empty array.
                    profileProcess = this.processes.ToArray();
                    this.processes.Clear();
                }
                else
                {
                    profileProcess = ArrayUtilities<ProfiledProcess>.Empty;
                }
            }

            foreach (ProfiledProcess process in profileProcess)
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }

            // The base class disposes its own resources last, after every process here has been
            // disposed.
            base.DisposeProcesses();
        }

        internal void OnStateChanged(SessionState newState)
        {
            // Called from SetState while its write lock is held, so the AcquireWriteLock inside
            // UpdateActiveState is nested within it. Listeners see the new state before the
            // auto-collect timer and the active-session count are updated.
            this.RaiseStateChanged(new SessionStateEventArgs(newState));
            this.UpdateAutoCollect();
            this.UpdateActiveState();
        }

        internal void RaisePeakSnapshot(PeakSnapshotInfo pInfo)
        {
            PeakSnapshotArgs args = new PeakSnapshotArgs(pInfo);
            this.RaisePeakSnapshotEvent(args);
        }

        internal void RaiseChanged()
        {
            this.RaiseChangedEvent(EventArgs.Empty);
        }

        internal void RaiseStopped()
        {
            this.RaiseStoppedEvent(EventArgs.Empty);
        }

        private SessionListener[] GetListeners()
        {
            // Copies the listeners under a lock on the list so callers can iterate without holding
            // it.
            SessionListener[] result;
            lock (this.listeners)
            {
                result = this.listeners.ToArray();
            }

            return result;
        }

        internal void OnProcessStateChanged(ProfiledProcess process, SessionState processState)
        {
            // Only a process reaching Running while the session is Starting moves the session to
            // Running. Any other process state, or a further process once the session is Running,
            // changes nothing.
            if (processState == global::App.Profiling.SessionState.Running)
            {
                if (this.state == global::App.Profiling.SessionState.Starting)
                {
                    this.SetState(global::App.Profiling.SessionState.Running);
                }
            }
        }

        /// <summary>
        /// Peak snapshots are collected only if at least one connection has a profiling process
        /// whose closing snapshot exists and did not fail. Otherwise the method returns before any
        /// setup, and the finally does nothing because started is still false.
        /// </summary>
        internal void CollectPeakSnapshots(bool f, ICollection<ProcessConnection> connections, SyncContext progress)
        {
            bool started = false;
            try
            {
                bool hasSnapshotData = false;
                foreach (ProcessConnection connection in connections)
                {
                    ProfiledProcess process = this.FindProcess(connection);
                    // The FindProcess result is used directly, so every connection passed in must
                    // have a matching profiled process.
                    if (process.IsProfiling() && connection.ClosingSnapshot != null && !connection.ClosingSnapshotFailed)
                    {
                        hasSnapshotData = true;
                    }
                }

                if (!hasSnapshotData)
                {
                    return;
                }

                // started is set before the setup calls. If ApplyPendingSettings or a snapshot
                // throws, the finally still runs OnStopped, raises the peak snapshot event and
                // ends snapshot collection.
                started = true;
                this.ApplyPendingSettings();
                this.OnStarting();
                object snapshotState = this.BeginPeakSnapshot();
                foreach (ProcessConnection connection in connections)
                {
                    // This pass checks only the closing snapshot and not IsProfiling, so any
                    // connection with a usable closing snapshot gets a peak snapshot once the
                    // first pass has found one qualifying connection.
                    if (connection.ClosingSnapshot != null && !connection.ClosingSnapshotFailed)
                    {
                        this.TakePeakSnapshot(connection, false, progress);
                    }
                }

                // Progress is completed before EndPeakSnapshot receives it.
                progress.Complete();
                this.EndPeakSnapshot(snapshotState, progress);
            }
            finally
            {
                if (started)
                {
                    this.OnStopped(progress);
                    this.RaisePeakSnapshotEvent(EventArgs.Empty);
                    base.EndSnapshotCollection();
                }
            }
        }

        internal virtual bool ShouldAutosave()
        {
            // StopProfiledProcesses autosaves only if this returns true, the stop is not QuickStop
            // and the end action is Autosave.
            return true;
        }

        internal void StopProfiledProcesses(bool forceStop, StopReason kind, string reason, SyncContext progress)
        {
            logger.Trace("Stopping profiled process.");
            // The reason and message are set before the state becomes Stopping, so state-change
            // handlers can already read them.
            this.SetStopReason(kind, reason);
            this.SetState(global::App.Profiling.SessionState.Stopping);
            ProfiledProcess[] profileProcess;
            using (SyncScope sync = this.AcquireReadLock())
            {
                // The process list is copied under the read lock; both stopping phases below run
                // without it.
                profileProcess = CollectionHelper.ToArray<ProfiledProcess>(this.processes);
            }

            var profileProcessList = new List<ProfiledProcess>();
            foreach (ProfiledProcess process in profileProcess)
            {
                // First phase: only processes whose BeginStop returns true go on to CompleteStop
                // later.
                if (process.BeginStop(progress, forceStop, kind, reason)) profileProcessList.Add(process);
            }

            // Listeners get OnStopping except on QuickStop. Every listener gets OnStopped, with a
            // flag that is true only for QuickStop. Both calls come after all BeginStop calls and
            // before any CompleteStop, and listeners with a null Handler are skipped.
            if (kind != global::StopReason.QuickStop)
            {
                foreach (SessionListener listener in this.listeners)
                {
                    if (listener.Handler != null) listener.Handler.OnStopping(progress);
                }
            }

            foreach (SessionListener listener in this.listeners)
            {
                if (listener.Handler != null) listener.Handler.OnStopped(kind == global::StopReason.QuickStop, progress);
            }

            foreach(ProfiledProcess process in profileProcessList)
            {
                process.CompleteStop(progress, forceStop, kind, reason);
                // Overwritten for each process, so after the loop this holds the result of the
                // last completed process; if none completed, it keeps its earlier value.
                this.LastProcessResult = process.GetResult();
            }

            if (this.profilerLog != null)
            {
                // Closing and dropping the log makes ProfilerLogPath return null from now on.
                this.profilerLog.Close();
                this.profilerLog = null;
            }

            // Uses the full array, including processes whose BeginStop returned false, filtered to
            // those still profiling with a closing snapshot that did not fail.
            if (this.PeakSnapshotEnabled)
            {
                var trackedProcesses = new List<ProcessConnection>();
                foreach(ProfiledProcess process in profileProcess)
                {
                    var trackedProcess = process.GetConnection();
                    if (process.IsProfiling() && trackedProcess.ClosingSnapshot != null && !trackedProcess.ClosingSnapshotFailed)
                    {
                        trackedProcesses.Add(trackedProcess);
                    }
                }

                if (trackedProcesses.Count > 0)
                {
                    // Snapshot suspension is held while peak snapshots are collected and released
                    // when the using block ends, even on failure.
                    using (ScopeDisposable suspendScope = this.GetSnapshotSuspender().Suspend())
                    {
                        SyncContext peakProgress = progress.CreateChild("Collecting peak snapshot", ProgressKind.Indeterminate, false);

                        bool MemoryRegions = false;
                        this.CollectPeakSnapshots(MemoryRegions, trackedProcesses, peakProgress);
                    }
                }
            }

            // A failed autosave is logged and the session still reaches Stopped. A critical
            // exception is rethrown, and then the Stopped state is never set.
            if (kind != global::StopReason.QuickStop && this.SessionSettings.EndAction == SessionEndActionType.Autosave && this.ShouldAutosave())
            {
                string path = this.GetAutosavePath();
                try
                {
                    progress.CreateChild(string.Format(CultureInfo.CurrentCulture, "Autosaving session as '{0}'", path), ProgressKind.Indeterminate, false);
                    this.SaveSession(path, null, true, this.SessionSettings.SaveOptions, progress);
                }
                catch (Exception ex)
                {
                    if (ExceptionHelper.IsCritical(ex))
                    {
                        throw;
                    }

                    logger.Error(string.Format("Failed to save session file '{0}'", path), ex);
                }
            }

            // Set last, after stopping, peak snapshots and autosave, so threads woken by
            // SetState's pulse see a fully stopped session.
            this.SetState(global::App.Profiling.SessionState.Stopped);
        }

        private void StopSingleProcess(ProfiledProcess profiledProcess, StopReason kind, string reason, SyncContext progress)
        {
            logger.Trace("Stopping profiled process.");
            this.SetStopReason(kind, reason);

            // BeginStop is always forced here, and its result decides whether CompleteStop runs.
            bool forceStop = profiledProcess.BeginStop(progress, true, kind, reason);
            if (forceStop)
            {
                profiledProcess.CompleteStop(progress, true, kind, reason);
            }

            var trackedProcess = profiledProcess.GetConnection();
            // Records this process's result whether or not CompleteStop ran.
            this.LastProcessResult = profiledProcess.GetResult();

            // Unlike the whole-session stop, a QuickStop here skips the peak snapshot, and no
            // snapshot suspension is taken around the collection.
            if (kind != global::StopReason.QuickStop && this.PeakSnapshotEnabled && profiledProcess.IsProfiling()
              && trackedProcess.ClosingSnapshot != null && !trackedProcess.ClosingSnapshotFailed)
            {
                SyncContext peakProgress = progress.CreateChild("Collecting peak snapshot", ProgressKind.Indeterminate, false);

                bool MemoryRegions = false;
                this.CollectPeakSnapshots(MemoryRegions, new ProcessConnection[] {trackedProcess}, peakProgress);
            }

            // If every process is now Stopped and AutoStopWhenAllClosed is set, the whole session
            // stops with the same kind and reason. An empty process list counts as all closed.
            bool allClosed = true;
            using (SyncScope sync = this.AcquireReadLock())
            {
                foreach (ProfiledProcess process in this.processes)
                {
                    if (process.GetState() != global::App.Profiling.SessionState.Stopped)
                    {
                        allClosed = false;
                        break;
                    }
                }
            }

            if (allClosed && this.AutoStopWhenAllClosed)
            {
                this.StopProfiledProcesses(true, kind, reason, progress);
            }
        }

        private void SetState(SessionState newState)
        {
            // Setting the current state again is a no-op, with no event and no pulse. On a real
            // change, OnStateChanged runs inside the write lock, and PulseAll runs after the lock
            // is released to wake threads waiting on the sync root.
            bool changed = false;
            using (SyncScope sync = this.AcquireWriteLock())
            {
                if (this.state != newState)
                {
                    this.state = newState;
                    this.OnStateChanged(this.state);
                    changed = true;
                }
            }

            if (changed)
            {
                lock (this.GetSyncRoot())
                {
                    Monitor.PulseAll(this.GetSyncRoot());
                }
            }
        }

        private void AutoCollect()
        {
            logger.Trace("autoCollect_Callback enter");

            using (SyncScope sync = this.AcquireReadLock())
            {
                // The timer callback returns early unless the session is Running and a timer still
                // exists.
                if (this.CurrentState != global::App.Profiling.SessionState.Running || this.autoCollectTimer == null)
                {
                    logger.Trace("Session no longer running, aborting auto collect.");
                    return;
                }
            }

            // Only the call that finds and disposes the timer schedules a collection. If two
            // callbacks pass the first check, the second finds the field already null and
            // schedules nothing.
            var resetTimer = false;
            using (SyncScope sync = this.AcquireWriteLock())
            {
                logger.Trace("Disposing autocollect timer.");
                if (this.autoCollectTimer != null)
                {
                    resetTimer = true;
                    this.autoCollectTimer.Dispose();
                }

                this.autoCollectTimer = null;
            }

            if (resetTimer)
            {
                logger.Trace("Preparing autocollect.");
                string name = "Auto-collecting snapshot";
                this.ScheduleAction(name, new SessionCallback(this.AutoCollectSnapshot));
            }

            logger.Trace("autoCollect_Callback leave");
        }

        internal void ScheduleAction(string f, SessionCallback action)
        {
            // Unlike Schedule, no busy or pending scope is used. The status f is set on the task's
            // progress, and the action runs inside EnterTaskScope, which is disposed even if the
            // action throws.
            this.Enqueue(new ActionCallback(delegate(ProfilerTask task)
            {
                SyncContext innerProgress = task.Info.Progress;
                innerProgress.SetStatus(f, ProgressKind.Indeterminate, false);
                using (ScopeDisposable taskScope = this.EnterTaskScope(task))
                {
                    action(innerProgress);
                }
            }));
        }

        private void ApplyPendingSettings()
        {
            using (SyncScope sync = this.AcquireWriteLock())
            {
                // Each process receives its own copy of ProcessSettings only when settingsChanged
                // is set. The flag is cleared under the same write lock either way, so a change
                // flagged afterwards is applied on the next call.
                if (this.settingsChanged)
                {
                    foreach (ProfiledProcess process in this.processes)
                    {
                        process.ApplySettings(this.ProcessSettings.CreateCopy());
                    }
                }

                this.settingsChanged = false;
            }
        }

        private void UpdateDacFolder()
        {
            // The previous copied file and temporary folder are deleted before the folder is
            // rebuilt for the current target.
            if (!string.IsNullOrEmpty(this.dacFilePath))
            {
                DacFolderManager.DeleteFile(this.dacFilePath);
                this.dacFilePath = null;
            }

            if (!string.IsNullOrEmpty(this.tempDacFolder))
            {
                DacFolderManager.DeleteFolder(this.tempDacFolder);
                this.tempDacFolder = null;
            }

            // Starts empty, so no target, an unhandled kind, or a failed copy leaves an empty
            // folder rather than the old one.
            this.dacFolder = string.Empty;
            if (this.profileTarget != null)
            {
                switch (this.profileTarget.Kind)
                {
                    case TargetKind.SymbolServer:
                        // SymbolServer needs no local copy; the folder becomes a symbol server
                        // path built from the target's runtime version.
                        this.dacFolder = SymbolSettings.BuildSymbolServerPath(this.profileTarget.RuntimeVersion);
                        break;
                    case TargetKind.DacFile:
                        string dacFile = this.profileTarget.DacFilePath;
                        if (!string.IsNullOrEmpty(dacFile))
                        {
                            try
                            {
                                System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dacFile);
                                bool is64Bit = ProcessArchitecture.Is64Bit(dacFile);
                                this.tempDacFolder = DacFolderManager.CreateTempFolder();
                                string fileName;
                                if (string.IsNullOrEmpty(this.dacFileName))
                                {
                                    // Without a configured name, the name is built from bitness
                                    // and file version. A 64-bit file with version 4.0.30319.42000
                                    // gives mscordacwks_AMD64_AMD64_4.0.30319.42000.dll, since {0}
                                    // appears twice.
                                    fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
                                        is64Bit ? "AMD64" : "x86",
                                        fileVersionInfo.FileMajorPart,
                                        fileVersionInfo.FileMinorPart,
                                        fileVersionInfo.FileBuildPart,
                                        fileVersionInfo.FilePrivatePart);
                                }
                                else
                                {
                                    fileName = this.dacFileName;
                                }

                                this.dacFilePath = System.IO.Path.Combine(this.tempDacFolder, fileName);
                                // The file is tracked before the copy, and dacFolder is set only
                                // after the copy succeeds. On a non-critical failure the error is
                                // logged and dacFolder stays empty, while any temporary folder or
                                // path already set is deleted on the next update.
                                DacFolderManager.TrackFile(this.dacFilePath);
                                System.IO.File.Copy(dacFile, this.dacFilePath, true);
                                this.dacFolder = this.tempDacFolder;
                            }
                            catch (System.Exception ex)
                            {
                                if (ExceptionHelper.IsCritical(ex))
                                {
                                    throw;
                                }

                                logger.Error("Failed to retrieve MsCorDacFolder form specific file.", ex);
                            }
                        }

                        break;
                }
            }
        }

        private void UpdateActiveState()
        {
            bool nowActive;
            using (SyncScope sync = this.AcquireWriteLock())
            {
                // Keeps the global ActiveSessions count in step: one increment on entering
                // Starting or Running from any other state, and one decrement on leaving both.
                // Moving from Starting to Running changes nothing.
                nowActive = this.CurrentState == global::App.Profiling.SessionState.Starting || this.CurrentState == global::App.Profiling.SessionState.Running;
                if (nowActive != this.isActive)
                {
                    if (nowActive)
                    {
                        ActiveSessions.Increment();
                    }
                    else
                    {
                        ActiveSessions.Decrement();
                    }

                    this.isActive = nowActive;
                }
            }
        }

        private void AutoCollectCallback(object state)
        {
            // Matches the timer callback signature; the state argument is ignored.
            this.AutoCollect();
        }

        internal SnapshotSettings SnapshotOptions()
        {
            return this.snapshotOptions;
        }

        internal void SetSnapshotOptions(SnapshotSettings value)
        {
            this.snapshotOptions = value;
        }

        private void CollectPeakSnapshotsForAll(SyncContext progress)
        {
            progress.SetStatus("Collecting peak snapshot", ProgressKind.Indeterminate, false);
            // Passes every current connection; CollectPeakSnapshots returns early if none has a
            // usable closing snapshot.
            this.CollectPeakSnapshots(true, (ICollection<ProcessConnection>)this.GetConnections(), progress);
        }

        private bool StopSessionCore(SyncContext progress)
        {
            progress.SetStatus("Stopping session", ProgressKind.Indeterminate, false);
            this.StopProfiledProcesses(true, global::StopReason.UserStopped, null, progress);
            return true;
        }

        private void OnProcessSettingsChanged(object sender, EventArgs e)
        {
            // Only flags the change. ApplyPendingSettings, which runs when peak snapshot
            // collection starts, pushes copies to the processes and clears the flag.
            this.settingsChanged = true;
        }

        private void AutoCollectSnapshot(SyncContext progress)
        {
            this.CollectAutoSnapshot(progress);
        }

        static ProfilerSession2()
        {
            SessionKey = new KeyValue();
            // The logger is obtained for the base ProfilerSession type.
            logger = TypeResolver.GetLogger(typeof(ProfilerSession));
            StartKey = new KeyValue();
            startProgressSteps = new int[] { 39, 58, 61, 100 };
            stopProgressSteps = new int[] { 40, 60, 0, 100 };
            StopKey = new KeyValue();
            SnapshotKey = new KeyValue();
            PeakSnapshotKey = new KeyValue();
            AutoCollectKey = new KeyValue();
            SaveKey = new KeyValue();
            counterEntries = new CounterEntry[] {
                new CounterEntry(new KeyValue("csDbgOpenDumpFile"), 0.064),
                new CounterEntry(new KeyValue("csDbgTraverseHeap"), 4.5E-09),
                new CounterEntry(new KeyValue("csDbgLocateInstances"), 4.7E-10),
                new CounterEntry(new KeyValue("csDbgRetrieveHeapMemoryInfo"), 5.2E-11),
                new CounterEntry(new KeyValue("csDbgRetrieveModules"), 5.2E-10),
                new CounterEntry(new KeyValue("csDbgRetrieveTypeInfo"), 1.9E-09),
                new CounterEntry(new KeyValue("csDbgReportingInstanceTypes"), 8.1E-10),
                new CounterEntry(new KeyValue("csDbgReportingInstances"), -4.3),
                new CounterEntry(new KeyValue("csDbgEvaluteStaticFields"), 1.8E-09),
                new CounterEntry(new KeyValue("csDbgRetrieveNativeMemoryInfo"), 2.2E-10),
                new CounterEntry(new KeyValue("ReadSnapshotData"), -3.5),
                new CounterEntry(new KeyValue("InvestigatingReachableInstances"), 3.8E-10),
                new CounterEntry(new KeyValue("SavingTemporarySnapshotData"), 5.7E-10),
                new CounterEntry(new KeyValue("FinalizingSnapshotCollection"), 1.8E-09),
                new CounterEntry(new KeyValue("csPerformFirstGC"), 0.73),
                new CounterEntry(new KeyValue("csWaitForFinalizers"), 0.7),
                new CounterEntry(new KeyValue("csReportCallStacks"), 0.99),
                new CounterEntry(new KeyValue("csPerformSnapshotGC"), 0.48),
                new CounterEntry(new KeyValue("csReportingInstances"), 1.9),
                new CounterEntry(new KeyValue("csReportGCHandles"), 0.01),
                new CounterEntry(new KeyValue("resRetrieveStaticFields"), 0.53),
                new CounterEntry(new KeyValue("resEvaluateStaticFields"), 0.09),
                new CounterEntry(new KeyValue("csReportTypeCallStacks"), 0.32),
                new CounterEntry(new KeyValue("csHeapUtilization"), 0.081),
                new CounterEntry(new KeyValue("csMemoryRegions"), 3),
                new CounterEntry(new KeyValue("csReportingUnmanagedInstances"), 0.62),
                new CounterEntry(new KeyValue("csReportResourceCallStacks"), 0.32)
            };
            // Registration happens once, when the type is first used, before any instance exists.
            CounterRegistry.Register(counterEntries);
        }
    }
}
