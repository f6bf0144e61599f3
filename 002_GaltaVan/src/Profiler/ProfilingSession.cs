/*
 * Runs a memory-profiling session: public operations such as starting, stopping and collecting
 * snapshots are wrapped as session tasks, and each task calls a step method that works on the
 * per-process handlers in processTable. Shared state (session state, process flags, the handler
 * table, the auto-collect timer) is read under EnterRead and changed under EnterWrite scopes, and
 * handler arrays are copied out so that slow calls such as Interrupt, Release or Dispose run
 * outside the lock. Stopping goes from StopProcess per handler to EndSession once every handler
 * reports Stopped, with an optional peak snapshot taken on the way. SetState publishes each state
 * change through ChangeState, which refreshes the status and starts or ends activity monitoring,
 * and then wakes any threads waiting on the sync root. For dump-file targets, PrepareTarget copies
 * the given DAC file into a temporary folder under a version-based name and exposes that folder
 * through GetDacFolder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

using GaltaVan.Collections;

namespace Profiler
{
    /// <summary>
    /// Memory profiler session.
    /// </summary>
    internal partial class ProfilingSession : IProfilerSession
    {
        private static readonly NamedKey cacheLock = new NamedKey();
        private static readonly ITraceLog Log = TypeLoader.GetLog(typeof(IProfilerSession));
        private static readonly NamedKey stateLock = new NamedKey();
        private static readonly int[] attachProgressRange = new int[] { 39, 58, 61, 100 };
        private static readonly int[] dumpProgressRange = new int[] { 40, 60, 0, 100 };
        private static readonly NamedKey processLock = new NamedKey();
        private static readonly NamedKey pendingLock = new NamedKey();
        private static readonly NamedKey endLock = new NamedKey();
        private static readonly NamedKey cleanupLock = new NamedKey();
        private static readonly NamedKey snapshotLock = new NamedKey();

        /// <summary>
        /// Named progress steps, each paired with a number passed as given to ProgressEstimator
        /// when the type is first used.
        /// </summary>
        internal static readonly ProgressStep[] ProgressSteps = new ProgressStep[]
        {
            new ProgressStep(new NamedKey("csDbgOpenDumpFile"), 0.064),
            new ProgressStep(new NamedKey("csDbgTraverseHeap"), 4.5e-09),
            new ProgressStep(new NamedKey("csDbgLocateInstances"), 4.7e-10),
            new ProgressStep(new NamedKey("csDbgRetrieveHeapMemoryInfo"), 5.2e-11),
            new ProgressStep(new NamedKey("csDbgRetrieveModules"), 5.2e-10),
            new ProgressStep(new NamedKey("csDbgRetrieveTypeInfo"), 1.9e-09),
            new ProgressStep(new NamedKey("csDbgReportingInstanceTypes"), 8.1e-10),
            new ProgressStep(new NamedKey("csDbgReportingInstances"), -4.3),
            new ProgressStep(new NamedKey("csDbgEvaluteStaticFields"), 1.8e-09),
            new ProgressStep(new NamedKey("csDbgRetrieveNativeMemoryInfo"), 2.2e-10),
            new ProgressStep(new NamedKey("ReadSnapshotData"), -3.5),
            new ProgressStep(new NamedKey("InvestigatingReachableInstances"), 3.8e-10),
            new ProgressStep(new NamedKey("SavingTemporarySnapshotData"), 5.7e-10),
            new ProgressStep(new NamedKey("FinalizingSnapshotCollection"), 1.8e-09),
            new ProgressStep(new NamedKey("csPerformFirstGC"), 0.73),
            new ProgressStep(new NamedKey("csWaitForFinalizers"), 0.7),
            new ProgressStep(new NamedKey("csReportCallStacks"), 0.99),
            new ProgressStep(new NamedKey("csPerformSnapshotGC"), 0.48),
            new ProgressStep(new NamedKey("csReportingInstances"), 1.9),
            new ProgressStep(new NamedKey("csReportGCHandles"), 0.01),
            new ProgressStep(new NamedKey("resRetrieveStaticFields"), 0.53),
            new ProgressStep(new NamedKey("resEvaluateStaticFields"), 0.09),
            new ProgressStep(new NamedKey("csReportTypeCallStacks"), 0.32),
            new ProgressStep(new NamedKey("csHeapUtilization"), 0.081),
            new ProgressStep(new NamedKey("csMemoryRegions"), 3d),
            new ProgressStep(new NamedKey("csReportingUnmanagedInstances"), 0.62),
            new ProgressStep(new NamedKey("csReportResourceCallStacks"), 0.32)
        };

        private SessionOptions options;
        /// <summary>
        /// Per-process flags keyed by process id; a missing entry reads as false in GetProcessFlag.
        /// </summary>
        private Dictionary<int, bool> processFlags;
        private SessionState sessionState;
        private EndReason endReason;
        /// <summary>
        /// Set only by SetEndReason; reasons with no case there leave the previous text in place.
        /// </summary>
        private string statusMessage;
        /// <summary>
        /// Folder that holds the DAC for the current target; reset to empty on every PrepareTarget
        /// call and left empty when it cannot be found or copied.
        /// </summary>
        private string dacFolder;
        /// <summary>
        /// Path of the DAC copy made for a dump-file target, deleted at the start of the next
        /// PrepareTarget call.
        /// </summary>
        private string copiedDacPath;
        private string dacCopyFolder;
        private string dacFileName;
        /// <summary>
        /// Handlers for the profiled processes, looked up by the process id value; cleared and
        /// disposed in CloseSession.
        /// </summary>
        private ProcessTable processTable;
        /// <summary>
        /// Also used as the lock object while it is read in ReportConnectedProcesses.
        /// </summary>
        private TrackedSet<ProfiledProcess> connectedProcesses;
        private List<ISessionListener> listeners;
        /// <summary>
        /// Advanced only through Interlocked.Increment in NextSessionId, so the ids it hands out
        /// stay distinct across threads.
        /// </summary>
        private int sessionCounter;
        /// <summary>
        /// Cleared by AutoCollect, which disposes it the first time it fires, so each timer yields
        /// at most one auto-collection.
        /// </summary>
        private Timer autoCollectTimer;
        private FailureInfo failure;
        /// <summary>
        /// Set by OnSettingsChanged and consumed by ApplyPendingSettings, which pushes the settings
        /// to every handler only when this is true.
        /// </summary>
        private bool autoCollectPending;
        /// <summary>
        /// Tracks whether ActivityMonitor.Begin has been called without a matching End, so
        /// UpdateCollection calls each one only on a change.
        /// </summary>
        private bool collectionActive;
        private ISessionOwner sessionOwner;

        static ProfilingSession()
        {
            // The static constructor runs once per type, so the step table is registered a single
            // time before any session uses it.
            ProgressEstimator.Register(ProgressSteps);
        }

        public override SessionTask BeginPeakSnapshot()
        {
            // Takes the snapshot from every process returned by GetProcesses.
            return RunOperation(CollectPeakSnapshotStep);
        }

        public override SessionTask<int> CollectSnapshot(string name, SnapshotOptions snapshotOptions)
        {
            return RunOperation<int>(context =>
            {
                context.BeginStep("Collecting snapshot", ProgressMode.Normal, false);
                // The result of TakeSnapshot, taken over all current processes, becomes the value
                // of the returned task.
                return TakeSnapshot(name, snapshotOptions, GetProcesses(), context);
            });
        }

        public override SessionTask Start(TimeSpan timeout)
        {
            return RunOperation(context =>
            {
                context.BeginStep("Starting session", ProgressMode.Normal, false);
                StartCore(timeout, context);
            });
        }

        /// <summary>
        /// Wraps an action as a session task: activity tracking and the operation lock are set up
        /// on the calling thread, and the lock is entered only when the task body runs.
        /// </summary>
        internal SessionTask RunOperation(SessionAction action)
        {
            ActivityScope activity = BeginActivity();
            OperationLock operationLock = CreateOperationLock();
            // Acquire runs before the task exists and Enter runs inside it, so the lock is claimed
            // in the caller's order even though the work happens later.
            operationLock.Acquire();

            return SessionTask.FromAction(context =>
            {
                operationLock.Enter();
                try
                {
                    // Every handler is interrupted before the action runs, so the operation starts
                    // with no handler still busy with earlier work.
                    foreach (ProcessHandler handler in processTable)
                    {
                        handler.Interrupt();
                    }
                    action(context);
                }
                finally
                {
                    // The activity ends whether the action finishes or throws.
                    activity.Dispose();
                }
            });
        }

        private SessionTask StartTask(TaskAction action)
        {
            return SessionTask.Create(action);
        }

        public override SessionTask Stop()
        {
            // StopStep ends the session as stopped by the user and always returns true.
            return RunOperation<bool>(StopStep);
        }

        private object CaptureSnapshotState()
        {
            return null;
        }

        private void FinishSnapshot(object state, SessionContext context)
        {
        }

        public override SessionOptions Options
        {
            get
            {
                return options;
            }
            set
            {
                // The comparison is by reference for this type unless it overrides the operator;
                // assigning the same options object again does not rerun PrepareTarget.
                if (options != value)
                {
                    options = value;
                    PrepareTarget();
                }
            }
        }

        public override bool GetProcessFlag(int processId)
        {
            bool flag;
            using (SyncScope scope = EnterRead())
            {
                // TryGetValue leaves flag false when the id is unknown, so unknown processes
                // report false.
                processFlags.TryGetValue(processId, out flag);
            }
            return flag;
        }

        public override bool IsCollectionAvailable
        {
            get
            {
                return false;
            }
        }

        internal override void ReportConnectedProcesses()
        {
            base.ReportConnectedProcesses();

            // Create a log message for every existing connection.
            IEventLog log = GetEventLog();
            if (log != null)
            {
                // The loop logs only processes that GetProcesses returns and that are also in
                // connectedProcesses.
                lock (connectedProcesses)
                {
                    foreach (ProfiledProcess process in GetProcesses())
                    {
                        if (connectedProcesses.Contains(process))
                            log.Message(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", process.Info.Name));
                    }
                }
            }
        }

        public override GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(GaltaVan.Profiler.SessionProcessId processId)
        {
            GaltaVan.Diagnostics.ProcessInfo info;
            using (SyncScope scope = EnterRead())
            {
                ProcessHandler handler = FindHandler(processId);
                // Returns null when no handler is registered for the id.
                info = handler != null ? handler.GetProcessInfo() : null;
            }
            return info;
        }

        public override SessionState SessionState
        {
            get
            {
                return sessionState;
            }
        }

        public override string StatusMessage
        {
            get
            {
                return statusMessage;
            }
        }

        public override EndReason EndReason
        {
            get
            {
                return endReason;
            }
        }

        internal string GetDacFolder()
        {
            return dacFolder;
        }

        internal string GetTargetFileName()
        {
            if (options == null)
                return string.Empty;

            return options.TargetFile;
        }

        public override void ForgetProcess(int processId)
        {
            using (SyncScope scope = EnterWrite())
            {
                // Flags are removed only while the session is running; in any other state the call
                // does nothing.
                if (State == SessionState.Running)
                {
                    processFlags.Remove(processId);
                }
            }
        }

        public override void QuickStop()
        {
            using (BeginActivity())
            {
                QuickStopCore();
            }
        }

        private void QuickStopCore()
        {
            ProcessHandler[] handlers;

            using (TraceOperation.Begin(Log, "QuickStop"))
            {
                // The handlers are copied under the read lock and interrupted after it is
                // released, so Interrupt never runs while the session lock is held.
                using (SyncScope scope = EnterRead())
                {
                    handlers = processTable.ToArray();
                }

                foreach (ProcessHandler handler in handlers)
                    handler.Interrupt();

                // SessionContext.None is passed because a quick stop runs outside any session
                // task.
                EndSession(true, EndReason.QuickStop, null, SessionContext.None);
            }
        }

        public override void ReleaseAllProcesses()
        {
            ProcessHandler[] handlers;

            // Sync items are cleared under the write lock first; handlers are released afterwards
            // from a copy taken under a read lock.
            using (SyncScope scope = EnterWrite())
            {
                foreach (ProfiledProcess process in GetProcesses())
                {
                    process.SetSyncItem(null);
                }
            }

            using (SyncScope scope = EnterRead())
            {
                handlers = processTable.ToArray();
            }

            foreach (ProcessHandler handler in handlers)
            {
                handler.Release();
            }
        }

        public override void ResumeLeakReport(ProfiledProcess process)
        {
            ProcessHandler handler = FindHandler(process);
            // A process with no handler cannot have had a leak report to resume, so this is
            // treated as a usage error.
            if (handler == null)
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");

            handler.ResumeLeakReport();
        }

        private void SetEndReason(EndReason reason, string message)
        {
            // The reason is stored even when the switch has no message for it, such as QuickStop.
            endReason = reason;

            switch (reason)
            {
                case EndReason.UserStopped:
                    statusMessage = "The profiling session was stopped by the user.";
                    break;
                case EndReason.ProcessTerminated:
                    statusMessage = "The profiled process has been terminated.";
                    break;
                case EndReason.ConnectionLost:
                    statusMessage = "The connection to the profiled process was lost and profiling ended.";
                    break;
                case EndReason.StartupCancelled:
                    statusMessage = "Startup of the profiler was cancelled.";
                    break;
                case EndReason.OutOfMemory:
                    statusMessage = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                case EndReason.UnexpectedError:
                    // Only this reason includes the caller's message, e.g. message "disk full"
                    // gives: The profiling session was stopped unexpectedly, with the error: "disk
                    // full".
                    statusMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", message);
                    break;
                case EndReason.AutoStopped:
                    statusMessage = "The profiling session was automatically stopped.";
                    break;
                default:
                    break;
            }
        }

        internal int NextSessionId()
        {
            // Starts from the field's default of 0, so the first id is 1, then 2, and so on.
            return Interlocked.Increment(ref sessionCounter);
        }

        private ProcessHandler FindHandler(ProfiledProcess process)
        {
            ProcessHandler handler = processTable.Find(process.Id.ToValue());
            return handler;
        }

        private ProcessHandler FindHandler(GaltaVan.Profiler.SessionProcessId processId)
        {
            ProcessHandler handler = processTable.Find(processId.ToValue());
            return handler;
        }

        /// <summary>
        /// Returns true when the caller should stop here: either a dump-file target's DAC folder
        /// was just prepared, or the start operation reported an error, which is copied to
        /// ErrorMessage. Returns false when the start ran without an error message.
        /// </summary>
        internal bool TryStartSession(string dacName, bool initialCollect)
        {
            // An empty name keeps any earlier dacFileName; it is set before PrepareTarget because
            // PrepareTarget uses it to name the copied DAC.
            if (!string.IsNullOrEmpty(dacName))
                dacFileName = dacName;

            // TargetPrepared makes this preparation happen only once; later calls go straight to
            // the start operation.
            if (options != null && options.Kind == TargetKind.DumpFile && !TargetPrepared)
            {
                TargetPrepared = true;
                PrepareTarget();

                // If no DAC folder was produced, the method falls through and runs the normal
                // start operation.
                if (!string.IsNullOrEmpty(GetDacFolder()))
                {
                    return true;
                }
            }

            StartOperation operation = new StartOperation(this, StartSettings, initialCollect);
            RunGuarded(operation);

            if (operation.ErrorMessage != null)
            {
                ErrorMessage = operation.ErrorMessage;
                return true;
            }

            return false;
        }

        internal void RaiseStateChanged()
        {
            OnStateChanged(EventArgs.Empty);
        }

        internal void RaiseProcessUpdate()
        {
            OnProcessesUpdated(EventArgs.Empty);
        }

        internal override void CloseSession()
        {
            bool stop = false;

            ProcessHandler[] handlers;

            // The state is read under the read lock, but QuickStop runs after the lock is released
            // because it takes session locks itself.
            using (SyncScope scope = EnterRead())
            {
                if (sessionState == SessionState.Running || sessionState == SessionState.Stopping)
                {
                    stop = true;
                }
            }

            if (stop)
                QuickStop();

            using (SyncScope scope = EnterWrite())
            {
                // The table is cleared under the write lock so no other caller can still find
                // these handlers while they are disposed outside it.
                if (processTable != null)
                {
                    handlers = processTable.ToArray();
                    processTable.Clear();
                }
                else
                {
                    // A null table gives an empty array, so the dispose loop simply does nothing.
                    handlers = ArrayUtilities<ProcessHandler>.Empty;
                }
            }

            foreach (ProcessHandler handler in handlers)
            {
                if (handler != null)
                    handler.Dispose();
            }

            base.CloseSession();
        }

        internal void RaisePeakSnapshot(GaltaVan.Profiler.PeakSnapshotInfo info)
        {
            OnPeakSnapshotCollected(new PeakSnapshotEventArgs(info));
        }

        internal override void RunAndWait(SessionTask task)
        {
            // With no dispatcher the task is not run and the call returns at once.
            if (Dispatcher != null)
            {
                using (ManualResetEvent finished = new ManualResetEvent(false))
                {
                    Dispatcher.Post(task, finished);
                    // Blocks the caller until the posted task sets the event.
                    finished.WaitOne();
                }
            }
        }

        public override string GetFailureMessage()
        {
            if (failure == null)
                return null;

            return failure.GetMessage();
        }

        internal void StopSession(ProcessHandler handler, EndReason reason, string message)
        {
            // Runs StopProcess as a separate session task under the step name "Stopping session".
            RunInSession("Stopping session", context => StopProcess(handler, reason, message, context));
        }

        internal bool RequestCancel()
        {
            CancelEventArgs args = new CancelEventArgs();
            OnCancelRequested(args);
            // Returns true when any handler of the cancel event set Cancel.
            return args.Cancel;
        }

        private ISessionListener[] GetListeners()
        {
            // The list is copied under its own lock so callers can loop over listeners without
            // holding that lock.
            lock (listeners)
            {
                return listeners.ToArray();
            }
        }

        /// <summary>
        /// Called by SetState while the write lock is held: it publishes the new state, then
        /// refreshes the status and the activity monitoring that depends on it.
        /// </summary>
        internal void ChangeState(SessionState state)
        {
            OnStateNotice(new SessionNotice(state));
            UpdateStatus();
            UpdateCollection();
        }

        internal void OnProcessStateChanged(ProcessHandler handler, SessionState state)
        {
            // A process that reports Running while the session is stopping moves the session back
            // to Running; every other combination leaves the state unchanged.
            if (state == SessionState.Running && sessionState == SessionState.Stopping)
            {
                SetState(SessionState.Running);
            }
        }

        protected virtual void OnStarting()
        {
        }

        protected virtual void OnStopping()
        {
            GetNotifier().NotifyStopping();
        }

        protected virtual void OnProcessStop(SyncItem item, SessionContext context)
        {
            GetNotifier().NotifyProcessStop(item, context);
        }

        protected virtual void OnSnapshotCompare(SettingsChange previous, SettingsChange current, SessionContext context)
        {
            GetNotifier().NotifySnapshotCompare(previous, current, context);
        }

        protected virtual void OnStopped(SessionContext context)
        {
        }

        /// <summary>
        /// First checks whether any of the given processes can give a snapshot and returns with no
        /// side effects if none can; otherwise applies pending settings and collects from each live
        /// process that has a heap listener. The stop and snapshot events in the finally block are
        /// raised only when collection started, including when it throws.
        /// </summary>
        internal void CollectPeakSnapshot(bool peak, ICollection<ProfiledProcess> processes, SessionContext context)
        {
            bool started = false;
            try
            {
                bool collectable = false;
                foreach (ProfiledProcess process in processes)
                {
                    ProcessHandler handler = FindHandler(process);
                    if (handler.CanCollectSnapshot() && process.HeapListener != null && !process.IsTerminated)
                        collectable = true;
                }

                if (!collectable)
                    return;

                started = true;
                // Pending settings are pushed to the handlers before collection so the snapshot
                // uses the latest settings.
                ApplyPendingSettings();
                OnStarting();

                object state = CaptureSnapshotState();
                foreach (ProfiledProcess process in processes)
                {
                    if (process.HeapListener != null && !process.IsTerminated)
                        CollectProcessSnapshot(process, false, context);
                }

                context.Complete();
                FinishSnapshot(state, context);
            }
            finally
            {
                if (started)
                {
                    OnStopped(context);
                    OnPeakSnapshotCollected(EventArgs.Empty);
                    NotifySnapshotsChanged();
                }
            }
        }

        internal virtual bool CanStop
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Stops one handler and ends the whole session only once every handler in the table
        /// reports Stopped; an empty table counts as all stopped.
        /// </summary>
        private void StopProcess(ProcessHandler handler, EndReason reason, string message, SessionContext context)
        {
            Log.Verbose("Stopping profiled process.");

            SetEndReason(reason, message);
            // CompleteStop runs only when BeginStop returns true.
            bool frozen = handler.BeginStop(context, true, reason, message);
            if (frozen)
                handler.CompleteStop(context, true, reason, message);

            ProfiledProcess process = handler.GetProcess();
            // The runtime module is read from the handler before any peak snapshot is collected.
            RuntimeModule = handler.GetRuntimeModule();

            // A peak snapshot is taken on stop only when CollectPeakOnStop is set, the stop is not
            // a quick stop, and the process is alive, has a heap listener and its handler can
            // collect.
            if (reason != EndReason.QuickStop && CollectPeakOnStop && handler.CanCollectSnapshot() && process.HeapListener != null && !process.IsTerminated)
            {
                SessionContext peakContext = context.CreateChild("Collecting peak snapshot", ProgressMode.Normal, false);
                CollectPeakSnapshot(false, new ProfiledProcess[] { process }, peakContext);
            }

            bool allStopped = true;
            using (SyncScope scope = EnterRead())
            {
                foreach (ProcessHandler other in processTable)
                {
                    if (other.GetState() != SessionState.Stopped)
                    {
                        allStopped = false;
                        break;
                    }
                }
            }

            // IsStarted keeps EndSession from running for a session that never started.
            if (allStopped && IsStarted)
            {
                EndSession(true, reason, message, context);
            }
        }

        /// <summary>
        /// Changes the state under the write lock and, only if the value really changed, wakes
        /// every thread waiting on the sync root once the write lock is released.
        /// </summary>
        private void SetState(SessionState state)
        {
            bool changed = false;
            using (SyncScope scope = EnterWrite())
            {
                if (sessionState != state)
                {
                    sessionState = state;
                    ChangeState(sessionState);
                    changed = true;
                }
            }

            if (changed)
            {
                object syncRoot = GetSyncRoot();
                lock (syncRoot)
                {
                    // PulseAll needs the monitor to be held, hence the lock around it.
                    Monitor.PulseAll(syncRoot);
                }
            }
        }

        private void AutoCollect()
        {
            Log.Verbose("autoCollect_Callback enter");
            // A first quick check under the read lock drops callbacks that arrive after the
            // session has left Running or the timer was cleared.
            using (SyncScope scope = EnterRead())
            {
                if (State != SessionState.Running || autoCollectTimer == null)
                {
                    Log.Verbose("Session no longer running, aborting auto collect.");
                    return;
                }
            }

            bool collect = false;

            using (SyncScope scope = EnterWrite())
            {
                Log.Verbose("Disposing autocollect timer.");

                // The timer is checked again under the write lock because another callback may
                // have disposed it between the two locks; only the caller that finds it non-null
                // collects.
                if (autoCollectTimer != null)
                {
                    collect = true;
                    autoCollectTimer.Dispose();
                }
                autoCollectTimer = null;
            }

            if (collect)
            {
                Log.Verbose("Preparing autocollect.");
                // The collection runs as a new session task, not on the timer callback thread.
                RunInSession("Auto-collecting snapshot", AutoCollectStep);
            }

            Log.Verbose("autoCollect_Callback leave");
        }

        /// <summary>
        /// Returns null when current is null; reuses previous when the resolved reference is the
        /// same object as previous's; asks the module provider for a change for any other non-null
        /// reference; and returns SettingsChange.Empty when the reference resolves to
        /// ModuleReference.Null.
        /// </summary>
        private SettingsChange ResolveChange(SettingsChange current, SettingsChange previous, SessionContext context)
        {
            SettingsChange result = null;

            if (current != null)
            {
                ModuleReference reference = ((ISessionHost)this).ModuleResolver.Resolve(current.GetReference());

                if (previous != null && ReferenceEquals(previous.GetReference(), reference))
                {
                    result = previous;
                }
                else if (!ReferenceEquals(reference, ModuleReference.Null))
                {
                    result = GetModuleProvider().GetChange(FindSession(reference.ProcessRef), reference, context);
                }
                else
                    result = SettingsChange.Empty;
            }

            return result;
        }

        internal void RunInSession(string stepName, SessionAction action)
        {
            StartTask(task =>
            {
                SessionContext context = task.Info.Context;
                // The step begins before EnterTask, so progress shows the step name even while the
                // task scope is being entered.
                context.BeginStep(stepName, ProgressMode.Normal, false);
                using (EnterTask(task))
                {
                    action(context);
                }
            });
        }

        private void ApplyPendingSettings()
        {
            using (SyncScope scope = EnterWrite())
            {
                if (autoCollectPending)
                {
                    foreach (ProcessHandler handler in processTable)
                    {
                        // Each handler gets its own clone, so one handler changing its settings
                        // does not affect the others.
                        handler.ApplySettings(Settings.Clone());
                    }
                }
                // The flag is cleared whether or not settings were pushed, so each settings change
                // is applied at most once.
                autoCollectPending = false;
            }
        }

        /// <summary>
        /// Removes any DAC copy left by an earlier call, then sets dacFolder for the current
        /// options: found by process id for an attached process, or a temporary copy of the given
        /// DAC file for a dump file. Every other case leaves dacFolder empty.
        /// </summary>
        private void PrepareTarget()
        {
            if (!string.IsNullOrEmpty(copiedDacPath))
            {
                FileUtility.DeleteFile(copiedDacPath);
                copiedDacPath = null;
            }

            if (!string.IsNullOrEmpty(dacCopyFolder))
            {
                FileUtility.DeleteDirectory(dacCopyFolder);
                dacCopyFolder = null;
            }

            dacFolder = string.Empty;

            if (options == null)
                return;

            // Target kinds other than these two keep the empty folder.
            switch (options.Kind)
            {
                case TargetKind.ProcessAttach:
                    dacFolder = DacLocator.FindDacFolder(options.ProcessId);
                    break;
                case TargetKind.DumpFile:
                    string dacPath = options.DacFilePath;
                    if (!string.IsNullOrEmpty(dacPath))
                    {
                        try
                        {
                            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dacPath);

                            bool is64Bit = NativeMethods.Is64BitImage(dacPath);
                            // mscordacwks_AMD64_AMD64_2.0.50727.4927.dll

                            dacCopyFolder = FileUtility.CreateTempFolder();

                            string dacDllFileName;

                            if (string.IsNullOrEmpty(dacFileName))
                            {
                                dacDllFileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
                                    is64Bit ? "AMD64" : "x86",
                                    versionInfo.FileMajorPart,
                                    versionInfo.FileMinorPart,
                                    versionInfo.FileBuildPart,
                                    versionInfo.FilePrivatePart);
                            }
                            else
                                dacDllFileName = dacFileName;

                            copiedDacPath = Path.Combine(dacCopyFolder, dacDllFileName);

                            FileUtility.EnsureFileDirectoryExists(copiedDacPath);

                            // An existing file at the destination is overwritten.
                            File.Copy(dacPath, copiedDacPath, true);

                            // The folder is set only after the copy succeeds, so any failure above
                            // leaves dacFolder empty.
                            dacFolder = dacCopyFolder;
                        }
                        catch (Exception x)
                        {
                            // Critical exceptions are rethrown; any other failure is logged and
                            // the target keeps an empty DAC folder.
                            if (ExceptionHelper.IsCritical(x))
                                throw;

                            Log.Warning("Failed to retrieve MsCorDacFolder form specific file.", x);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        private void UpdateCollection()
        {
            using (SyncScope scope = EnterWrite())
            {
                // Monitoring counts as active in both Running and Stopping, so it keeps going
                // while a stop is in progress.
                bool active = State == SessionState.Stopping || State == SessionState.Running;
                if (active != collectionActive)
                {
                    if (active)
                        ActivityMonitor.Begin();
                    else
                        ActivityMonitor.End();

                    collectionActive = active;
                }
            }
        }

        /// <summary>
        /// Timer callback; it runs on a timer thread, which is why AutoCollect takes the session
        /// locks itself.
        /// </summary>
        private void OnAutoCollectTimer(object state)
        {
            AutoCollect();
        }

        internal ISessionOwner GetSessionOwner()
        {
            return sessionOwner;
        }

        internal void SetSessionOwner(ISessionOwner owner)
        {
            sessionOwner = owner;
        }

        private void CollectPeakSnapshotStep(SessionContext context)
        {
            context.BeginStep("Collecting peak snapshot", ProgressMode.Normal, false);
            // Collects from every process that GetProcesses returns.
            CollectPeakSnapshot(true, GetProcesses(), context);
        }

        private bool StopStep(SessionContext context)
        {
            context.BeginStep("Stopping session", ProgressMode.Normal, false);
            EndSession(true, EndReason.UserStopped, null, context);
            return true;
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            // Only raises the flag; the settings reach the handlers at the next
            // ApplyPendingSettings call.
            autoCollectPending = true;
        }

        private void AutoCollectStep(SessionContext context)
        {
            CollectAutoSnapshot(context);
        }
    }
}
