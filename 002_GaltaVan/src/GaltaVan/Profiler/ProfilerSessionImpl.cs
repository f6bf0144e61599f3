/*
 * Runs the profiling session's public operations as tasks and keeps its state, stop reason and
 * list of session processes. Each async method goes through RunOperation, which claims an
 * operation scope and prepares a gate when it is called, then inside the task enters the gate,
 * cancels every process wait, runs the work and releases the scope. Shared fields are read under
 * the read lock and changed under the write lock, and the processes they guard are usually copied
 * out so calls on them run outside the lock. Stopping a process goes to a background task that may
 * collect a peak snapshot on exit and ends the session once every process has stopped. The DAC
 * folder comes either from a runtime version or from a chosen file copied into a temp folder.
 */
namespace GaltaVan.Profiler {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Threading;

	using GaltaVan.Diagnostics;
	using GaltaVan.Threading;

	internal partial class ProfilerSessionImpl : ProfilerSessionImplBase {
		/// <summary>
		/// Builds the shared progress keys and ranges once for the type. Registration comes last,
		/// so it sees the complete weight table, one entry per named collection step.
		/// </summary>
		static ProfilerSessionImpl() {
			progressStep1 = new ProgressStepKey();
			Log = Logs.CreateLog(typeof(ProfilerSessionImplBase));
			progressStep2 = new ProgressStepKey();
			progressRange1 = new int[] { 39, 58, 61, 100 };
			progressRange2 = new int[] { 40, 60, 0, 100 };
			progressStep3 = new ProgressStepKey();
			progressStep4 = new ProgressStepKey();
			progressStep5 = new ProgressStepKey();
			progressStep6 = new ProgressStepKey();
			progressStep7 = new ProgressStepKey();
			collectStepWeights = new ProgressStepWeight[] {
				new ProgressStepWeight(new ProgressStepKey("csDbgOpenDumpFile"), 0.064),
				new ProgressStepWeight(new ProgressStepKey("csDbgTraverseHeap"), 4.5e-09),
				new ProgressStepWeight(new ProgressStepKey("csDbgLocateInstances"), 4.7e-10),
				new ProgressStepWeight(new ProgressStepKey("csDbgRetrieveHeapMemoryInfo"), 5.2e-11),
				new ProgressStepWeight(new ProgressStepKey("csDbgRetrieveModules"), 5.2e-10),
				new ProgressStepWeight(new ProgressStepKey("csDbgRetrieveTypeInfo"), 1.9e-09),
				new ProgressStepWeight(new ProgressStepKey("csDbgReportingInstanceTypes"), 8.1e-10),
				new ProgressStepWeight(new ProgressStepKey("csDbgReportingInstances"), -4.3),
				new ProgressStepWeight(new ProgressStepKey("csDbgEvaluteStaticFields"), 1.8e-09),
				new ProgressStepWeight(new ProgressStepKey("csDbgRetrieveNativeMemoryInfo"), 2.2e-10),
				new ProgressStepWeight(new ProgressStepKey("ReadSnapshotData"), -3.5),
				new ProgressStepWeight(new ProgressStepKey("InvestigatingReachableInstances"), 3.8e-10),
				new ProgressStepWeight(new ProgressStepKey("SavingTemporarySnapshotData"), 5.7e-10),
				new ProgressStepWeight(new ProgressStepKey("FinalizingSnapshotCollection"), 1.8e-09),
				new ProgressStepWeight(new ProgressStepKey("csPerformFirstGC"), 0.73),
				new ProgressStepWeight(new ProgressStepKey("csWaitForFinalizers"), 0.7),
				new ProgressStepWeight(new ProgressStepKey("csReportCallStacks"), 0.99),
				new ProgressStepWeight(new ProgressStepKey("csPerformSnapshotGC"), 0.48),
				new ProgressStepWeight(new ProgressStepKey("csReportingInstances"), 1.9),
				new ProgressStepWeight(new ProgressStepKey("csReportGCHandles"), 0.01),
				new ProgressStepWeight(new ProgressStepKey("resRetrieveStaticFields"), 0.53),
				new ProgressStepWeight(new ProgressStepKey("resEvaluateStaticFields"), 0.09),
				new ProgressStepWeight(new ProgressStepKey("csReportTypeCallStacks"), 0.32),
				new ProgressStepWeight(new ProgressStepKey("csHeapUtilization"), 0.081),
				new ProgressStepWeight(new ProgressStepKey("csMemoryRegions"), 3d),
				new ProgressStepWeight(new ProgressStepKey("csReportingUnmanagedInstances"), 0.62),
				new ProgressStepWeight(new ProgressStepKey("csReportResourceCallStacks"), 0.32)
			};
			ProgressWeights.Register(collectStepWeights);
		}

		/// <summary>
		/// CollectPeakSnapshot opens its own progress operation, so nothing is set up here beyond
		/// RunOperation.
		/// </summary>
		public override ProfilerTask CollectPeakSnapshotAsync() {
			return RunOperation(new ProfilerTaskAction(this.CollectPeakSnapshot));
		}

		public override ProfilerTask<int> CollectSnapshotAsync(string description, SnapshotCollectOptions options) {
			// The snapshot covers every process profiled at the moment the task body runs, not
			// when this method is called. The int the task returns is whatever CollectSnapshot
			// returns.
			return this.RunOperation<int>(progress => {
				progress.BeginOperation("Collecting snapshot", ProgressType.Indeterminate, false);
				return this.CollectSnapshot(description, options, (ICollection<ProfiledProcess>)this.GetProfiledProcesses(), progress);
			});
		}

		/// <summary>
		/// Cancelling the returned task ends the wait for the process at once; the session is then
		/// stopped with the reason StartCanceled.
		/// </summary>
		public override ProfilerTask StartAsync(TimeSpan timeout) {
			ProfilerTask task = RunOperation(progress => {
				progress.BeginOperation("Starting session", ProgressType.Indeterminate, false);
				this.Start(timeout, progress);
			});
			// Only a cancellation error triggers CancelStart. Any other error is not handled here
			// and stays on the task result for the caller.
			task.GetResult(result => {
				if (result.Error is OperationCanceledException) {
					this.CancelStart();
				}
			});
			return task;
		}

		/// <summary>
		/// EnterOperation and gate.Prepare run on the calling thread when the task is created, so
		/// the operation is claimed before any work starts. The scope is released only in the
		/// task's finally, after func has finished or thrown.
		/// </summary>
		internal ProfilerTask<T> RunOperation<T>(ProfilerTaskFunc<T> func) {
			OperationScope scope = EnterOperation();
			OperationGate gate = CreateOperationGate();
			gate.Prepare();
			return ProfilerTask.FromFunc<T>(progress => {
				gate.Enter();
				T result;
				try {
					// Every session process's pending wait is cancelled before func runs, so the
					// work does not start while a process is still waiting.
					foreach (ProfilerSessionProcess sessionProcess in (IEnumerable<ProfilerSessionProcess>)this.sessionProcesses) {
						sessionProcess.CancelWait();
					}
					result = func(progress);
				} finally {
					scope.Dispose();
				}
				return result;
			});
		}

		/// <summary>
		/// Same sequence as the generic overload, for work that has no result: claim the scope now,
		/// then enter the gate, cancel waits, run the action and release the scope inside the task.
		/// </summary>
		internal ProfilerTask RunOperation(ProfilerTaskAction action) {
			OperationScope scope = EnterOperation();
			OperationGate gate = CreateOperationGate();
			gate.Prepare();
			return ProfilerTask.FromAction(progress => {
				gate.Enter();
				try {
					foreach (ProfilerSessionProcess sessionProcess in (IEnumerable<ProfilerSessionProcess>)this.sessionProcesses) {
						sessionProcess.CancelWait();
					}
					action(progress);
				} finally {
					scope.Dispose();
				}
			});
		}

		/// <summary>
		/// Wraps a callback in a ProfilerTask. RunInBackground uses it for work that runs under
		/// EnterTask rather than RunOperation.
		/// </summary>
		private ProfilerTask CreateTask(ProfilerTaskCallback callback) {
			return ProfilerTask.FromCallback(callback);
		}

		/// <summary>
		/// Stop always succeeds, so the task has no result to carry.
		/// </summary>
		public override ProfilerTask StopAsync() {
			// Stop always returns true, and that value is dropped because the action returns
			// nothing.
			return this.RunOperation(new ProfilerTaskAction(progress => this.Stop(progress)));
		}

		/// <summary>
		/// The peak state is always null, and EndPeakSnapshot ignores it. The protected
		/// OnBeginPeakSnapshot and OnEndPeakSnapshot hooks are where extra peak work goes.
		/// </summary>
		private object BeginPeakSnapshot() {
			return null;
		}

		private void EndPeakSnapshot(object peakState, TaskProgress progress) {
		}

		/// <summary>
		/// Setting a different source rebuilds the DAC folder, which first deletes any temp copy
		/// made for the previous source. Setting the same source does nothing.
		/// </summary>
		public override DacSource DacSource {
			get {
				return dacSource;
			}
			set {
				if (dacSource != value) {
					dacSource = value;
					UpdateDacFolder();
				}
			}
		}

		/// <summary>
		/// TryGetValue leaves processFlag false when the id is missing, so an unknown process reads
		/// as unflagged.
		/// </summary>
		public override bool GetProcessFlag(int processId) {
			bool processFlag;
			using (SessionLock sessionLock = base.EnterReadLock()) {
				processFlags.TryGetValue(processId, out processFlag);
			}
			return processFlag;
		}

		public override bool CanDetach {
			get {
				return false;
			}
		}

		/// <summary>
		/// connectedProcesses.Add returns true only the first time it sees a process, so each
		/// process is announced once. Processes seen while there is no message log are not
		/// recorded, so they are announced later, once a log exists.
		/// </summary>
		internal override void UpdateProcesses() {
			base.UpdateProcesses();
			ProviderMessageLog messageLog = base.GetMessageLog();
			if (messageLog != null) {
				lock (connectedProcesses) {
					foreach (ProfiledProcess process in GetProfiledProcesses()) {
						if (connectedProcesses.Add(process)) {
							messageLog.AddMessage(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", process.Info.Name));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no session process matches the id. The lookup runs under the read
		/// lock.
		/// </summary>
		public override ProcessInfo GetProcessInfo(SessionProcessId sessionProcessId) {
			ProfilerSessionProcess sessionProcess;
			ProcessInfo processInfo;
			using (SessionLock sessionLock = base.EnterReadLock()) {
				sessionProcess = this.FindSessionProcess(sessionProcessId);
				processInfo = sessionProcess != null ? sessionProcess.GetProcessInfo() : null;
			}
			return processInfo;
		}

		public override ActiveSessionState State {
			get {
				return state;
			}
		}

		public override string StopMessage {
			get {
				return stopMessage;
			}
		}

		public override ProfilerStopReason StopReason {
			get {
				return stopReason;
			}
		}

		internal string DacFolder {
			get {
				return dacFolder;
			}
		}

		/// <summary>
		/// A missing source gives an empty name rather than null.
		/// </summary>
		internal string DacSourceName {
			get {
				if (dacSource == null) {
					return string.Empty;
				}
				return dacSource.Name;
			}
		}

		/// <summary>
		/// Flags are removed only while the session is Running. In any other state the call does
		/// nothing.
		/// </summary>
		public override void ClearProcessFlag(int processId) {
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (this.State == ActiveSessionState.Running) {
					processFlags.Remove(processId);
				}
			}
		}

		public override void QuickStop() {
			using (OperationScope scope = EnterOperation()) {
				QuickStopCore();
			}
		}

		/// <summary>
		/// The processes are copied under the read lock so CancelWait and EndSession run without
		/// holding it. The timer scope is disposed in finally, so timing ends even when EndSession
		/// throws. There is no progress reporting, because TaskProgress.None is passed.
		/// </summary>
		private void QuickStopCore() {
			ProfilerSessionProcess[] processes;
			TraceTimer.Scope timer = TraceTimer.Start(Log, "QuickStop");
			try {
				using (SessionLock sessionLock = base.EnterReadLock()) {
					processes = sessionProcesses.ToArray();
				}
				foreach (ProfilerSessionProcess sessionProcess in processes) {
					sessionProcess.CancelWait();
				}
				EndSession(true, ProfilerStopReason.Quick, (string)null, TaskProgress.None);
			} finally {
				timer.Dispose();
			}
		}

		/// <summary>
		/// Pending actions are cleared under the write lock first. The processes are then resumed
		/// from a copy, outside any lock.
		/// </summary>
		public override void ResumeAll() {
			ProfilerSessionProcess[] processes;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				foreach (ProfiledProcess process in GetProfiledProcesses()) {
					process.SetPendingAction(null);
				}
			}
			using (SessionLock sessionLock = base.EnterReadLock()) {
				processes = sessionProcesses.ToArray();
			}
			foreach (ProfilerSessionProcess sessionProcess in processes) {
				sessionProcess.Resume();
			}
		}

		/// <summary>
		/// A process with no session process cannot be resumed, so this throws instead of doing
		/// nothing. The lookup needs a non-null process.
		/// </summary>
		public override void ResumeAfterLeaksReport(ProfiledProcess process) {
			ProfilerSessionProcess sessionProcess = FindSessionProcess(process);
			if (sessionProcess == null) {
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			}
			sessionProcess.ResumeAfterLeaksReport();
		}

		/// <summary>
		/// stopReason is always updated. Reasons without a case, QuickStop among them, leave the
		/// previous stopMessage unchanged. For Unexpected a null error gives empty quotes, because
		/// string.Format turns null into an empty string.
		/// </summary>
		private void SetStopReason(ProfilerStopReason reason, string error) {
			stopReason = reason;
			switch (reason) {
				case ProfilerStopReason.ApplicationTerminated:
					stopMessage = "The profiled process has been terminated.";
					break;
				case ProfilerStopReason.ConnectionLost:
					stopMessage = "The connection to the profiled process was lost and profiling ended.";
					break;
				case ProfilerStopReason.StartCanceled:
					stopMessage = "Startup of the profiler was cancelled.";
					break;
				case ProfilerStopReason.OutOfMemory:
					stopMessage = "Profiling session stopped due to an out-of-memory condition.";
					break;
				case ProfilerStopReason.Unexpected:
					stopMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", error);
					break;
				case ProfilerStopReason.Auto:
					stopMessage = "The profiling session was automatically stopped.";
					break;
				case ProfilerStopReason.Normal:
					stopMessage = "The profiling session was stopped by the user.";
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Interlocked makes each call return a distinct value, one more than the last, across
		/// threads. After int.MaxValue it wraps to int.MinValue.
		/// </summary>
		internal int NextOperationId() {
			return Interlocked.Increment(ref operationCounter);
		}

		/// <summary>
		/// Reads process.SessionProcessId, so process must not be null. Returns null when no
		/// session process matches.
		/// </summary>
		private ProfilerSessionProcess FindSessionProcess(ProfiledProcess process) {
			ProfilerSessionProcess sessionProcess = sessionProcesses.Find(process.SessionProcessId.ToValue());
			return sessionProcess;
		}

		private ProfilerSessionProcess FindSessionProcess(SessionProcessId sessionProcessId) {
			ProfilerSessionProcess sessionProcess = sessionProcesses.Find(sessionProcessId.ToValue());
			return sessionProcess;
		}

		/// <summary>
		/// A non-empty dacFileName is kept for UpdateDacFolder to use as the copy's name. A file
		/// source is tried only once for the life of the session. For example, if the first call
		/// copies nothing, DacFolder stays empty and the LocateDac event is raised; a second call
		/// skips the file attempt and goes straight to the event. A source supplied by a handler
		/// goes through the DacSource setter, which rebuilds the folder.
		/// </summary>
		internal bool TryLocateDac(string dacFileName, bool afterFailure) {
			if (!string.IsNullOrEmpty(dacFileName)) {
				this.dacFileName = dacFileName;
			}
			if (dacSource != null && dacSource.Kind == DacSourceKind.File && !dacFileTried) {
				dacFileTried = true;
				UpdateDacFolder();
				if (!string.IsNullOrEmpty(DacFolder)) {
					return true;
				}
			}
			LocateDacEventArgs e = new LocateDacEventArgs(this, base.RuntimeVersion, afterFailure);
			this.OnLocateDac(e);
			if (e.DacSource != null) {
				this.DacSource = e.DacSource;
				return true;
			}
			return false;
		}

		internal void RaiseRuntimeLoaded() {
			this.OnRuntimeLoaded(EventArgs.Empty);
		}

		internal void RaiseProcessesChanged() {
			this.OnProcessesChanged(EventArgs.Empty);
		}

		/// <summary>
		/// A session that is Starting or Running is quick-stopped first. QuickStop takes its own
		/// locks, so it is called after the read lock is released. The processes are then removed
		/// from the list under the write lock and disposed outside it, and a null list is treated
		/// as empty.
		/// </summary>
		internal override void OnClose() {
			bool stop = false;
			ProfilerSessionProcess[] processes;
			using (SessionLock sessionLock = base.EnterReadLock()) {
				if (state == ActiveSessionState.Running || state == ActiveSessionState.Starting) {
					stop = true;
				}
			}
			if (stop) {
				QuickStop();
			}
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (sessionProcesses != null) {
					processes = sessionProcesses.ToArray();
					sessionProcesses.Clear();
				} else {
					processes = GaltaVan.Collections.ArrayUtilities<ProfilerSessionProcess>.Empty;
				}
			}
			foreach (ProfilerSessionProcess sessionProcess in processes) {
				if (sessionProcess != null) {
					sessionProcess.Dispose();
				}
			}
			base.OnClose();
		}

		internal void RaisePeakSnapshot(PeakSnapshotInfo peakSnapshotInfo) {
			OnPeakSnapshotCollected(new PeakSnapshotEventArgs(peakSnapshotInfo));
		}

		/// <summary>
		/// Blocks the caller until the dispatcher signals doneEvent. With no dispatcher the task is
		/// never posted, and the method returns at once.
		/// </summary>
		internal override void RunAndWait(ProfilerTask task) {
			if (taskDispatcher != null) {
				using (ManualResetEvent doneEvent = new ManualResetEvent(false)) {
					taskDispatcher.Post(task, doneEvent);
					doneEvent.WaitOne();
				}
			}
		}

		public override string LaunchDescription {
			get {
				if (launchInfo == null) {
					return null;
				}
				return launchInfo.GetDescription();
			}
		}

		/// <summary>
		/// Queues the stop and returns before it completes. StopProcessCore runs inside the
		/// background task.
		/// </summary>
		internal void StopProcess(ProfilerSessionProcess sessionProcess, ProfilerStopReason reason, string error) {
			RunInBackground("Stopping session", progress => this.StopProcessCore(sessionProcess, reason, error, progress));
		}

		/// <summary>
		/// Returns true when any Stopping handler sets Cancel.
		/// </summary>
		internal bool QueryStopCancelled() {
			CancelEventArgs e = new CancelEventArgs();
			OnStopping(e);
			return e.Cancel;
		}

		/// <summary>
		/// Copies the list under its lock, so callers can iterate it without holding the lock.
		/// </summary>
		private PendingProcess[] GetPendingProcesses() {
			lock (pendingProcesses) {
				return pendingProcesses.ToArray();
			}
		}

		/// <summary>
		/// The first process whose start info is an ASP.NET profiling type selects the longer
		/// message. Processes without start info are skipped.
		/// </summary>
		private static string GetWaitingMessage(PendingProcess[] processes) {
			foreach (PendingProcess process in processes) {
				if (process.StartInfo != null && IsAspNet(process.StartInfo.ProfilingType)) {
					return "Waiting for .NET runtime to be loaded.\nNOTE! You will have to request an ASP.NET page to start the ASP.NET process";
				}
			}
			return "Waiting for .NET runtime to be loaded.";
		}

		/// <summary>
		/// SetState calls this while holding the write lock, so state-change handlers, UpdateStatus
		/// and UpdateActiveState run inside that lock.
		/// </summary>
		internal void NotifyStateChanged(ActiveSessionState newState) {
			OnStateChanged(new SessionStateEventArgs(newState));
			this.UpdateStatus();
			UpdateActiveState();
		}

		/// <summary>
		/// The session moves to Running only from Starting, when any one process reaches Running.
		/// Every other combination is ignored.
		/// </summary>
		internal void OnSessionProcessStateChanged(ProfilerSessionProcess sessionProcess, ActiveSessionState processState) {
			if (processState == ActiveSessionState.Running && state == ActiveSessionState.Starting) {
				SetState(ActiveSessionState.Running);
			}
		}

		protected virtual void OnBeginPeakSnapshot() {
		}

		protected virtual void ResetSnapshots() {
			GetSnapshotManager().Reset();
		}

		protected virtual void AddSnapshot(SnapshotResult snapshotInfo, TaskProgress progress) {
			GetSnapshotManager().Add(snapshotInfo, progress);
		}

		protected virtual void UpdateSnapshot(SnapshotReference snapshot, SnapshotReference baseSnapshot, TaskProgress progress) {
			GetSnapshotManager().Update(snapshot, baseSnapshot, progress);
		}

		protected virtual void OnEndPeakSnapshot(TaskProgress progress) {
		}

		/// <summary>
		/// The first pass checks whether any process has started profiling, has a runtime and is
		/// still attached; if none does, the method returns without calling any hook. The second
		/// pass collects for each process that has a runtime and is not detached. Because started
		/// is set only after the first check passes, the end hook, the event and
		/// FinishPeakSnapshotCollection run even when collection throws, but only once begin work
		/// has happened.
		/// </summary>
		internal void CollectPeakSnapshots(bool isManual, ICollection<ProfiledProcess> processes, TaskProgress progress) {
			bool started = false;
			try {
				bool hasProfiledProcess = false;
				ProfilerSessionProcess sessionProcess;
				foreach (ProfiledProcess process in processes) {
					sessionProcess = FindSessionProcess(process);
					if (sessionProcess != null && sessionProcess.IsProfilingStarted() && process.Runtime != null && !process.IsDetached) {
						hasProfiledProcess = true;
					}
				}
				if (!hasProfiledProcess) {
					return;
				}
				started = true;
				this.ApplyPendingSettings();
				this.OnBeginPeakSnapshot();
				object peakState = this.BeginPeakSnapshot();
				foreach (ProfiledProcess process in processes) {
					if (process.Runtime != null && !process.IsDetached) {
						this.CollectProcessPeakSnapshot(process, false, progress);
					}
				}
				progress.Complete();
				EndPeakSnapshot(peakState, progress);
			} finally {
				if (started) {
					OnEndPeakSnapshot(progress);
					OnPeakSnapshotCollected(EventArgs.Empty);
					FinishPeakSnapshotCollection();
				}
			}
		}

		internal virtual bool IsInteractive {
			get {
				return true;
			}
		}

		/// <summary>
		/// The stop reason is recorded first, so StopMessage is set before BeginStop runs. EndStop
		/// runs only when BeginStop reports that a stop was started.
		/// </summary>
		private void StopProcessCore(ProfilerSessionProcess sessionProcess, ProfilerStopReason reason, string error, TaskProgress progress) {
			Log.Trace("Stopping profiled process.");
			this.SetStopReason(reason, error);
			bool stopStarted = sessionProcess.BeginStop(progress, true, reason, error);
			if (stopStarted) {
				sessionProcess.EndStop(progress, true, reason, error);
			}
			ProfiledProcess process = sessionProcess.GetProcess();
			base.ExitInfo = sessionProcess.GetExitInfo();
			// A Quick stop never collects a peak snapshot. Otherwise one is collected only when
			// the setting is on and the process started profiling, has a runtime and is still
			// attached.
			if (reason != ProfilerStopReason.Quick && base.CollectPeakSnapshotOnExit && sessionProcess.IsProfilingStarted() && process.Runtime != null && !process.IsDetached) {
				TaskProgress peakProgress = progress.CreateSubOperation("Collecting peak snapshot", ProgressType.Indeterminate, false);
				CollectPeakSnapshots(false, (ICollection<ProfiledProcess>)new ProfiledProcess[] { process }, peakProgress);
			}
			// For example, with two processes where one is still Running, allStopped is false and
			// the session stays up. The session ends only when every process is Stopped and
			// StopWhenAllProcessesStopped is set.
			bool allStopped = true;
			using (SessionLock sessionLock = base.EnterReadLock()) {
				foreach (ProfilerSessionProcess other in (IEnumerable<ProfilerSessionProcess>)sessionProcesses) {
					if (other.GetState() != ActiveSessionState.Stopped) {
						allStopped = false;
						break;
					}
				}
			}
			if (allStopped && base.StopWhenAllProcessesStopped) {
				EndSession(true, reason, error, progress);
			}
		}

		/// <summary>
		/// The state is written and change notifications raised under the write lock. PulseAll runs
		/// after that lock is released, so threads waiting on the state sync root wake to find the
		/// new state.
		/// </summary>
		private void SetState(ActiveSessionState newState) {
			bool changed = false;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (state != newState) {
					state = newState;
					NotifyStateChanged(state);
					changed = true;
				}
			}
			if (changed) {
				lock (base.GetStateSyncRoot()) {
					Monitor.PulseAll(base.GetStateSyncRoot());
				}
			}
		}

		/// <summary>
		/// The read-lock check drops callbacks that arrive after the session stops or the timer is
		/// gone. The write-lock step lets only the caller that still finds the timer queue a
		/// collection, so two callbacks that both pass the first check queue at most one snapshot.
		/// </summary>
		private void AutoCollect() {
			bool collect;
			Log.Trace("autoCollect_Callback enter");
			using (SessionLock sessionLock = base.EnterReadLock()) {
				if (this.State != ActiveSessionState.Running || autoCollectTimer == null) {
					Log.Trace("Session no longer running, aborting auto collect.");
					return;
				}
			}
			collect = false;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				Log.Trace("Disposing autocollect timer.");
				if (autoCollectTimer != null) {
					collect = true;
					autoCollectTimer.Dispose();
				}
				autoCollectTimer = null;
			}
			if (collect) {
				Log.Trace("Preparing autocollect.");
				RunInBackground("Auto-collecting snapshot", new ProfilerTaskAction(AutoCollectSnapshot));
			}
			Log.Trace("autoCollect_Callback leave");
		}

		/// <summary>
		/// The progress comes from the task's context, and EnterTask's scope is held until the
		/// action returns or throws.
		/// </summary>
		internal void RunInBackground(string operationName, ProfilerTaskAction action) {
			CreateTask(task => {
				TaskProgress progress = task.Context.Progress;
				progress.BeginOperation(operationName, ProgressType.Indeterminate, false);
				using (OperationScope scope = this.EnterTask(task)) {
					action(progress);
				}
			});
		}

		/// <summary>
		/// Each process receives its own clone of the settings. The flag is cleared even when there
		/// are no processes, so changes reach processes only at the next call made while processes
		/// exist.
		/// </summary>
		private void ApplyPendingSettings() {
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (settingsChanged) {
					foreach (ProfilerSessionProcess sessionProcess in (IEnumerable<ProfilerSessionProcess>)sessionProcesses) {
						sessionProcess.ApplySettings(base.Settings.Clone());
					}
				}
				settingsChanged = false;
			}
		}

		/// <summary>
		/// Any temp DAC file and folder from an earlier call are deleted first, and dacFolder is
		/// reset to empty. It stays empty when no copy succeeds.
		/// </summary>
		private void UpdateDacFolder() {
			if (!string.IsNullOrEmpty(dacFilePath)) {
				TempFileManager.DeleteFile(dacFilePath);
				dacFilePath = null;
			}
			if (!string.IsNullOrEmpty(dacTempFolder)) {
				TempFileManager.DeleteFolder(dacTempFolder);
				dacTempFolder = null;
			}
			dacFolder = string.Empty;
			if (dacSource != null) {
				switch (dacSource.Kind) {
					case DacSourceKind.Version:
						dacFolder = DacLocator.GetFolder(dacSource.Version);
						break;
					case DacSourceKind.File:
						string sourcePath = dacSource.FilePath;
						if (!string.IsNullOrEmpty(sourcePath)) {
							try {
								FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(sourcePath);
								bool is64Bit = ImageInfo.Is64Bit(sourcePath);
								dacTempFolder = TempFileManager.CreateFolder();
								string fileName;
								if (string.IsNullOrEmpty(dacFileName)) {
									// For example, a 64-bit file with version 4.0.30319.42000
									// gives "mscordacwks_AMD64_AMD64_4.0.30319.42000.dll". The
									// architecture appears twice because {0} is used twice.
									fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", is64Bit ? "AMD64" : "x86", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
								} else {
									fileName = dacFileName;
								}
								dacFilePath = Path.Combine(dacTempFolder, fileName);
								TempFileManager.PrepareFile(dacFilePath);
								File.Copy(sourcePath, dacFilePath, true);
								dacFolder = dacTempFolder;
							} catch (Exception ex) {
								// Errors that are not fatal are logged and leave dacFolder empty.
								// dacTempFolder may already be set, and the next call deletes it.
								if (ExceptionUtil.IsFatal(ex)) {
									throw;
								}
								Log.Exception("Failed to retrieve MsCorDacFolder form specific file.", ex);
							}
						}
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// The counter changes only when the session moves between active (Starting or Running) and
		/// inactive. For example, Starting to Running leaves it unchanged, while Running to Stopped
		/// decrements it once.
		/// </summary>
		private void UpdateActiveState() {
			bool active;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				active = this.State == ActiveSessionState.Starting || this.State == ActiveSessionState.Running;
				if (active != isActive) {
					if (active) {
						ActiveSessionCounter.Increment();
					} else {
						ActiveSessionCounter.Decrement();
					}
					isActive = active;
				}
			}
		}

		private void AutoCollectTimer_Callback(object timerState) {
			AutoCollect();
		}

		internal CollectOptions CollectOptions {
			get {
				return collectOptions;
			}
			set {
				collectOptions = value;
			}
		}

		private void CollectPeakSnapshot(TaskProgress progress) {
			progress.BeginOperation("Collecting peak snapshot", ProgressType.Indeterminate, false);
			CollectPeakSnapshots(true, (ICollection<ProfiledProcess>)GetProfiledProcesses(), progress);
		}

		/// <summary>
		/// Always ends the session with reason Normal and no error, then returns true.
		/// </summary>
		private bool Stop(TaskProgress progress) {
			progress.BeginOperation("Stopping session", ProgressType.Indeterminate, false);
			EndSession(true, ProfilerStopReason.Normal, (string)null, progress);
			return true;
		}

		/// <summary>
		/// Only marks the settings as changed. They reach the processes at the next
		/// ApplyPendingSettings, which runs at the start of peak snapshot collection.
		/// </summary>
		private void Settings_Changed(object sender, EventArgs e) {
			settingsChanged = true;
		}

		private void AutoCollectSnapshot(TaskProgress progress) {
			CollectAutoSnapshot(progress);
		}
	}
}
