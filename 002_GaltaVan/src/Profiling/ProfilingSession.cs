/*
 * Runs a profiling session: it starts the session against its target descriptors, collects
 * snapshots, stops the session and releases its resources. Public operations go through RunAction
 * or RunWithResult. Both enter an exclusive scope and attach a dispatcher on the calling thread,
 * then return a task that quick-stops each process, runs the work and disposes the scope. Work
 * raised from process or timer callbacks, such as triggered snapshots, stops and auto-collect, is
 * queued through RunWithMessage to the host callback queue instead. State changes go through
 * SetState, which raises events, updates the power guard and pulses the state lock that
 * StartAndWait waits on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Collections;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler;

namespace Profiling
{
    internal partial class ProfilingSession : ProfilingSessionBase
    {
        /// <summary>
        /// Resolves the shared logger, builds the table of named progress steps with their weights,
        /// and registers that table once for the type.
        /// </summary>
        static ProfilingSession()
        {
            log = TypeLoader.GetLog(typeof(ProfilingSessionBase));
            progressSteps = new ProgressStep[]
            {
                new ProgressStep(new StepLabel("OpenDumpFile"), 0.064),
                new ProgressStep(new StepLabel("csTraverseHeap"), 4.5e-09),
                new ProgressStep(new StepLabel("csLocateInstances"), 4.7e-10),
                new ProgressStep(new StepLabel("csRetrieveHeapMemoryInfo"), 5.2e-11),
                new ProgressStep(new StepLabel("csRetrieveModules"), 5.2e-10),
                new ProgressStep(new StepLabel("csRetrieveTypeInfo"), 1.9e-09),
                new ProgressStep(new StepLabel("csReportingInstanceTypes"), 8.1e-10),
                new ProgressStep(new StepLabel("csReportingInstances"), -4.3),
                new ProgressStep(new StepLabel("csEvaluteStaticFields"), 1.8e-09),
                new ProgressStep(new StepLabel("csRetrieveNativeMemoryInfo"), 2.2e-10),
                new ProgressStep(new StepLabel("ReadSnapshotData"), -3.5),
                new ProgressStep(new StepLabel("InvestigatingReachableInstances"), 3.8e-10),
                new ProgressStep(new StepLabel("SavingTemporarySnapshotData"), 5.7e-10),
                new ProgressStep(new StepLabel("FinalizingSnapshotCollection"), 1.8e-09)
            };
            ProgressRegistry.Register(progressSteps);
        }

        /// <summary>
        /// Runs PeakSnapshotAction through RunAction, so it gets the same exclusive scope and
        /// quick-stop of processes as every other public operation.
        /// </summary>
        public override SessionTask RequestPeakSnapshot()
        {
            return this.RunAction(new SessionAction(this.PeakSnapshotAction));
        }

        /// <summary>
        /// The task's result is the id that TakeSnapshot assigns, taken over all current snapshot
        /// targets. The exclusive scope is entered when this method is called, not when the task
        /// runs.
        /// </summary>
        public override SessionResult<int> CollectSnapshot(string snapshotName, SnapshotKind snapshotKind)
        {
            return this.RunWithResult<int>(delegate(OperationContext context)
            {
                context.SetMessage("Collecting snapshot", MessageCategory.Progress, false);
                return this.TakeSnapshot(snapshotName, snapshotKind, this.GetSnapshotTargets(), context);
            });
        }

        /// <summary>
        /// The returned task blocks inside StartAndWait until some process reaches Running, the
        /// timeout runs out, or the context is cancelled.
        /// </summary>
        public override SessionTask StartSession(TimeSpan timeout)
        {
            return this.RunAction(delegate(OperationContext context)
            {
                context.SetMessage("Starting session", MessageCategory.Progress, false);
                this.StartAndWait(timeout, context);
            });
        }

        /// <summary>
        /// The exclusive scope is entered and the dispatcher attached at once on the caller's
        /// thread. The scope is disposed only in the task body's finally, so it stays held until
        /// the work returns or throws.
        /// </summary>
        internal SessionResult<TResult> RunWithResult<TResult>(ResultFunc<TResult> function)
        {
            ExclusiveScope exclusiveScope = this.EnterExclusive();
            var dispatcher = this.GetDispatcher();
            dispatcher.Attach();
            return SessionTask.FromFunc<TResult>(delegate(OperationContext context)
            {
                // The task body may run on a different thread from the one that called Attach, so
                // the dispatcher is set up for the running thread first.
                dispatcher.InitThreadDispatcher();
                try
                {
                    // Each known process is quick-stopped before the function runs, so the work
                    // sees the processes halted.
                    foreach (ProcessSession process in this.processes)
                    {
                        process.QuickStop();
                    }
                    return function(context);
                }
                finally
                {
                    exclusiveScope.Dispose();
                }
            });
        }

        /// <summary>
        /// Same pattern as RunWithResult, for work that returns no value.
        /// </summary>
        internal SessionTask RunAction(SessionAction action)
        {
            ExclusiveScope exclusiveScope = this.EnterExclusive();
            var dispatcher = this.GetDispatcher();
            dispatcher.Attach();
            return SessionTask.FromAction(delegate(OperationContext context)
            {
                dispatcher.InitThreadDispatcher();
                try
                {
                    foreach (ProcessSession process in this.processes)
                    {
                        process.QuickStop();
                    }
                    action(context);
                }
                finally
                {
                    exclusiveScope.Dispose();
                }
            });
        }

        /// <summary>
        /// Serves as the host callback in StartAndWait and as the target of RunWithMessage. It
        /// wraps the callback in a task without entering the exclusive scope.
        /// </summary>
        private SessionTask QueueCallback(SessionCallback callback)
        {
            return SessionTask.FromCallback(callback);
        }

        public override SessionTask RequestStop()
        {
            // StopAction always returns true. The caller receives the result task only as a plain
            // SessionTask.
            return this.RunWithResult<bool>(new ResultFunc<bool>(this.StopAction));
        }

        public override ProfilerTarget GetTarget()
        {
            return target;
        }

        public override void SetTarget(ProfilerTarget value)
        {
            // The check compares references, so assigning the same instance again does not rebuild
            // the temporary DAC files. A different instance always triggers UpdateDacFolder, even
            // if it holds equal values.
            if (!ReferenceEquals(target, value))
            {
                target = value;
                UpdateDacFolder();
            }
        }

        public override bool HasSnapshot(int snapshotId)
        {
            bool result;
            using (LockEntry())
            {
                // TryGetValue leaves result false for an unknown id, so an unknown id and a stored
                // false give the same answer.
                snapshots.TryGetValue(snapshotId, out result);
            }
            return result;
        }

        public override bool IsPeakCapable()
        {
            return false;
        }

        public override ProcessInfo GetProcessInfo(SessionProcessId processId)
        {
            ProcessInfo result;
            using (LockEntry())
            {
                // A missing process yields null rather than an exception.
                ProcessSession process = GetSessionProcess(processId);
                result = process != null ? process.GetProcessInfo() : null;
            }
            return result;
        }

        public override SessionState GetState()
        {
            return state;
        }

        public override string GetStopMessage()
        {
            return stopReasonMessage;
        }

        public override SessionStopReason GetStopReason()
        {
            return stopReason;
        }

        internal string GetDacFolder()
        {
            return dacFolder;
        }

        internal string GetTargetName()
        {
            // A missing target gives an empty name, not null.
            if (target == null)
                return string.Empty;

            return target.Name;
        }

        public override void RemoveSnapshot(int snapshotId)
        {
            using (LockEntryOuter())
            {
                // Removal happens only while the session is Running. In any other state the
                // request is ignored.
                if (CurrentState == SessionState.Running)
                {
                    snapshots.Remove(snapshotId);
                }
            }
        }

        public override void ShutdownSession()
        {
            // The quick stop runs inside the same exclusive scope that RunAction and RunWithResult
            // hold.
            using (EnterExclusive())
            {
                this.QuickStop();
            }
        }

        private void QuickStop()
        {
            ProcessSession[] processArray;
            using (TraceScopes.Enter(log, "QuickStop"))
            {
                // The process list is copied under the lock, and the processes are stopped after
                // the lock is released, so LockEntry is not held while each process stops.
                using (LockEntry())
                {
                    processArray = processes.ToArray();
                }
                foreach (ProcessSession process in processArray)
                {
                    process.QuickStop();
                }
                // Stops the base session with reason Unknown, no message and no operation context.
                this.StopBase(true, SessionStopReason.Unknown, null, OperationContext.None);
            }
        }

        public override void ReleaseProcesses()
        {
            ProcessSession[] processArray;
            // Clears the owner of each snapshot target under the outer lock first. Then it copies
            // the process list under the inner lock and releases each process with no lock held.
            using (LockEntryOuter())
            {
                foreach (SnapshotTarget snapshotTarget in GetSnapshotTargets())
                {
                    snapshotTarget.SetOwner(null);
                }
            }

            using (LockEntry())
            {
                processArray = processes.ToArray();
            }
            foreach (ProcessSession process in processArray)
            {
                process.Release();
            }
        }

        public override void ResumeLeakReport(SnapshotTarget snapshotTarget)
        {
            ProcessSession process = GetProcessSession(snapshotTarget);

            // A target with no process session means no leak report is waiting to resume.
            if (process == null)
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");

            process.ResumeLeaks();
        }

        /// <summary>
        /// Stores the reason and picks a fixed user-facing text. The message argument is used only
        /// for UnexpectedError; for example, "disk full" gives ...with the error: "disk full". For
        /// Unknown, or any reason without a case, the previous stopReasonMessage is kept.
        /// </summary>
        private void SetStopReason(SessionStopReason stopReason, string message)
        {
            this.stopReason = stopReason;

            switch (stopReason)
            {
                case SessionStopReason.ProfiledProcessExited:
                    this.stopReasonMessage = "The profiled process has been terminated.";
                    break;
                case SessionStopReason.ConnectionLost:
                    this.stopReasonMessage = "The connection to the profiled process was lost and profiling ended.";
                    break;
                case SessionStopReason.StartupCancelled:
                    this.stopReasonMessage = "Startup of the profiler was cancelled.";
                    break;
                case SessionStopReason.OutOfMemory:
                    this.stopReasonMessage = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                case SessionStopReason.UnexpectedError:
                    this.stopReasonMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", message);
                    break;
                case SessionStopReason.LimitsExceeded:
                    this.stopReasonMessage = "The profiling session was automatically stopped.";
                    break;
                case SessionStopReason.UserRequested:
                    this.stopReasonMessage = "The profiling session was stopped by the user.";
                    break;
                default:
                    break;
            }
        }

        internal int NextSnapshotId()
        {
            // The atomic increment gives concurrent callers distinct ids. If the field starts at
            // 0, the first id is 1.
            return Interlocked.Increment(ref nextSnapshotId);
        }

        /// <summary>
        /// Steps run in this order: runtime validation, a cancel check, the OnStarting hook, id
        /// allocation, opening the collection, counting, naming, registering the record, requesting
        /// leak data per target, then configuration. On failure, a record already registered is
        /// removed and its files deleted before the exception is rethrown. The finally block runs
        /// on both paths. It resets SourceFilePath, calls OnBeginSession, completes pending line
        /// statistics and reinitializes thread instance data.
        /// </summary>
        internal int TakeSnapshot(string name, SnapshotKind snapshotKind, ICollection<SnapshotTarget> snapshotTargets, OperationContext context)
        {
            ValidateRuntimeCollection();

            context.ThrowIfCancelled();

            OnStarting();

            SnapshotRecord record = null;
            int snapshotId;
            string snapshotName;
            try
            {
                snapshotId = NextSnapshotId();
                BeginSnapshotCollection();
                // Debug snapshots are not counted, so default names number only regular snapshots.
                // After two regular snapshots and one debug snapshot, the next regular default is
                // "Snapshot 3 at ...".
                if (snapshotKind != SnapshotKind.Debug)
                {
                    snapshotCollectionCount++;
                }

                snapshotName = EnsureSnapshotName(name, snapshotKind);
                record = new SnapshotRecord(SnapshotCollection, snapshotId, snapshotName, snapshotKind);

                // It is important to queue the snapshot creation BEFORE the runtimes which may report interactions
                SnapshotCollection.AddSnapshot(record);

                // Each target reports its leak data into the same record that was queued above.
                foreach (SnapshotTarget snapshotTarget in snapshotTargets)
                {
                    RequestLeakData(snapshotTarget, record, snapshotKind, false, context);
                }

                // Configuration may be null here, in which case no per-snapshot configuration is
                // applied.
                if (Configuration != null)
                {
                    Configuration.ConfigureNewSnapshot(this, snapshotKind);
                }
                int id = snapshotId;

                return id;
            }
            catch
            {
                // record is still null when the failure came before it was created, so there is
                // nothing registered to undo.
                if (record != null)
                {
                    SnapshotCollection.RemoveSnapshot(record);
                    CleanupSnapshot(record);
                }
                throw;
            }
            finally
            {
                // SourceFilePath is reset only after EnsureSnapshotName has read it for dump-file
                // names.
                this.SourceFilePath = string.Empty;
                this.OnBeginSession(context);

                CompletePendingLineStats();

                ReinitThreadInstanceData();
            }
        }

        private ProcessSession GetSessionProcess(SessionProcessId processId)
        {
            // The lookup uses the raw id value. Callers such as GetProcessInfo hold LockEntry
            // around it.
            ProcessSession result = processes.FindById(processId.ToValue());
            return result;
        }

        internal void NotifyStateChanged()
        {
            this.OnSessionChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Called when a process hits a trigger. The limit is checked here to avoid queueing past
        /// it, and again inside the action because the count may have grown before the action runs.
        /// For example, with a limit of 5 and a count of 4, two queued triggers both pass the first
        /// check, and the second one to run sees 5 and skips.
        /// </summary>
        internal void CollectForProcess(ProcessSession process, string name)
        {
            if (triggeredSnapshotCount < SessionLimits.MaxTriggeredSnapshots)
            {
                string strTask = "Collecting snapshot";
                SessionAction action = delegate(OperationContext context)
                {
                    try
                    {
                        if (triggeredSnapshotCount < SessionLimits.MaxTriggeredSnapshots)
                        {
                            triggeredSnapshotCount++;
                            TakeSnapshot(name, SnapshotKind.Leaked, new SnapshotTarget[] { process.GetSnapshotTarget() }, context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed so that a failed triggered snapshot does
                        // not fail the queued callback.
                        log.Error("Exception when collecting triggered snapshot", ex);
                    }
                    finally
                    {
                        // If we rethrow any exception the triggered leak report would not work
                        // anymore. Try catch block to protect this.
                        process.ContinueAfterTrigger();
                    }
                };

                RunWithMessage(strTask, action);

                return;
            }

            // Over the limit no snapshot is taken, but the process is still told to continue.
            process.ContinueAfterTrigger();
        }

        internal void NotifyDataChanged()
        {
            this.OnDataChanged(EventArgs.Empty);
        }

        internal override void ReleaseResources()
        {
            // Whether to shut down is decided under the lock, but ShutdownSession is called
            // outside it because it enters the exclusive scope.
            bool isRunning = false;
            ProcessSession[] processArray;
            using (LockEntry())
            {
                if (state == SessionState.Running || state == SessionState.Initializing)
                {
                    isRunning = true;
                }
            }

            if (isRunning)
            {
                ShutdownSession();
            }

            // The process list is emptied under the outer lock so later calls see no processes. A
            // null list is treated as empty. Each process is then disposed outside the lock, and
            // null entries are skipped.
            using (LockEntryOuter())
            {
                if (processes != null)
                {
                    processArray = processes.ToArray();
                    processes.Clear();
                }
                else
                {
                    processArray = ArrayUtilities<ProcessSession>.Empty;
                }
            }

            foreach (ProcessSession process in processArray)
            {
                if (process != null)
                    process.Dispose();
            }

            // The base resources are released last, after all processes are disposed.
            base.ReleaseResources();
        }

        internal override void SuspendProcesses()
        {
            // Base suspension comes first. Each non-null process is then suspended with the
            // configured wait and poll times while the outer lock is held, and status is refreshed
            // only after the lock is released.
            base.SuspendProcesses();
            using (LockEntryOuter())
            {
                foreach (ProcessSession process in processes)
                {
                    if (process != null)
                        process.Suspend(SessionLimits.SuspendWaitTime, SessionLimits.SuspendPollTime);
                }
            }
            RefreshStatus();
        }

        internal void NotifyPeakSnapshot(PeakSnapshotInfo peakSnapshotInfo)
        {
            this.OnPeakSnapshot(new PeakSnapshotEventArgs(peakSnapshotInfo));
        }

        public override string GetSessionDescription()
        {
            // Null until StartAndWait has created the host; after that, the host's address.
            if (Host == null)
                return null;

            return Host.GetAddress();
        }

        /// <summary>
        /// The stop is queued through the host callback queue instead of running on the caller's
        /// thread.
        /// </summary>
        internal void StopProcess(ProcessSession process, SessionStopReason stopReason, string reasonMessage)
        {
            SessionAction action = delegate(OperationContext context)
            {
                this.StopSessionImpl(process, stopReason, reasonMessage, context);
            };

            string strTask = "Stopping session";

            RunWithMessage(strTask, action);
        }

        /// <summary>
        /// Raises the cancel request and returns the final Cancel value. True means a handler asked
        /// not to proceed.
        /// </summary>
        internal bool ConfirmStop()
        {
            CancelEventArgs args = new CancelEventArgs();
            OnRequestingCancel(args);
            return args.Cancel;
        }

        /// <summary>
        /// Blocking start.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="context"></param>
        internal void StartAndWait(TimeSpan timeout, OperationContext context)
        {
            // Only a NotStarted session may start, so a second call throws.
            if (state != SessionState.NotStarted)
                throw new InvalidOperationException("Session already started.");

            try
            {
                bool cancelled = false;

                bool waitForAllAppsToLoad = true;

                SetState(SessionState.Initializing);

                // singleTarget is set only when exactly one descriptor has role ProcessId or
                // ExecutablePath; with none, or with two or more, it ends null. For example,
                // [ProcessId, WebApplication] picks the first, and [ProcessId, ExecutablePath]
                // gives null.
                TargetDescriptor singleTarget = null;
                foreach (TargetDescriptor descriptor in targets)
                {
                    if (descriptor.Role == TargetRole.ProcessId
                        || descriptor.Role == TargetRole.ExecutablePath)
                    {
                        if (singleTarget == null)
                        {
                            singleTarget = descriptor;
                        }
                        else
                        {
                            singleTarget = null;
                            break;
                        }
                    }
                }

                if (singleTarget != null)
                {
                    // A non-null singleTargetLock marks single-target mode for IsProcessMatch,
                    // which then accepts only the process id published below.
                    singleTargetLock = new object();
                }

                // The host routes its callbacks through QueueCallback, which RunWithMessage also
                // uses.
                Host = new ProfilerHost(new HostCallback(QueueCallback));
                Host.Start();

                List<TargetRun> runs = new List<TargetRun>();
                // The single target's run is created first, so it is also the first run profiled
                // below.
                if (singleTarget != null)
                {
                    TargetRun singleRun = TargetRun.Create(this, singleTarget, Host.GetAddress());
                    singleRun.Init(context);
                    runs.Add(singleRun);
                }
                foreach (TargetDescriptor descriptor in targets)
                {
                    if (descriptor != singleTarget)
                    {
                        TargetRun run = TargetRun.Create(this, descriptor, Host.GetAddress());
                        run.Init(context);
                        runs.Add(run);
                    }
                }

                bool singleTargetReported = false;
                foreach (TargetRun run in runs)
                {
                    ProcessInfo processInfo = null;
                    try
                    {
                        if (run.GetDescriptor().Role == TargetRole.WebApplication)
                        {
                            waitForAllAppsToLoad = false;
                        }
                        // A WebApplication target turns off the wait loop, so start returns
                        // without waiting for a process to reach Running.
                        processInfo = ProfileTarget(run, context);
                    }
                    finally
                    {
                        // The process id is published once, after the first run, which is the
                        // single target's run. This happens even if ProfileTarget throws; then -1
                        // is stored. The pulse wakes threads waiting on singleTargetLock, and -1
                        // matches no process.
                        if (singleTarget != null && !singleTargetReported)
                        {
                            singleTargetReported = true;
                            lock (singleTargetLock)
                            {
                                singleTargetProcessId = processInfo != null ? processInfo.ProcessID : -1;
                                Monitor.PulseAll(singleTargetLock);
                            }
                        }
                    }
                }

                // Cancellation sets the local flag and pulses the state lock so the wait loop
                // below wakes up and leaves.
                context.RegisterCancelCheck(new CancelCheck(delegate
                {
                    lock (GetStateLock())
                    {
                        cancelled = true;
                        Monitor.PulseAll(GetStateLock());
                    }
                }));

                DateTime startTime = DateTime.UtcNow;
                // A timeout of -1 ms, or one too large for int milliseconds, means no deadline. A
                // 30-second timeout gives a deadline, and an infinite timeout does not.
                bool useTimeout = (timeout != TimeSpan.FromMilliseconds(-1)) && (timeout.TotalMilliseconds < int.MaxValue);
                bool warningEmitted = false;
                // The pending entries are captured once here and used only for the first warning.
                ProcessEntry[] currentEntries = this.GetPendingEntries();
                // The loop waits until the state leaves Initializing (SetState pulses the lock) or
                // until cancellation. The remaining time is recomputed on each wake. With a
                // 30-second timeout and 12 seconds elapsed, it waits up to 18 seconds; once
                // elapsed time exceeds the timeout, diffTime is negative and a TimeoutException is
                // thrown.
                while (waitForAllAppsToLoad)
                {
                    lock (GetStateLock())
                    {
                        TimeSpan diffTime = useTimeout ?
                            timeout - (DateTime.UtcNow - startTime) :
                            TimeSpan.MaxValue;

                        if (state == SessionState.Initializing && !cancelled)
                        {
                            // The warning is emitted only on the first pass, not after every
                            // wake-up.
                            if (!warningEmitted)
                            {
                                warningEmitted = true;

                                string waitingWarning = BuildWaitingWarning(currentEntries);
                                if (!string.IsNullOrEmpty(waitingWarning))
                                {
                                    context.OnWarning(waitingWarning, true);
                                }
                            }
                            if (diffTime < TimeSpan.Zero)
                                throw new TimeoutException();
                            else if (useTimeout)
                                Monitor.Wait(GetStateLock(), diffTime);
                            else
                                Monitor.Wait(GetStateLock());
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // If the loop ended through cancellation, this throws, and the catch below turns
                // that into a quick stop.
                context.ThrowIfCancelled();
            }
            catch
            {
                // Any failure, including timeout and cancellation, stops what was started before
                // the exception propagates.
                this.QuickStop();
                throw;
            }
        }

        private ProcessEntry[] GetPendingEntries()
        {
            ProcessEntry[] entries;
            lock (pendingEntries)
            {
                // The copy is made under the list's own lock so callers can iterate without
                // holding it.
                entries = pendingEntries.ToArray();
            }
            return entries;
        }

        private static string BuildWaitingWarning(ProcessEntry[] currentEntries)
        {
            // Returns the longer message if any entry's descriptor has the IisExpressWebSite role.
            // Entries with a null descriptor are skipped.
            foreach (ProcessEntry entry in currentEntries)
            {
                if (entry.Descriptor != null)
                {
                    if (entry.Descriptor.Role == TargetRole.IisExpressWebSite)
                    {
                        return "Waiting for .NET runtime to be loaded.\nNOTE! You will have to request an ASP.NET page to start the ASP.NET process";
                    }
                }
            }
            return "Waiting for .NET runtime to be loaded.";
        }

        /// <summary>
        /// SetState calls this while holding the outer lock. It raises the state event, refreshes
        /// status and starts or stops the power guard.
        /// </summary>
        internal void ApplyState(SessionState newState)
        {
            OnStateChanged(new StateChangedArgs(newState));
            RefreshStatus();
            UpdatePowerGuard();
        }

        internal void OnProcessStateChanged(ProcessSession process, SessionState processState)
        {
            // The first process to reach Running moves the session from Initializing to Running,
            // which ends the wait in StartAndWait. Other transitions have no effect here.
            if (processState == SessionState.Running && state == SessionState.Initializing)
            {
                SetState(SessionState.Running);
            }
        }

        /// <summary>
        /// OnStarting and OnBeginSession are empty hooks that TakeSnapshot calls; the hooks below
        /// forward to Configuration.
        /// </summary>
        protected virtual void OnStarting()
        {
        }

        protected virtual void OnCompleting()
        {
            Configuration.OnCompleting();
        }

        protected virtual void OnProcessEvent(ProcessEventArgs eventArgs, OperationContext context)
        {
            Configuration.OnProcessEvent(eventArgs, context);
        }

        protected virtual void OnStateChange(StateTransition oldTransition, StateTransition newTransition, OperationContext context)
        {
            Configuration.OnStateChange(oldTransition, newTransition, context);
        }

        protected virtual void OnBeginSession(OperationContext context)
        {
        }

        /// <summary>
        /// A process is a candidate only while the session is Initializing or Running. Unless Mode
        /// is ProfileAll, single-target mode requires the published process id, and otherwise only
        /// the first process is accepted (while the process list is empty). A non-candidate always
        /// gives false.
        /// </summary>
        private bool IsProcessMatch(ProcessInfo processInfo, ProcessEntry[] entries)
        {
            bool isCandidate = false;
            int processId = processInfo.ProcessID;
            if (state == SessionState.Initializing || state == SessionState.Running)
            {
                if (singleTargetLock != null)
                {
                    isCandidate = ProfilerEnvironment.Mode == ProfilerMode.ProfileAll || processId == singleTargetProcessId;
                }
                else
                {
                    isCandidate = ProfilerEnvironment.Mode == ProfilerMode.ProfileAll || processes.Count == 0;
                }
            }

            if (isCandidate)
            {
                string moduleName = processInfo.MainModule;
                // Entries are scanned in order. The first applicable entry without a filter
                // accepts the process. An applicable entry with a filter decides only when the
                // main module name matches one of its names; otherwise the scan moves on, and no
                // decision at all gives false.
                foreach (ProcessEntry entry in entries)
                {
                    bool applies = true;
                    if (entry.Descriptor.Scope == TargetScope.Direct)
                    {
                        // A Direct-scope entry applies only if it is a child entry whose parent
                        // has this process id.
                        applies = entry.Role == EntryRole.Child && entry.ParentProcess != null && entry.ParentProcess.ProcessID == processId;
                    }

                    if (applies)
                    {
                        ModuleFilter filter = entry.Descriptor.Filter;
                        if (filter != null)
                        {
                            if (filter.ModuleNames != null)
                            {
                                foreach (string filterName in filter.ModuleNames)
                                {
                                    // The comparison ignores case. Module "app.exe" against filter
                                    // name "APP.EXE" matches: Include returns true and any other
                                    // action returns false.
                                    if (string.Equals(moduleName, filterName, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        return filter.Action == FilterAction.Include;
                                    }
                                }
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        internal virtual bool CanSnapshot()
        {
            return true;
        }

        private void SetState(SessionState newState)
        {
            bool stateChanged = false;
            // Setting the same state again does nothing. The assignment and ApplyState run under
            // the outer lock, and the state lock is pulsed after it is released so StartAndWait
            // re-checks the state.
            using (LockEntryOuter())
            {
                // Do not replay same state
                if (this.state != newState)
                {
                    this.state = newState;

                    ApplyState(this.state);
                    stateChanged = true;
                }
            }

            if (stateChanged)
            {
                lock (GetStateLock())
                {
                    Monitor.PulseAll(GetStateLock());
                }
            }
        }

        private string EnsureSnapshotName(string name, SnapshotKind snapshotKind)
        {
            // A non-empty name is returned unchanged.
            if (string.IsNullOrEmpty(name))
            {
                if (base.Descriptor.Role == TargetRole.DumpFile)
                {
                    try
                    {
                        // For dump-file sessions the default is the dump file's name without
                        // extension. A non-critical failure leaves name as it was.
                        name = Path.GetFileNameWithoutExtension(base.SourceFilePath);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionPolicy.IsCritical(ex))
                            throw;
                    }
                }
                else
                {
                    // Other defaults use local time with the current culture's short date and
                    // short time. A count of 3 gives "Snapshot 3 at <date> <time>".
                    DateTime now = DateTime.Now;
                    if (snapshotKind == SnapshotKind.Debug)
                    {
                        name = string.Format("Debug snapshot at {0:d} {1:t}", now, now);
                    }
                    else
                    {
                        name = string.Format("Snapshot {0} at {1:d} {2:t}", snapshotCollectionCount, now, now);
                    }
                }
            }

            return name;
        }

        private void AutoCollect()
        {
            log.Trace("autoCollect_Callback enter");
            using (LockEntry())
            {
                // Leaves when the session is no longer Running or the timer was already removed.
                if (CurrentState != SessionState.Running || this.autoCollectTimer == null)
                {
                    // Not running anymore, stop.
                    log.Trace("Session no longer running, aborting auto collect.");
                    return;
                }
            }

            bool autoCollect = false;

            // The timer is disposed and cleared under the outer lock. A callback that finds it
            // already cleared does not queue another collection.
            using (LockEntryOuter())
            {
                log.Trace("Disposing autocollect timer.");
                if (autoCollectTimer != null)
                {
                    autoCollect = true;
                    autoCollectTimer.Dispose();
                }
                autoCollectTimer = null;
            }

            if (autoCollect)
            {
                log.Trace("Preparing autocollect.");
                string name = "Auto-collecting snapshot";
                SessionAction action = new SessionAction(AutoCollectAction);

                RunWithMessage(name, action);
            }
            log.Trace("autoCollect_Callback leave");
        }

        private void CleanupSnapshot(SnapshotRecord record)
        {
            // Every file of the record is deleted while the store lock is held. Store file names
            // come from SnapshotFileNaming.
            SnapshotStore store = GetSnapshotManager().GetStore();
            using (store.Lock())
            {
                foreach (SnapshotFile snapshotFile in record.Files)
                {
                    string fileName = SnapshotFileNaming.GetFileName(snapshotFile);
                    store.DeleteFile(fileName);
                }
            }
        }

        internal void RunWithMessage(string message, SessionAction action)
        {
            // The message and action travel in a PostMessageState, whose Post method becomes the
            // queued callback.
            PostMessageState postState = new PostMessageState();
            postState.Message = message;
            postState.Action = action;
            postState.Session = this;
            QueueCallback(new SessionCallback(postState.Post));
        }

        /// <summary>
        /// Deletes any previous temporary DAC file and folder first, then recomputes dacFolder.
        /// dacFolder stays empty when there is no target or the source kind is neither Dump nor
        /// DacFile. For a Dump source the folder is located from the dump path.
        /// </summary>
        private void UpdateDacFolder()
        {
            if (!string.IsNullOrEmpty(dacFilePath))
            {
                TempDacFolder.DeleteFile(dacFilePath);
                dacFilePath = null;
            }
            if (!string.IsNullOrEmpty(dacTempFolder))
            {
                TempDacFolder.DeleteFolder(dacTempFolder);
                dacTempFolder = null;
            }

            dacFolder = string.Empty;
            if (target != null)
            {
                switch (target.SourceKind)
                {
                    case TargetSourceKind.Dump:
                        dacFolder = DumpLocator.FindDacFolder(target.DumpPath);
                        break;
                    case TargetSourceKind.DacFile:
                        string dacSourcePath = target.DacFilePath;
                        if (!string.IsNullOrEmpty(dacSourcePath))
                        {
                            try
                            {
                                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dacSourcePath);
                                bool is64Bit = ImageInspector.Is64Bit(dacSourcePath);
                                dacTempFolder = TempDacFolder.Create();
                                string fileName;
                                if (string.IsNullOrEmpty(dacFileName))
                                {
                                    fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
                                        is64Bit ? "AMD64" : "x86",
                                        versionInfo.FileMajorPart,
                                        versionInfo.FileMinorPart,
                                        versionInfo.FileBuildPart,
                                        versionInfo.FilePrivatePart);
                                }
                                else
                                {
                                    fileName = dacFileName;
                                }
                                dacFilePath = Path.Combine(dacTempFolder, fileName);
                                TempDacFolder.PrepareFile(dacFilePath);
                                File.Copy(dacSourcePath, dacFilePath, true);
                                // dacFolder is set only after the copy succeeds. After a
                                // non-critical failure it stays empty and the error is logged.
                                dacFolder = dacTempFolder;
                            }
                            catch (Exception ex)
                            {
                                if (ExceptionPolicy.IsCritical(ex))
                                    throw;

                                log.Error("Failed to retrieve MsCorDacFolder form specific file.", ex);
                            }
                        }
                        break;
                }
            }
        }

        private void UpdatePowerGuard()
        {
            // The power guard is acquired when the state enters Initializing or Running and
            // released when it leaves them. powerGuardActive keeps acquire and release paired when
            // the same state is applied repeatedly.
            using (LockEntryOuter())
            {
                bool isActive = CurrentState == SessionState.Initializing || CurrentState == SessionState.Running;
                if (isActive != powerGuardActive)
                {
                    if (isActive)
                        SystemPowerGuard.Acquire();
                    else
                        SystemPowerGuard.Release();

                    powerGuardActive = isActive;
                }
            }
        }

        /// <summary>
        /// Triggers when auto collect timer expires.
        /// </summary>
        private void AutoCollect_Callback(object timerState)
        {
            AutoCollect();
        }

        internal SessionEventSink GetEventSink()
        {
            return eventSink;
        }

        internal void SetEventSink(SessionEventSink value)
        {
            eventSink = value;
        }

        private void PeakSnapshotAction(OperationContext context)
        {
            context.SetMessage("Collecting peak snapshot", MessageCategory.Progress, false);
            // Collects the peak snapshot over all current snapshot targets.
            CollectPeakSnapshot(true, GetSnapshotTargets(), context);
        }

        private bool StopAction(OperationContext context)
        {
            context.SetMessage("Stopping session", MessageCategory.Progress, false);
            // Stops the base session with the UserRequested reason and the caller's context.
            this.StopBase(true, SessionStopReason.UserRequested, null, context);
            return true;
        }

        private void OnSignaled(object sender, EventArgs eventArgs)
        {
            signaled = true;
        }

        private void AutoCollectAction(OperationContext context)
        {
            AutoCollectSnapshot(context);
        }

        private sealed partial class PostMessageState
        {
            /// <summary>
            /// RunWithMessage fills these fields, and Post reads them when the queued callback
            /// runs.
            /// </summary>
            public string Message;
            public SessionAction Action;
            public ProfilingSession Session;
        }
    }
}
