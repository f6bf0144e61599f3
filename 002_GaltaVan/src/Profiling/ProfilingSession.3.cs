/*
 * Runs a profiling session over a table of profiled processes. Public operations such as
 * StartSession, TakeSnapshot, StartTimedSession and StopSession are wrapped by RunWithCollection
 * or RunWithResult. Each wrapper enters an operation scope on the caller's thread, then
 * synchronizes every process and runs the step on the SessionOperation machinery. Session state,
 * accepted process ids and the process table are read and written under the session's read/write
 * locks, while snapshot listeners and the connected-process set use plain lock statements.
 * SetState raises the state change, refreshes status, toggles CPU hooks and wakes threads waiting
 * on the base sync root, and setting SessionFile rebuilds DacFolder.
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
	internal partial class ProfilingSession : SessionBase
	{
		#region Fields

		private static readonly OperationStep processStats = new OperationStep();
		private static readonly Logger log = LogManager.GetLogger(typeof(SessionBase));
		private static readonly OperationStep snapshotStats = new OperationStep();
		private static readonly int[] severityLevels = new int[] { 39, 58, 61, 100 };
		private static readonly int[] severityThresholds = new int[] { 40, 60, 0, 100 };
		private static readonly OperationStep allocationStats = new OperationStep();
		private static readonly OperationStep typeStats = new OperationStep();
		private static readonly OperationStep eventStats = new OperationStep();
		private static readonly OperationStep cacheStats = new OperationStep();
		private static readonly OperationStep scanStats = new OperationStep();
		/// <summary>
		/// Weights for each named progress step. The static constructor hands them to
		/// ProgressEstimator once.
		/// </summary>
		private static readonly OperationStepCost[] stepCosts = new OperationStepCost[]
		{
			new OperationStepCost(new OperationStep("OpenDumpFile"), 0.064),
			new OperationStepCost(new OperationStep("csTraverseHeap"), 4.5e-09),
			new OperationStepCost(new OperationStep("csLocateInstances"), 4.7e-10),
			new OperationStepCost(new OperationStep("csRetrieveHeapMemoryInfo"), 5.2e-11),
			new OperationStepCost(new OperationStep("csRetrieveModules"), 5.2e-10),
			new OperationStepCost(new OperationStep("csRetrieveTypeInfo"), 1.9e-09),
			new OperationStepCost(new OperationStep("csReportingInstanceTypes"), 8.1e-10),
			new OperationStepCost(new OperationStep("csReportingInstances"), -4.3),
			new OperationStepCost(new OperationStep("csEvaluteStaticFields"), 1.8e-09),
			new OperationStepCost(new OperationStep("csRetrieveNativeMemoryInfo"), 2.2e-10),
			new OperationStepCost(new OperationStep("ReadSnapshotData"), -3.5),
			new OperationStepCost(new OperationStep("InvestigatingReachableInstances"), 3.8e-10),
			new OperationStepCost(new OperationStep("SavingTemporarySnapshotData"), 5.7e-10),
			new OperationStepCost(new OperationStep("FinalizingSnapshotCollection"), 1.8e-09)
		};

		private SessionTarget sessionFile;
		/// <summary>
		/// Ids of processes accepted into the session. An id that is missing reads as false in
		/// IsKnownProcess.
		/// </summary>
		private Dictionary<int, bool> acceptedProcesses;
		/// <summary>
		/// Processes already reported as connected, so NotifyConnectedProcesses logs each one only
		/// once. It also serves as the lock object around that check.
		/// </summary>
		private ItemSet<SessionProcess> processLock;
		private SessionState state;
		private string stopMessage;
		private StopReason stopReason;
		private string dacFolder;
		private ProcessTable processes;
		private int sessionCounter;
		/// <summary>
		/// Counts every snapshot except Debug ones. CaptureSnapshot increments it before it builds
		/// the snapshot name.
		/// </summary>
		private int nonDebugSnapshotCount;
		/// <summary>
		/// Set by OnProcessesChanged and consumed by ApplyProcessSettings at the start of each
		/// capture.
		/// </summary>
		private bool processesChanged;
		private List<ISnapshotListener> snapshotListeners;
		/// <summary>
		/// Temporary copy of the dac file made for NativeFile targets. UpdateDacFolder deletes it,
		/// together with dacTempFolder, whenever the target changes.
		/// </summary>
		private string dacCopyPath;
		private string dacTempFolder;
		/// <summary>
		/// When non-empty, this name replaces the generated file name for the dac copy.
		/// </summary>
		private string dacFileName;
		/// <summary>
		/// Records whether CpuHooks is currently enabled, so Enable and Disable are called only
		/// when the active state changes.
		/// </summary>
		private bool cpuHooksEnabled;
		private SessionPolicy policy;
		private IDescriptionSource descriptionSource;
		/// <summary>
		/// Single-use timer. AutoCollect disposes it and sets it to null before scheduling, so each
		/// timer queues at most one collection.
		/// </summary>
		private Timer autoCollectTimer;
		private string currentStep;

		#endregion Fields

		/// <summary>
		/// The runtime runs a static constructor once, before the type is first used, so the costs
		/// are registered once however many sessions exist.
		/// </summary>
		static ProfilingSession()
		{
			ProgressEstimator.RegisterStepCosts(stepCosts);
		}

		#region Properties

		/// <summary>
		/// Assigning a different target deletes any previous dac copy and recomputes DacFolder.
		/// Assigning the same reference again does nothing.
		/// </summary>
		public override SessionTarget SessionFile
		{
			get { return this.sessionFile; }
			set
			{
				if (this.sessionFile != value)
				{
					this.sessionFile = value;
					this.UpdateDacFolder();
				}
			}
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override SessionState State
		{
			get { return this.state; }
		}

		public override string StopMessage
		{
			get { return this.stopMessage; }
		}

		public override StopReason StopReason
		{
			get { return this.stopReason; }
		}

		internal string DacFolder
		{
			get { return this.dacFolder; }
		}

		internal string FilePath
		{
			get
			{
				if (this.sessionFile == null)
				{
					return string.Empty;
				}
				return this.sessionFile.Path;
			}
		}

		public override string Description
		{
			get
			{
				if (this.descriptionSource == null)
				{
					return null;
				}
				return this.descriptionSource.GetDescription();
			}
		}

		internal virtual bool IsCollectionEnabled
		{
			get { return true; }
		}

		internal SessionPolicy Policy
		{
			get { return this.policy; }
			set { this.policy = value; }
		}

		#endregion Properties

		#region Methods

		public override SessionOperation StartSession()
		{
			return this.RunWithCollection(this.CollectPeakSnapshotStep);
		}

		public override SessionOperation<int> TakeSnapshot(string message, SnapshotType snapshotType)
		{
			return this.RunWithResult<int>(context =>
			{
				context.SetStep("Collecting snapshot", StepKind.Indeterminate, false);
				return this.CaptureSnapshot(message, snapshotType, (ICollection<SessionProcess>)this.GetSessionProcesses(), context);
			});
		}

		public override SessionOperation StartTimedSession(TimeSpan duration)
		{
			return this.RunWithCollection(context =>
			{
				context.SetStep("Starting session", StepKind.Indeterminate, false);
				this.StartProfiling(duration, context);
			});
		}

		/// <summary>
		/// The scope is entered and the gate held on the caller's thread before the work is queued,
		/// so the operation counts as active from the moment of the call. The worker releases the
		/// gate, synchronizes each process and then runs the operation. The scope is disposed in
		/// finally, so it ends even when the operation throws.
		/// </summary>
		internal SessionOperation<T> RunWithResult<T>(OperationFunc<T> operation)
		{
			OperationScope scope = this.EnterOperation();
			OperationGate gate = this.CreateOperationGate();
			gate.Hold();
			return SessionOperation.Run<T>(context =>
			{
				gate.Release();
				T result;
				try
				{
					foreach (ProfiledProcess process in this.processes)
					{
						process.Synchronize();
					}
					result = operation(context);
				}
				finally
				{
					scope.Dispose();
				}
				return result;
			});
		}

		/// <summary>
		/// Follows the same enter, hold, release, synchronize and dispose sequence as
		/// RunWithResult, but for an action that returns nothing.
		/// </summary>
		internal SessionOperation RunWithCollection(OperationAction action)
		{
			OperationScope scope = this.EnterOperation();
			OperationGate gate = this.CreateOperationGate();
			gate.Hold();
			return SessionOperation.Run(context =>
			{
				gate.Release();
				try
				{
					foreach (ProfiledProcess process in this.processes)
					{
						process.Synchronize();
					}
					action(context);
				}
				finally
				{
					scope.Dispose();
				}
			});
		}

		private SessionOperation QueueTask(OperationCallback callback)
		{
			return SessionOperation.Queue(callback);
		}

		public override SessionOperation StopSession()
		{
			return this.RunWithResult<bool>(this.StopSessionStep);
		}

		private object GetCollectionState()
		{
			return null;
		}

		private void RestoreCollectionState(object collectionState, OperationContext context)
		{
		}

		/// <summary>
		/// The lookup runs under the read lock. An unknown id leaves accepted at its default of
		/// false.
		/// </summary>
		public override bool IsKnownProcess(int processId)
		{
			bool accepted;
			using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
			{
				this.acceptedProcesses.TryGetValue(processId, out accepted);
			}
			return accepted;
		}

		/// <summary>
		/// After the base notification, a process is logged only when it is added to processLock
		/// for the first time. Without a message log nothing is added, so those processes are still
		/// logged by a later call that has a log.
		/// </summary>
		internal override void NotifyConnectedProcesses()
		{
			base.NotifyConnectedProcesses();
			MessageLog messageLog = base.GetMessageLog();
			if (messageLog != null)
			{
				lock (this.processLock)
				{
					foreach (SessionProcess process in this.GetSessionProcesses())
					{
						if (this.processLock.Add(process))
						{
							messageLog.AddMessage(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", process.Info.Name));
						}
					}
				}
			}
		}

		public override ProcessInfo GetProcessInfo(SessionProcessId processId)
		{
			ProcessInfo info;
			using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
			{
				ProfiledProcess process = this.FindProcess(processId);
				info = process != null ? process.CreateProcessInfo() : null;
			}
			return info;
		}

		/// <summary>
		/// An id is dropped only while the session is Running. In any other state the call changes
		/// nothing.
		/// </summary>
		public override void RemoveProcess(int processId)
		{
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				if (this.CurrentState == SessionState.Running)
				{
					this.acceptedProcesses.Remove(processId);
				}
			}
		}

		public override void QuickStop()
		{
			using (OperationScope scope = this.EnterOperation())
			{
				this.QuickStopCore();
			}
		}

		/// <summary>
		/// The process table is copied under the read lock and each process is synchronized after
		/// the lock is released. StopCore then runs with OperationContext.Empty because no
		/// operation context exists here.
		/// </summary>
		private void QuickStopCore()
		{
			ProfiledProcess[] processArray;
			using (LogScope.Begin(log, "QuickStop"))
			{
				using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
				{
					processArray = this.processes.ToArray();
				}
				foreach (ProfiledProcess process in processArray)
				{
					process.Synchronize();
				}
				this.StopCore(true, StopReason.QuickStop, null, OperationContext.Empty);
			}
		}

		/// <summary>
		/// Runs in two phases. First each process's snapshot is cleared under the write lock; then
		/// the table is copied under the read lock and the processes are released outside any lock.
		/// </summary>
		public override void DisposeProcesses()
		{
			ProfiledProcess[] processArray;
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				foreach (SessionProcess process in this.GetSessionProcesses())
				{
					process.SetSnapshot(null);
				}
			}

			using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
			{
				processArray = this.processes.ToArray();
			}
			foreach (ProfiledProcess process in processArray)
			{
				process.Release();
			}
		}

		/// <summary>
		/// Throws when the session has no profiled process for the given session process.
		/// </summary>
		public override void ResumeLeaksReport(SessionProcess process)
		{
			ProfiledProcess profiledProcess = this.GetProcess(process);
			if (profiledProcess == null)
			{
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			}
			profiledProcess.ResumeLeakReports();
		}

		/// <summary>
		/// Maps the stop reason to user text. Only UnexpectedError uses message, so a message of
		/// "disk full" yields: with the error: "disk full". A reason not listed leaves stopMessage
		/// as it was.
		/// </summary>
		private void SetStopReason(StopReason reason, string message)
		{
			this.stopReason = reason;
			switch (reason)
			{
				case StopReason.ProcessTerminated:
					this.stopMessage = "The profiled process has been terminated.";
					break;
				case StopReason.ConnectionLost:
					this.stopMessage = "The connection to the profiled process was lost and profiling ended.";
					break;
				case StopReason.StartupCancelled:
					this.stopMessage = "Startup of the profiler was cancelled.";
					break;
				case StopReason.OutOfMemory:
					this.stopMessage = "Profiling session stopped due to an out-of-memory condition.";
					break;
				case StopReason.UnexpectedError:
					this.stopMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", message);
					break;
				case StopReason.AutoStopped:
					this.stopMessage = "The profiling session was automatically stopped.";
					break;
				case StopReason.UserStopped:
					this.stopMessage = "The profiling session was stopped by the user.";
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Interlocked.Increment gives concurrent captures distinct ids, and the first call returns
		/// 1.
		/// </summary>
		internal int NextSessionId()
		{
			return Interlocked.Increment(ref this.sessionCounter);
		}

		/// <summary>
		/// Pending process settings are applied and the context is started before the new snapshot
		/// is registered, and each non-null process is then captured into it. On any exception the
		/// partly built snapshot is removed from the session data and its stored data deleted
		/// before rethrowing. The finally block clears currentStep, ends the capture and updates
		/// snapshot state whether or not the capture succeeded.
		/// </summary>
		internal int CaptureSnapshot(string message, SnapshotType snapshotType, ICollection<SessionProcess> sessionProcesses, OperationContext context)
		{
			_ = base.Owner;
			this.ApplyProcessSettings();
			context.Begin();
			this.OnBeforeCapture();

			SessionSnapshot snapshot = null;
			try
			{
				int sessionId = this.NextSessionId();
				// Earlier Debug snapshots are purged before the new one is added, so a new Debug
				// snapshot survives until the next capture. This step throws for non-temporary
				// session data, and because snapshot is still null at that point there is nothing
				// to roll back.
				this.RemoveDebugSnapshots();
				if (snapshotType != SnapshotType.Debug)
				{
					this.nonDebugSnapshotCount++;
				}
				string snapshotName = this.CreateSnapshotName(message, snapshotType);
				snapshot = new SessionSnapshot(this.SessionData, sessionId, snapshotName, snapshotType);
				this.SessionData.AddSnapshot(snapshot);
				foreach (SessionProcess process in sessionProcesses)
				{
					if (process != null)
					{
						this.CaptureProcessSnapshot(process, snapshot, snapshotType, false, context);
					}
				}
				return sessionId;
			}
			catch
			{
				if (snapshot != null)
				{
					this.SessionData.RemoveSnapshot(snapshot);
					this.DeleteSnapshotData(snapshot);
				}
				throw;
			}
			finally
			{
				this.currentStep = string.Empty;
				this.OnEndSession(context);
				this.EndCapture();
				this.UpdateSnapshotState();
			}
		}

		private ProfiledProcess FindProcess(SessionProcessId processId)
		{
			return this.processes.Find(processId.ToValue());
		}

		internal void RaiseTerminated()
		{
			this.OnTerminated(EventArgs.Empty);
		}

		/// <summary>
		/// The leaks are stored on the process first. With a callback present they are posted to
		/// the dispatcher, and Deferred queues NotifyLeaks; both paths return false. With no
		/// callback, or any other kind, the method returns true.
		/// </summary>
		internal bool TryHandleResult(SessionProcess process, LeakReport[] leaks)
		{
			process.SetLeaks(leaks);
			switch (this.Options.NotificationKind)
			{
				case NotificationKind.Callback:
					if (this.Callback != null)
					{
						Dispatcher dispatcher = this.GetDispatcher();
						dispatcher.BeginInvoke(() => this.Callback.ReportLeaks(process, leaks));
						return false;
					}
					return true;
				case NotificationKind.Deferred:
					this.QueueTask(task => this.NotifyLeaks(task, process, leaks));
					return false;
				default:
					return true;
			}
		}

		internal void RaiseSnapshotTaken()
		{
			this.OnSnapshotTaken(EventArgs.Empty);
		}

		/// <summary>
		/// The active check runs under the read lock, but QuickStop is called only after that lock
		/// is released. The table is then emptied under the write lock and its processes disposed
		/// outside it. A null table is treated as an empty one.
		/// </summary>
		internal override void CloseConnections()
		{
			bool isActive = false;
			ProfiledProcess[] processArray;
			using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
			{
				if (this.state == SessionState.Running || this.state == SessionState.Stopping)
				{
					isActive = true;
				}
			}

			if (isActive)
			{
				this.QuickStop();
			}

			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				if (this.processes != null)
				{
					processArray = this.processes.ToArray();
					this.processes.Clear();
				}
				else
				{
					processArray = ArrayUtilities<ProfiledProcess>.Empty;
				}
			}

			foreach (ProfiledProcess process in processArray)
			{
				if (process != null)
				{
					process.Dispose();
				}
			}
			base.CloseConnections();
		}

		internal void OnPeakSnapshot(PeakSnapshotInfo info)
		{
			this.OnPeakSnapshotAvailable(new PeakSnapshotEventArgs(info));
		}

		/// <summary>
		/// Blocks the caller until the callback signals done. With no callback it returns at once.
		/// </summary>
		internal override void RunCallback(SessionOperation operation)
		{
			if (base.Callback != null)
			{
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					base.Callback.Run(operation, done);
					done.WaitOne();
				}
			}
		}

		/// <summary>
		/// The stop runs as a queued task with its own step description, not on the calling thread.
		/// </summary>
		internal void RequestStop(ProfiledProcess process, StopReason reason, string message)
		{
			this.ScheduleTask("Stopping session", context => this.StopProcess(process, reason, message, context));
		}

		/// <summary>
		/// Returns true when a Stopping handler set Cancel, so true means the stop should not go
		/// ahead.
		/// </summary>
		internal bool ConfirmStop()
		{
			CancelEventArgs e = new CancelEventArgs();
			this.OnStopping(e);
			return e.Cancel;
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can iterate without holding it.
		/// </summary>
		private ISnapshotListener[] GetSnapshotListeners()
		{
			lock (this.snapshotListeners)
			{
				return this.snapshotListeners.ToArray();
			}
		}

		/// <summary>
		/// Does not assign state itself. SetState assigns the field first and then calls this
		/// method while still holding the write lock.
		/// </summary>
		internal void ChangeState(SessionState newState)
		{
			this.OnStateChanged(new StateChangedEventArgs(newState));
			this.RefreshStatus();
			this.UpdateCpuHooks();
		}

		/// <summary>
		/// A process that reports Running while the session is Stopping moves the whole session
		/// back to Running.
		/// </summary>
		internal void OnProcessStateChanged(ProfiledProcess process, SessionState processState)
		{
			if (processState == SessionState.Running && this.state == SessionState.Stopping)
			{
				this.SetState(SessionState.Running);
			}
		}

		protected virtual void OnBeforeCapture()
		{
		}

		protected virtual void OnSessionStopping()
		{
			this.GetSessionListener().OnStopping();
		}

		protected virtual void OnProcessSnapshot(ProcessSnapshot snapshot, OperationContext context)
		{
			this.GetSessionListener().OnProcessSnapshot(snapshot, context);
		}

		protected virtual void OnSnapshotSwitched(SnapshotInfo oldSnapshot, SnapshotInfo newSnapshot, OperationContext context)
		{
			this.GetSessionListener().OnSnapshotSwitched(oldSnapshot, newSnapshot, context);
		}

		protected virtual void OnEndSession(OperationContext context)
		{
		}

		/// <summary>
		/// The comparison and assignment happen under the write lock, so ChangeState's handlers run
		/// with the lock held. Setting the same state again raises nothing. After the lock is
		/// released, PulseAll wakes every thread waiting on the base sync root.
		/// </summary>
		private void SetState(SessionState newState)
		{
			bool changed = false;
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				if (this.state != newState)
				{
					this.state = newState;
					this.ChangeState(this.state);
					changed = true;
				}
			}

			if (changed)
			{
				lock (base.GetSyncRoot())
				{
					Monitor.PulseAll(base.GetSyncRoot());
				}
			}
		}

		/// <summary>
		/// The read-locked check exits unless the session is Running and the timer still exists.
		/// The write-locked step disposes the timer, and only the call that actually disposed it
		/// schedules a collection. If two callbacks race, just one queues AutoCollectStep.
		/// </summary>
		private void AutoCollect()
		{
			log.Debug("autoCollect_Callback enter");
			using (LockScope readLock = ((ISessionLocks)this).EnterReadLock())
			{
				if (this.CurrentState != SessionState.Running || this.autoCollectTimer == null)
				{
					log.Debug("Session no longer running, aborting auto collect.");
					return;
				}
			}

			bool timerDisposed = false;
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				log.Debug("Disposing autocollect timer.");
				if (this.autoCollectTimer != null)
				{
					timerDisposed = true;
					this.autoCollectTimer.Dispose();
				}
				this.autoCollectTimer = null;
			}

			if (timerDisposed)
			{
				log.Debug("Preparing autocollect.");
				this.ScheduleTask("Auto-collecting snapshot", this.AutoCollectStep);
			}
			log.Debug("autoCollect_Callback leave");
		}

		/// <summary>
		/// A null snapshot returns null. If the current snapshot already wraps the matching entry,
		/// it is reused without loading. Otherwise an entry other than SnapshotEntry.None is loaded
		/// from the cache by the file name for its index, and a missing entry yields
		/// SnapshotInfo.Empty.
		/// </summary>
		private SnapshotInfo ResolveSnapshot(SnapshotInfo snapshot, SnapshotInfo currentSnapshot, OperationContext context)
		{
			SnapshotInfo result = null;
			if (snapshot != null)
			{
				SnapshotEntry entry = this.SessionData.FindSnapshot(snapshot.GetEntry());
				if (currentSnapshot != null && object.ReferenceEquals(currentSnapshot.GetEntry(), entry))
				{
					result = currentSnapshot;
				}
				else if (!object.ReferenceEquals(entry, SnapshotEntry.None))
				{
					result = this.GetSnapshotCache().Load(base.GetSnapshotFileName(entry.Index), entry, context);
				}
				else
				{
					result = SnapshotInfo.Empty;
				}
			}
			return result;
		}

		/// <summary>
		/// Snapshots are first removed from the session data. Their stored data is then deleted
		/// inside one batch scope, and the batch is created only when something was removed.
		/// </summary>
		private void RemoveDebugSnapshots()
		{
			if (!this.SessionData.IsTemporary)
			{
				throw new InvalidOperationException("Can only remove debug snapshots from a temporary session file");
			}

			List<SessionSnapshot> removedSnapshots = new List<SessionSnapshot>();
			foreach (SessionSnapshot snapshot in this.SessionData.GetSnapshots())
			{
				if (snapshot.SnapshotType == SnapshotType.Debug)
				{
					this.SessionData.RemoveSnapshot(snapshot);
					removedSnapshots.Add(snapshot);
				}
			}

			if (removedSnapshots.Count > 0)
			{
				SnapshotBatch batch = this.GetSnapshotCache().CreateBatch();
				using (IDisposable batchScope = batch.Begin())
				{
					foreach (SessionSnapshot snapshot in removedSnapshots)
					{
						this.DeleteSnapshotData(snapshot);
					}
				}
			}
		}

		/// <summary>
		/// The step description is set on the task's own context, and the action runs inside an
		/// operation scope bound to that task.
		/// </summary>
		internal void ScheduleTask(string description, OperationAction action)
		{
			this.QueueTask(task =>
			{
				OperationContext context = task.State.Context;
				context.SetStep(description, StepKind.Indeterminate, false);
				using (OperationScope scope = this.EnterOperation(task))
				{
					action(context);
				}
			});
		}

		/// <summary>
		/// New settings go to each process only when the table changed since the last call, and
		/// each process gets its own CreateProcessSettings result. The flag is cleared in either
		/// case.
		/// </summary>
		private void ApplyProcessSettings()
		{
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				if (this.processesChanged)
				{
					foreach (ProfiledProcess process in this.processes)
					{
						process.ApplySettings(base.Settings.CreateProcessSettings());
					}
				}
				this.processesChanged = false;
			}
		}

		/// <summary>
		/// Always deletes the previous temporary copy and folder and resets DacFolder to empty
		/// first. Runtime2 targets then use the runtime folder for their version. NativeFile
		/// targets with a DacPath copy that file into a fresh temporary folder. A non-critical
		/// error is logged and leaves DacFolder empty, even if the temporary folder was already
		/// created.
		/// </summary>
		private void UpdateDacFolder()
		{
			if (!string.IsNullOrEmpty(this.dacCopyPath))
			{
				FileUtilities.DeleteFile(this.dacCopyPath);
				this.dacCopyPath = null;
			}
			if (!string.IsNullOrEmpty(this.dacTempFolder))
			{
				FileUtilities.DeleteFolder(this.dacTempFolder);
				this.dacTempFolder = null;
			}

			this.dacFolder = string.Empty;
			if (this.sessionFile != null)
			{
				switch (this.sessionFile.Kind)
				{
					case ProcessKind.Runtime2:
						this.dacFolder = RuntimeFolders.GetDacFolder(this.sessionFile.RuntimeVersion);
						break;
					case ProcessKind.NativeFile:
						string dacPath = this.sessionFile.DacPath;
						if (!string.IsNullOrEmpty(dacPath))
						{
							try
							{
								FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dacPath);
								bool is64Bit = PeFile.Is64Bit(dacPath);
								this.dacTempFolder = FileUtilities.CreateTempFolder();
								string fileName;
								if (string.IsNullOrEmpty(this.dacFileName))
								{
									// The {0} placeholder appears twice, so the architecture is
									// written twice. A 64-bit file whose version parts are 1, 2, 3
									// and 4 becomes mscordacwks_AMD64_AMD64_1.2.3.4.dll.
									fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
										is64Bit ? "AMD64" : "x86",
										versionInfo.FileMajorPart,
										versionInfo.FileMinorPart,
										versionInfo.FileBuildPart,
										versionInfo.FilePrivatePart);
								}
								else
								{
									fileName = this.dacFileName;
								}
								this.dacCopyPath = Path.Combine(this.dacTempFolder, fileName);
								FileUtilities.PrepareFile(this.dacCopyPath);
								File.Copy(dacPath, this.dacCopyPath, true);
								this.dacFolder = this.dacTempFolder;
							}
							catch (Exception ex)
							{
								if (ExceptionUtilities.IsCritical(ex))
								{
									throw;
								}
								log.Warn("Failed to retrieve MsCorDacFolder form specific file.", ex);
							}
						}
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Hooks stay enabled while the session is Running or Stopping and are disabled in any
		/// other state. Comparing with cpuHooksEnabled means a change between two active states
		/// calls nothing.
		/// </summary>
		private void UpdateCpuHooks()
		{
			using (LockScope writeLock = ((ISessionLocks)this).EnterWriteLock())
			{
				bool isActive = this.CurrentState == SessionState.Stopping || this.CurrentState == SessionState.Running;
				if (isActive != this.cpuHooksEnabled)
				{
					if (isActive)
					{
						CpuHooks.Enable();
					}
					else
					{
						CpuHooks.Disable();
					}
					this.cpuHooksEnabled = isActive;
				}
			}
		}

		private void OnAutoCollectTimer(object timerState)
		{
			this.AutoCollect();
		}

		private void CollectPeakSnapshotStep(OperationContext context)
		{
			context.SetStep("Collecting peak snapshot", StepKind.Indeterminate, false);
			this.CollectPeakSnapshot(true, (ICollection<SessionProcess>)this.GetSessionProcesses(), context);
		}

		/// <summary>
		/// Always returns true, which becomes the result of the StopSession operation.
		/// </summary>
		private bool StopSessionStep(OperationContext context)
		{
			context.SetStep("Stopping session", StepKind.Indeterminate, false);
			this.StopCore(true, StopReason.UserStopped, null, context);
			return true;
		}

		/// <summary>
		/// Only sets the flag. The new settings reach the processes at the next
		/// ApplyProcessSettings.
		/// </summary>
		private void OnProcessesChanged(object sender, EventArgs e)
		{
			this.processesChanged = true;
		}

		private void AutoCollectStep(OperationContext context)
		{
			this.CollectAutoSnapshot(context);
		}

		#endregion Methods
	}
}
