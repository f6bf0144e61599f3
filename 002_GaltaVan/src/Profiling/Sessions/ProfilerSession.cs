/*
 * Coordinates a profiling session made of per-process sessions. Public operations such as
 * starting, stopping and collecting snapshots run as background tasks: each task opens an
 * operation scope, activates every ProcessSession, and releases the scope when it ends. Session
 * state is guarded by a reader/writer lock. A state change is recorded, raised as an event,
 * switches sleep prevention on or off, and wakes threads waiting on the state lock. Triggered
 * snapshots, from assertions or from process requests, are capped by
 * Settings.MaxTriggeredSnapshots and queued through EnqueueAction. A configuration change rebuilds
 * the DAC folder, copying a chosen file into a temporary folder when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Collections;
using GaltaVan.Profiler;

namespace Profiling.Sessions
{
    internal partial class ProfilerSession : SessionBase
    {
        /// <summary>
        /// The progress keys and step weights are created once per type. The weights are registered
        /// with ProgressWeights so that overall progress can be shared out among the named snapshot
        /// steps.
        /// </summary>
        static ProfilerSession()
        {
            snapshotStepKey = new ProgressKey();
            log = LogManager.GetLogger(typeof(SessionBase));
            startStepKey = new ProgressKey();
            snapshotProgressRanges = new int[] { 39, 58, 61, 100 };
            reportProgressRanges = new int[] { 40, 60, 0, 100 };
            heapStepKey = new ProgressKey();
            instanceStepKey = new ProgressKey();
            typeStepKey = new ProgressKey();
            staticFieldStepKey = new ProgressKey();
            finalizeStepKey = new ProgressKey();
            snapshotStepWeights = new ProgressStepWeight[]
            {
                new ProgressStepWeight(new ProgressKey("OpenDumpFile"), 0.064),
                new ProgressStepWeight(new ProgressKey("csTraverseHeap"), 4.5e-09),
                new ProgressStepWeight(new ProgressKey("csLocateInstances"), 4.7e-10),
                new ProgressStepWeight(new ProgressKey("csRetrieveHeapMemoryInfo"), 5.2e-11),
                new ProgressStepWeight(new ProgressKey("csRetrieveModules"), 5.2e-10),
                new ProgressStepWeight(new ProgressKey("csRetrieveTypeInfo"), 1.9e-09),
                new ProgressStepWeight(new ProgressKey("csReportingInstanceTypes"), 8.1e-10),
                new ProgressStepWeight(new ProgressKey("csReportingInstances"), -4.3),
                new ProgressStepWeight(new ProgressKey("csEvaluteStaticFields"), 1.8e-09),
                new ProgressStepWeight(new ProgressKey("csRetrieveNativeMemoryInfo"), 2.2e-10),
                new ProgressStepWeight(new ProgressKey("ReadSnapshotData"), -3.5),
                new ProgressStepWeight(new ProgressKey("InvestigatingReachableInstances"), 3.8e-10),
                new ProgressStepWeight(new ProgressKey("SavingTemporarySnapshotData"), 5.7e-10),
                new ProgressStepWeight(new ProgressKey("FinalizingSnapshotCollection"), 1.8e-09)
            };
            ProgressWeights.Register(snapshotStepWeights);
        }

        /// <summary>
        /// Runs CollectPeakSnapshot through RunQueued, so the collection happens inside an
        /// operation scope with every process session activated.
        /// </summary>
        public override BackgroundTask QueuePeakSnapshot()
        {
            return RunQueued(new ProgressAction(this.CollectPeakSnapshot));
        }

        public override BackgroundTask<int> CollectSnapshot(string name, SnapshotKind kind)
        {
            // Collects from every process that GetProcesses returns. The task's int result is
            // whatever CollectSnapshotCore returns.
            return this.RunScoped<int>(new ProgressFunc<int>(progress =>
            {
                progress.BeginStep("Collecting snapshot", ProgressStyle.Indeterminate, false);
                return CollectSnapshotCore(name, kind, GetProcesses(), progress);
            }));
        }

        public override BackgroundTask StartSession(TimeSpan timeout)
        {
            return RunQueued(new ProgressAction(progress =>
            {
                progress.BeginStep("Starting session", ProgressStyle.Indeterminate, false);
                StartCore(timeout, progress);
            }));
        }

        /// <summary>
        /// BeginOperation runs on the calling thread before the task starts, and the scope is
        /// disposed in finally on the task thread whether func returns or throws. startSignal is
        /// reset before the task starts and set as soon as the task body begins.
        /// </summary>
        internal BackgroundTask<T> RunScoped<T>(ProgressFunc<T> func)
        {
            OperationScope scope = BeginOperation();
            var startSignal = CreateStartSignal();
            startSignal.Reset();
            return BackgroundTask.Start<T>(new ProgressFunc<T>(progress =>
            {
                startSignal.Set();
                try
                {
                    // Every process session is activated before func runs. An exception from
                    // Activate still reaches the finally block, so the scope is disposed.
                    foreach (ProcessSession session in sessions)
                    {
                        session.Activate();
                    }
                    return func(progress);
                }
                finally
                {
                    scope.Dispose();
                }
            }));
        }

        /// <summary>
        /// Follows the same sequence as RunScoped for an action with no result. The scope is opened
        /// now, the signal is set when the body starts, the sessions are activated, and the scope
        /// is disposed in finally.
        /// </summary>
        internal BackgroundTask RunQueued(ProgressAction action)
        {
            OperationScope scope = BeginOperation();
            var startSignal = CreateStartSignal();
            startSignal.Reset();
            return BackgroundTask.Start(new ProgressAction(progress =>
            {
                startSignal.Set();
                try
                {
                    foreach (ProcessSession session in sessions)
                    {
                        session.Activate();
                    }
                    action(progress);
                }
                finally
                {
                    scope.Dispose();
                }
            }));
        }

        /// <summary>
        /// Unlike RunQueued and RunScoped, this hands the callback straight to
        /// BackgroundTask.Enqueue and opens no scope. EnqueueAction opens the scope inside the
        /// callback.
        /// </summary>
        private BackgroundTask EnqueueTask(TaskCallback callback)
        {
            return BackgroundTask.Enqueue(callback);
        }

        public override BackgroundTask StopSessionAsync()
        {
            // StopSessionCore always returns true, so the task result tells nothing beyond the
            // fact that the task completed.
            return this.RunScoped<bool>(new ProgressFunc<bool>(StopSessionCore));
        }

        private object CaptureCollectState()
        {
            return null;
        }

        private void RestoreCollectState(object state, ProgressContext progress)
        {
        }

        public override SessionConfiguration GetConfiguration()
        {
            return configuration;
        }

        public override void SetConfiguration(SessionConfiguration value)
        {
            // Only a different instance triggers a DAC folder refresh. Assigning the same object
            // again, even after changing its contents, does not rebuild the folder.
            if (!object.ReferenceEquals(configuration, value))
            {
                configuration = value;
                RefreshDacFolder();
            }
        }

        public override bool ContainsProcess(int processId)
        {
            bool found;
            bool result;
            using (AcquireReadLock())
            {
                // TryGetValue leaves found false for an unknown id, so the method returns either
                // the stored flag or false.
                connectedProcesses.TryGetValue(processId, out found);
                result = found;
            }
            return result;
        }

        public override bool IsLocalOnly()
        {
            return false;
        }

        internal override void NotifyProcessesConnected()
        {
            base.NotifyProcessesConnected();
            SessionNotifier notifier = this.GetNotifier();
            if (notifier != null)
            {
                // Add is used as a first-time test, so each process produces a single "connected"
                // message even when this method is called many times.
                lock (reportedProcesses)
                {
                    foreach (ProfiledProcess process in GetProcesses())
                    {
                        if (reportedProcesses.Add(process))
                        {
                            notifier.ShowMessage(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", process.Info.Name));
                        }
                    }
                }
            }
        }

        public override GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(SessionProcessId sessionProcessId)
        {
            ProcessSession session;
            GaltaVan.Diagnostics.ProcessInfo info;
            using (AcquireReadLock())
            {
                session = FindSession(sessionProcessId);
                // Yields null when no process session matches the id.
                info = session != null ? session.GetProcessInfo() : null;
            }
            return info;
        }

        public override SessionState GetSessionState()
        {
            return sessionState;
        }

        public override string GetStopMessage()
        {
            return stopMessage;
        }

        public override StopReason GetStopReason()
        {
            return stopReason;
        }

        internal string GetDacFolder()
        {
            return dacFolder;
        }

        internal string GetDacFileName()
        {
            // Returns an empty string, not null, when no configuration has been set.
            if (configuration == null)
            {
                return string.Empty;
            }
            return configuration.DacFileName;
        }

        public override void RemoveProcessEntry(int processId)
        {
            using (AcquireWriteLock())
            {
                // An entry is removed only while the session is Running; in any other state it
                // stays.
                if (CurrentState == SessionState.Running)
                {
                    connectedProcesses.Remove(processId);
                }
            }
        }

        public override void FinishSession()
        {
            // EndSession runs inside an operation scope that is disposed even if EndSession
            // throws.
            using (BeginOperation())
            {
                this.EndSession();
            }
        }

        /// <summary>
        /// Connections are cleared under the write lock. The sessions are then copied under the
        /// read lock and released after that lock has been dropped, so Release never runs while the
        /// session lock is held.
        /// </summary>
        public override void ReleaseResources()
        {
            ProcessSession[] sessionArray;
            using (AcquireWriteLock())
            {
                foreach (ProfiledProcess process in GetProcesses())
                {
                    process.SetConnection(null);
                }
            }
            using (AcquireReadLock())
            {
                sessionArray = sessions.ToArray();
            }
            foreach (ProcessSession session in sessionArray)
            {
                session.Release();
            }
        }

        public override void ResumeLeakReporting(ProfiledProcess process)
        {
            // The lookup uses process.SessionId. A null result means no ProcessSession has that
            // id, and the method then throws InvalidOperationException.
            ProcessSession session = FindSession(process);
            if (session == null)
            {
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
            }
            session.ResumeLeakReport();
        }

        /// <summary>
        /// Only the Failed case uses message, placing it inside the text. A reason not listed here
        /// still updates stopReason but leaves stopMessage as it was.
        /// </summary>
        private void SetStopReason(StopReason reason, string message)
        {
            stopReason = reason;
            switch (reason)
            {
                case StopReason.TerminatedProcess:
                    stopMessage = "The profiled process has been terminated.";
                    break;
                case StopReason.ConnectionLost:
                    stopMessage = "The connection to the profiled process was lost and profiling ended.";
                    break;
                case StopReason.Canceled:
                    stopMessage = "Startup of the profiler was cancelled.";
                    break;
                case StopReason.OutOfMemory:
                    stopMessage = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                case StopReason.Failed:
                    stopMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", message);
                    break;
                case StopReason.AutoStopped:
                    stopMessage = "The profiling session was automatically stopped.";
                    break;
                case StopReason.User:
                    stopMessage = "The profiling session was stopped by the user.";
                    break;
            }
        }

        internal int NextId()
        {
            // Interlocked.Increment gives a unique id even when several threads call at once. If
            // idCounter starts at 0, the first id returned is 1.
            return Interlocked.Increment(ref idCounter);
        }

        private ProcessSession FindSession(ProfiledProcess process)
        {
            ProcessSession session = sessions.Find(process.SessionId.ToValue());
            return session;
        }

        private ProcessSession FindSession(SessionProcessId sessionProcessId)
        {
            ProcessSession session = sessions.Find(sessionProcessId.ToValue());
            return session;
        }

        internal void OnStarted()
        {
            RaiseStarted(EventArgs.Empty);
        }

        internal void RequestSnapshot(ProcessSession session, string name)
        {
            // The cap is checked twice: here to avoid queuing when the limit is already reached,
            // and again inside the queued action, because other triggered snapshots may run in
            // between. For example, with a cap of 3, a count of 2 and two queued requests, only
            // the first request collects; the second finds a count of 3 and skips.
            // CompleteSnapshotRequest runs on every path: in finally when the request is queued,
            // and directly when it is refused.
            if (triggeredSnapshotCount < Settings.MaxTriggeredSnapshots)
            {
                EnqueueAction("Collecting snapshot", new ProgressAction(progress =>
                {
                    try
                    {
                        try
                        {
                            if (triggeredSnapshotCount < Settings.MaxTriggeredSnapshots)
                            {
                                triggeredSnapshotCount++;
                                CollectSnapshotCore(name, SnapshotKind.Triggered, new ProfiledProcess[] { session.GetProcess() }, progress);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from the triggered collection are logged and not rethrown, so
                            // the queued task does not fail because of them.
                            log.Error("Exception when collecting triggered snapshot", ex);
                        }
                    }
                    finally
                    {
                        session.CompleteSnapshotRequest();
                    }
                }));
                return;
            }
            session.CompleteSnapshotRequest();
        }

        internal void OnSessionEnded()
        {
            RaiseSessionEnded(EventArgs.Empty);
        }

        internal override void ShutdownSession()
        {
            // The decision to finish is made under the read lock, but FinishSession is called only
            // after that lock is released.
            bool finish = false;
            ProcessSession[] sessionArray;
            using (AcquireReadLock())
            {
                if (sessionState == SessionState.Running || sessionState == SessionState.Paused)
                {
                    finish = true;
                }
            }
            if (finish)
            {
                FinishSession();
            }
            // Sessions are copied and the list cleared under the write lock, then disposed outside
            // it. Null entries are skipped, and the base shutdown runs last.
            using (AcquireWriteLock())
            {
                if (sessions != null)
                {
                    sessionArray = sessions.ToArray();
                    sessions.Clear();
                }
                else
                {
                    sessionArray = ArrayUtilities<ProcessSession>.Empty;
                }
            }
            foreach (ProcessSession session in sessionArray)
            {
                if (session != null)
                {
                    session.Dispose();
                }
            }
            base.ShutdownSession();
        }

        internal void OnPeakSnapshot(PeakSnapshotInfo info)
        {
            SaveStopState(new PeakSnapshotEventArgs(info));
        }

        internal override void RunAndWait(BackgroundTask task)
        {
            // The task is posted to the UI dispatcher and this thread blocks until the wait handle
            // is signalled. Without a dispatcher the method returns at once and the task is not
            // run here.
            if (uiDispatcher != null)
            {
                using (ManualResetEvent waitHandle = new ManualResetEvent(false))
                {
                    uiDispatcher.Post(task, waitHandle);
                    waitHandle.WaitOne();
                }
            }
        }

        public override string GetSymbolPath()
        {
            // Returns null when no symbol settings are set.
            if (symbolSettings == null)
            {
                return null;
            }
            return symbolSettings.GetSymbolPath();
        }

        internal void RequestStop(ProcessSession session, StopReason reason, string message)
        {
            // The stop is queued through EnqueueAction, so it runs later on the background queue
            // inside an operation scope.
            EnqueueAction("Stopping session", new ProgressAction(progress => StopProcess(session, reason, message, progress)));
        }

        internal bool QueryCanClose()
        {
            CancelEventArgs args = new CancelEventArgs();
            RaiseClosing(args);
            // True means a Closing handler set Cancel, vetoing the close.
            return args.Cancel;
        }

        private SessionListener[] GetListeners()
        {
            lock (listeners)
            {
                // The list is copied under the lock so that callers can iterate the listeners
                // without holding the lock.
                return listeners.ToArray();
            }
        }

        internal void OnStateChanged(SessionState state)
        {
            // The change is recorded before the event is raised, and the sleep-prevention state is
            // updated last.
            SaveStateChange(new SessionStateChangedEventArgs(state));
            RaiseStateChanged();
            UpdateActivityState();
        }

        internal void HandleStateChanged(ProcessSession session, SessionState state)
        {
            // Only a move from Paused to Running is passed up from a process session. Any other
            // reported state leaves the session state unchanged.
            if (state == SessionState.Running && sessionState == SessionState.Paused)
            {
                SetSessionState(SessionState.Running);
            }
        }

        protected virtual void OnBeforeCollect()
        {
        }

        protected virtual void OnSessionStart()
        {
            // These virtual hooks start the data collector and forward connections and request
            // changes to it. RemoteSession overrides them to skip the collector.
            GetDataCollector().Start();
        }

        protected virtual void OnProcessConnected(ProcessConnection connection, ProgressContext progress)
        {
            GetDataCollector().AddConnection(connection, progress);
        }

        protected virtual void OnRequestChanged(RequestInfo oldRequest, RequestInfo newRequest, ProgressContext progress)
        {
            GetDataCollector().UpdateRequest(oldRequest, newRequest, progress);
        }

        protected virtual void OnCollectionFinished(ProgressContext progress)
        {
        }

        internal void CollectProcesses(bool isPeak, ICollection<ProfiledProcess> processes, ProgressContext progress)
        {
            bool started = false;
            try
            {
                // The first pass checks whether any process has an active session and a connection
                // and is not excluded. If none qualifies, the method returns before started is
                // set, so none of the finishing steps run.
                bool hasCandidates = false;
                foreach (ProfiledProcess process in processes)
                {
                    ProcessSession session = FindSession(process);
                    if (session.IsActive() && process.Connection != null && !process.IsExcluded)
                    {
                        hasCandidates = true;
                    }
                }
                if (!hasCandidates)
                {
                    return;
                }
                started = true;
                ApplyPendingOptions();
                this.OnBeforeCollect();
                object state = CaptureCollectState();
                // The second pass collects every connected process that is not excluded, without
                // checking IsActive again.
                foreach (ProfiledProcess process in processes)
                {
                    if (process.Connection != null && !process.IsExcluded)
                    {
                        CollectProcess(process, false, progress);
                    }
                }
                progress.Complete();
                RestoreCollectState(state, progress);
            }
            finally
            {
                // Once a collection has started, OnCollectionFinished, SaveStopState and
                // EndCollect run in that order, even if collecting a process throws.
                if (started)
                {
                    OnCollectionFinished(progress);
                    SaveStopState(EventArgs.Empty);
                    this.EndCollect();
                }
            }
        }

        internal virtual bool CanCollect()
        {
            return true;
        }

        private void SetSessionState(SessionState state)
        {
            bool changed = false;
            // The state is changed and OnStateChanged is called under the write lock. Waiters on
            // the state lock are pulsed only after that lock is released, and only when the state
            // actually changed.
            using (AcquireWriteLock())
            {
                if (sessionState != state)
                {
                    sessionState = state;
                    this.OnStateChanged(sessionState);
                    changed = true;
                }
            }
            if (changed)
            {
                lock (GetStateLock())
                {
                    Monitor.PulseAll(GetStateLock());
                }
            }
        }

        private void AutoCollect()
        {
            log.Debug("autoCollect_Callback enter");
            // A read-lock check first ends the method if the session is no longer Running or the
            // timer is already gone.
            using (AcquireReadLock())
            {
                if (CurrentState != SessionState.Running || autoCollectTimer == null)
                {
                    log.Debug("Session no longer running, aborting auto collect.");
                    return;
                }
            }
            bool disposed = false;
            // Under the write lock the timer is disposed and cleared. Only a caller that found a
            // non-null timer sets disposed, so callbacks racing on the same timer queue at most
            // one auto snapshot.
            using (AcquireWriteLock())
            {
                log.Debug("Disposing autocollect timer.");
                if (autoCollectTimer != null)
                {
                    disposed = true;
                    autoCollectTimer.Dispose();
                }
                autoCollectTimer = null;
            }
            if (disposed)
            {
                log.Debug("Preparing autocollect.");
                EnqueueAction("Auto-collecting snapshot", new ProgressAction(CollectAutoSnapshot));
            }
            log.Debug("autoCollect_Callback leave");
        }

        /// <summary>
        /// Three settings are applied in turn: collect a triggered snapshot if allowed and under
        /// the cap, stop the session, and post ShowAssertionFailure to the UI when a dispatcher
        /// exists. Non-fatal exceptions are swallowed. Leak reporting is resumed afterwards, and
        /// that call throws InvalidOperationException if the process has no session.
        /// </summary>
        private void HandleFailedAssertion(BackgroundTask task, ProfiledProcess process, AssertionInfo[] assertions)
        {
            try
            {
                ProgressContext progress = task.Context.Progress;
                if (Settings.CollectOnAssertion && triggeredSnapshotCount < Settings.MaxTriggeredSnapshots)
                {
                    using (BeginOperation(task))
                    {
                        // The cap is checked again inside the operation scope, following the same
                        // pattern as RequestSnapshot.
                        if (triggeredSnapshotCount < Settings.MaxTriggeredSnapshots)
                        {
                            triggeredSnapshotCount++;
                            try
                            {
                                CollectSnapshotCore(null, SnapshotKind.Triggered, new ProfiledProcess[] { process }, progress);
                            }
                            catch (Exception ex)
                            {
                                ExceptionUtility.IsFatal(ex);
                            }
                        }
                    }
                }
                if (Settings.StopOnAssertion)
                {
                    using (BeginOperation(task))
                    {
                        progress.ReportStatus("Stopping Session after Failed Assertion", false);
                        StopCore(true, StopReason.User, null, progress);
                    }
                }
                if (Settings.BreakOnAssertion && uiDispatcher != null)
                {
                    GetUiInvoker().Post(new UiCallback(uiDispatcher.ShowAssertionFailure));
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtility.IsFatal(ex))
                {
                    throw;
                }
            }
            ResumeLeakReporting(process);
        }

        internal void EnqueueAction(string description, ProgressAction action)
        {
            // The description becomes an indeterminate progress step. The action runs inside an
            // operation scope tied to the task, and the scope is disposed even if the action
            // throws.
            this.EnqueueTask(new TaskCallback(task =>
            {
                ProgressContext progress = task.Context.Progress;
                progress.BeginStep(description, ProgressStyle.Indeterminate, false);
                using (BeginOperation(task))
                {
                    action(progress);
                }
            }));
        }

        private void ApplyPendingOptions()
        {
            using (AcquireWriteLock())
            {
                if (optionsChanged)
                {
                    // Each session receives its own clone of Options, so sessions never share one
                    // instance.
                    foreach (ProcessSession session in sessions)
                    {
                        session.ApplyOptions(Options.Clone());
                    }
                }
                // The flag is cleared whether or not it was set, and OnOptionsChanged sets it
                // again on the next change.
                optionsChanged = false;
            }
        }

        private void RefreshDacFolder()
        {
            // Any previously copied DAC file and its temp folder are deleted, and dacFolder is
            // reset to empty. As a result, a null configuration or an unlisted source leaves no
            // DAC folder at all.
            if (!string.IsNullOrEmpty(dacFilePath))
            {
                FileUtility.DeleteFile(dacFilePath);
                dacFilePath = null;
            }
            if (!string.IsNullOrEmpty(dacTempFolder))
            {
                FileUtility.DeleteDirectory(dacTempFolder);
                dacTempFolder = null;
            }
            dacFolder = string.Empty;
            if (configuration != null)
            {
                switch (configuration.DacSource)
                {
                    case DacSource.Folder:
                        // Folder source: the configured path is expanded and used directly, with
                        // no copying.
                        dacFolder = PathUtility.ExpandPath(configuration.DacFolder);
                        break;
                    case DacSource.File:
                        string dacFile = configuration.DacFile;
                        if (!string.IsNullOrEmpty(dacFile))
                        {
                            try
                            {
                                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dacFile);
                                bool is64Bit = ImageUtility.Is64BitImage(dacFile);
                                dacTempFolder = FileUtility.CreateTempDirectory();
                                string fileName;
                                if (string.IsNullOrEmpty(dacFileNameOverride))
                                {
                                    fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", is64Bit ? "AMD64" : "x86", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                                }
                                else
                                {
                                    fileName = dacFileNameOverride;
                                }
                                dacFilePath = Path.Combine(dacTempFolder, fileName);
                                FileUtility.PrepareFileTarget(dacFilePath);
                                File.Copy(dacFile, dacFilePath, true);
                                // dacFolder is set only after the copy succeeds. After a
                                // non-critical failure it stays empty, and any temp folder already
                                // created is deleted on the next refresh.
                                dacFolder = dacTempFolder;
                            }
                            catch (Exception ex)
                            {
                                // Critical exceptions are rethrown; all others are only logged.
                                if (ExceptionUtility.IsCritical(ex))
                                {
                                    throw;
                                }
                                log.Error("Failed to retrieve MsCorDacFolder form specific file.", ex);
                            }
                        }
                        break;
                }
            }
        }

        private void UpdateActivityState()
        {
            using (AcquireWriteLock())
            {
                // Paused counts as active. Sleep prevention is switched only when the active state
                // changes, so repeated calls in the same state neither enable nor disable it
                // twice.
                bool active = CurrentState == SessionState.Paused || CurrentState == SessionState.Running;
                if (active != isActive)
                {
                    if (active)
                    {
                        SleepPrevention.Enable();
                    }
                    else
                    {
                        SleepPrevention.Disable();
                    }
                    isActive = active;
                }
            }
        }

        private void AutoCollect_Callback(object state)
        {
            AutoCollect();
        }

        internal UploadProvider GetUploadService()
        {
            return uploadProvider;
        }

        internal void SetUploadService(UploadProvider provider)
        {
            uploadProvider = provider;
        }

        private void CollectPeakSnapshot(ProgressContext progress)
        {
            // Collects from every process returned by GetProcesses, with isPeak set to true.
            progress.BeginStep("Collecting peak snapshot", ProgressStyle.Indeterminate, false);
            CollectProcesses(true, GetProcesses(), progress);
        }

        private bool StopSessionCore(ProgressContext progress)
        {
            progress.BeginStep("Stopping session", ProgressStyle.Indeterminate, false);
            // Always records the stop as a user stop and returns true.
            StopCore(true, StopReason.User, null, progress);
            return true;
        }

        private void OnOptionsChanged(object sender, EventArgs e)
        {
            // Only sets the flag; ApplyPendingOptions pushes the options to the sessions at the
            // start of the next collection.
            optionsChanged = true;
        }

        private void CollectAutoSnapshot(ProgressContext progress)
        {
            CollectScheduledSnapshot(progress);
        }
    }
}
