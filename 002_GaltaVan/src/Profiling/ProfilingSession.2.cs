/*
 * Runs a profiling session that starts or attaches to processes, keeps one ProcessSession per
 * accepted process and collects snapshots from them. Public operations such as StartSession,
 * CollectSnapshot, CollectPeakSnapshot and StopAndCollect go through RunExclusive or
 * RunExclusiveAction, which enter an operation, interrupt every process session and then run the
 * work as a SessionTask. RunSession prepares and starts ProcessRun objects, while the event log
 * calls CreateProcessSession for each process that connects; IsProcessMatch decides whether that
 * process joins. The two sides coordinate through startLock and startProcessId and through Monitor
 * pulses on sessionProcesses and the sync root. Stopping paths end in StopProfiling, and snapshot
 * paths report to the snapshot handler through the OnBeforeCollect, OnSnapshotReady and
 * OnSnapshotsReady hooks.
 */
using System;
using System.Collections.Generic;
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
		#region Static initialization

		/// <summary>
		/// Builds the shared step table once per type and registers it with StepRegistry. Each
		/// ProfilingStep pairs a named ThreadSafeCollection with a numeric factor whose meaning is
		/// defined by ProfilingStep.
		/// </summary>
		static ProfilingSession()
		{
			// The logger is keyed on SessionBase, not on this type, so this class's messages
			// appear under the base type's logger.
			log = LoggerFactory.GetLogger(typeof(SessionBase));
			profilingSteps = new ProfilingStep[]
			{
				new ProfilingStep(new ThreadSafeCollection("OpenDumpFile"), 0.064),
				new ProfilingStep(new ThreadSafeCollection("csTraverseHeap"), 4.5e-09),
				new ProfilingStep(new ThreadSafeCollection("csLocateInstances"), 4.7e-10),
				new ProfilingStep(new ThreadSafeCollection("csRetrieveHeapMemoryInfo"), 5.2e-11),
				new ProfilingStep(new ThreadSafeCollection("csRetrieveModules"), 5.2e-10),
				new ProfilingStep(new ThreadSafeCollection("csRetrieveTypeInfo"), 1.9e-09),
				new ProfilingStep(new ThreadSafeCollection("csReportingInstanceTypes"), 8.1e-10),
				new ProfilingStep(new ThreadSafeCollection("csReportingInstances"), -4.3),
				new ProfilingStep(new ThreadSafeCollection("csEvaluteStaticFields"), 1.8e-09),
				new ProfilingStep(new ThreadSafeCollection("csRetrieveNativeMemoryInfo"), 2.2e-10),
				new ProfilingStep(new ThreadSafeCollection("ReadSnapshotData"), -3.5),
				new ProfilingStep(new ThreadSafeCollection("InvestigatingReachableInstances"), 3.8e-10),
				new ProfilingStep(new ThreadSafeCollection("SavingTemporarySnapshotData"), 5.7e-10),
				new ProfilingStep(new ThreadSafeCollection("FinalizingSnapshotCollection"), 1.8e-09)
			};
			// Registration happens only after the whole array is built, so StepRegistry sees all
			// fourteen steps at once.
			StepRegistry.Register(profilingSteps);
		}

		#endregion

		#region Exclusive operations

		public override SessionTask CollectPeakSnapshot()
		{
			// CollectPeakSnapshotCore reports progress and runs CollectLeaks over every leak
			// target.
			return this.RunExclusiveAction(this.CollectPeakSnapshotCore);
		}

		public override SessionResult<int> CollectSnapshot(string description, SnapshotKind kind)
		{
			// Snapshots every current leak target and returns the new session id produced by
			// TakeSnapshot.
			return this.RunExclusive<int>(delegate(ProgressMonitor monitor)
			{
				monitor.Report("Collecting snapshot", SnapshotPriority.Normal, false);
				return this.TakeSnapshot(description, kind, this.GetLeakTargets(), monitor);
			});
		}

		public override SessionTask StartSession(TimeSpan startTimeout)
		{
			// RunSession throws if the session has already left NotStarted, so a second start
			// fails inside the task.
			return this.RunExclusiveAction(delegate(ProgressMonitor monitor)
			{
				monitor.Report("Starting session", SnapshotPriority.Normal, false);
				this.RunSession(startTimeout, monitor);
			});
		}

		/// <summary>
		/// EnterOperation and the signal reset happen when the task is created, not when it runs,
		/// so the operation stays held from this call until the task body's finally disposes it.
		/// The signal is set as soon as the body begins. Every process session is interrupted
		/// before func runs.
		/// </summary>
		internal SessionResult<T> RunExclusive<T>(SessionFunc<T> func)
		{
			var operation = this.EnterOperation();
			var signal = this.CreateOperationSignal();
			signal.Reset();
			return SessionTask.FromFunc<T>(delegate(ProgressMonitor monitor)
			{
				signal.Set();
				try
				{
					foreach (ProcessSession session in this.processes)
					{
						session.Interrupt();
					}
					return func(monitor);
				}
				finally
				{
					operation.Dispose();
				}
			});
		}

		/// <summary>
		/// Same sequence as RunExclusive, but for work that returns no value: enter the operation
		/// now, set the signal and interrupt all process sessions when the task starts, and release
		/// the operation after the action.
		/// </summary>
		internal SessionTask RunExclusiveAction(SessionAction action)
		{
			var operation = this.EnterOperation();
			var signal = this.CreateOperationSignal();
			signal.Reset();
			return SessionTask.FromAction(delegate(ProgressMonitor monitor)
			{
				signal.Set();
				try
				{
					foreach (ProcessSession session in this.processes)
					{
						session.Interrupt();
					}
					action(monitor);
				}
				finally
				{
					operation.Dispose();
				}
			});
		}

		/// <summary>
		/// Wraps a host callback as a SessionTask. ScheduleCollect uses it to hand
		/// DeferredCollector.Run to the host.
		/// </summary>
		private SessionTask RunOnHost(HostAction action)
		{
			return SessionTask.FromHostAction(action);
		}

		public override SessionTask StopAndCollect()
		{
			// StopAndCollectCore always returns true, so the task's result carries no extra
			// information.
			return this.RunExclusive<bool>(this.StopAndCollectCore);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The setter rebuilds the DAC folder only when a different instance is assigned. Changing
		/// fields on the current instance and assigning it again does not refresh the folder.
		/// </summary>
		public override SessionOptions Options
		{
			get
			{
				return this.options;
			}
			set
			{
				if (!object.ReferenceEquals(this.options, value))
				{
					this.options = value;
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

		public override string StatusMessage
		{
			get { return this.statusMessage; }
		}

		public override StopReason StopReason
		{
			get { return this.stopReason; }
		}

		/// <summary>
		/// Empty when options are null or the source kind is neither SymbolServer nor SpecificFile.
		/// It is also empty when copying the specific file failed.
		/// </summary>
		internal string GetDacFolder
		{
			get { return this.dacFolder; }
		}

		internal string DumpFilePath
		{
			get
			{
				if (this.options == null)
				{
					return string.Empty;
				}
				return this.options.DumpFilePath;
			}
		}

		/// <summary>
		/// Returns the event log's address rather than a process name. It is null until RunSession
		/// has created the event log.
		/// </summary>
		public override string ProcessTitle
		{
			get
			{
				if (this.eventLog == null)
				{
					return null;
				}
				return this.eventLog.GetAddress();
			}
		}

		internal virtual bool IsEnabled
		{
			get { return true; }
		}

		internal SessionStore Store
		{
			get { return this.store; }
			set { this.store = value; }
		}

		#endregion

		#region Snapshot results

		/// <summary>
		/// TryGetValue leaves result false for unknown ids. A stored value is true only when that
		/// process's last snapshot was of Debug kind (see CollectProcessSnapshot).
		/// </summary>
		public override bool HasSnapshotResult(int processId)
		{
			bool result;
			using (this.AcquireReadLock())
			{
				this.snapshotResults.TryGetValue(processId, out result);
			}
			return result;
		}

		public override ProcessInfo GetProcessInfo(SessionProcessId processId)
		{
			using (this.AcquireReadLock())
			{
				// Returns null when no process session has this id.
				ProcessSession session = this.FindProcessSession(processId);
				return session != null ? session.GetProcessInfo() : null;
			}
		}

		public override void RemoveSnapshot(int processId)
		{
			using (this.AcquireWriteLock())
			{
				// Removal happens only while the session is Running; in any other state the call
				// does nothing.
				if (base.CurrentState == SessionState.Running)
				{
					this.snapshotResults.Remove(processId);
				}
			}
		}

		#endregion

		#region Stopping

		public override void Stop()
		{
			// The operation scope is disposed after QuickStop returns, even if it throws.
			using (this.EnterOperation())
			{
				this.QuickStop();
			}
		}

		/// <summary>
		/// Copies the process list under the read lock so that Interrupt and StopProfiling run
		/// without holding it. StopReason.QuickStop makes StopProcess skip peak collection for any
		/// later stop on this path. The stopwatch scope times the whole call.
		/// </summary>
		private void QuickStop()
		{
			ProcessSession[] sessions;
			var scope = StopwatchScope.Start(log, "QuickStop");
			try
			{
				using (this.AcquireReadLock())
				{
					sessions = this.processes.ToArray();
				}
				foreach (ProcessSession session in sessions)
				{
					session.Interrupt();
				}
				this.StopProfiling(true, StopReason.QuickStop, null, ProgressMonitor.None);
			}
			finally
			{
				scope.Dispose();
			}
		}

		/// <summary>
		/// Clears the peak snapshot on every leak target under the write lock. It then copies the
		/// process list and calls Finish on each session outside any lock.
		/// </summary>
		public override void FinishProfiling()
		{
			ProcessSession[] sessions;
			using (this.AcquireWriteLock())
			{
				foreach (LeakTarget target in this.GetLeakTargets())
				{
					target.SetPeakSnapshot(null);
				}
			}

			using (this.AcquireReadLock())
			{
				sessions = this.processes.ToArray();
			}
			foreach (ProcessSession session in sessions)
			{
				session.Finish();
			}
		}

		public override void ResumeLeakReport(LeakTarget target)
		{
			ProcessSession session = this.FindProcessSession(target);
			// A target with no matching process session cannot resume, so this throws instead of
			// silently returning.
			if (session == null)
			{
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			}
			session.ResumeLeakReport();
		}

		/// <summary>
		/// Stores the reason and picks the status message. Reasons without a case, such as
		/// QuickStop, leave the previous statusMessage in place. For Error, the errorMessage text
		/// is placed in quotes inside the message.
		/// </summary>
		private void SetStopReason(StopReason reason, string errorMessage)
		{
			this.stopReason = reason;
			switch (reason)
			{
				case StopReason.ProcessTerminated:
					this.statusMessage = "The profiled process has been terminated.";
					break;
				case StopReason.ConnectionLost:
					this.statusMessage = "The connection to the profiled process was lost and profiling ended.";
					break;
				case StopReason.StartupCancelled:
					this.statusMessage = "Startup of the profiler was cancelled.";
					break;
				case StopReason.OutOfMemory:
					this.statusMessage = "Profiling session stopped due to an out-of-memory condition.";
					break;
				case StopReason.Error:
					this.statusMessage = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", errorMessage);
					break;
				case StopReason.AutoStopped:
					this.statusMessage = "The profiling session was automatically stopped.";
					break;
				case StopReason.User:
					this.statusMessage = "The profiling session was stopped by the user.";
					break;
			}
		}

		internal void StopSession(ProcessSession session, StopReason reason, string errorMessage)
		{
			// StopProcess does not run on the caller's thread. It is wrapped in a
			// DeferredCollector and run by the host.
			this.ScheduleCollect("Stopping session", delegate(ProgressMonitor monitor)
			{
				this.StopProcess(session, reason, errorMessage, monitor);
			});
		}

		/// <summary>
		/// Returns e.Cancel, so true means a Stopping handler asked to cancel the stop.
		/// </summary>
		internal bool ConfirmStop()
		{
			System.ComponentModel.CancelEventArgs e = new System.ComponentModel.CancelEventArgs();
			this.OnStopping(e);
			return e.Cancel;
		}

		/// <summary>
		/// Stops one process, optionally collects its pending peak, and stops the whole session
		/// when every process has stopped and StopWhenProcessesExit is set.
		/// </summary>
		private void StopProcess(ProcessSession session, StopReason reason, string errorMessage, ProgressMonitor monitor)
		{
			log.Info("Stopping profiled process.");
			this.SetStopReason(reason, errorMessage);
			// WaitForExit runs only when Stop reports that the process is actually stopping.
			bool isStopping = session.Stop(monitor, true, reason, errorMessage);
			if (isStopping)
			{
				session.WaitForExit(monitor, true, reason, errorMessage);
			}

			LeakTarget target = session.GetLeakTarget();
			// ExitInfo is overwritten by each stopped process, so it holds the one stopped most
			// recently.
			base.ExitInfo = session.GetExitInfo();
			// A peak is collected only when all five conditions hold: not a quick stop,
			// CollectPeakOnStop on, the session can collect, a peak exists and that peak has not
			// been collected yet.
			if (reason != StopReason.QuickStop
				&& base.CollectPeakOnStop
				&& session.CanCollectPeak()
				&& target.PeakSnapshot != null
				&& !target.IsCollected)
			{
				ProgressMonitor peakMonitor = monitor.CreateChild("Collecting peak snapshot", SnapshotPriority.Normal, false);
				this.CollectLeaks(false, new LeakTarget[] { target }, peakMonitor);
			}

			// Starts as true, so an empty process list also counts as all stopped.
			bool allStopped = true;
			using (this.AcquireReadLock())
			{
				foreach (ProcessSession processSession in this.processes)
				{
					if (processSession.GetState() != SessionState.Stopped)
					{
						allStopped = false;
						break;
					}
				}
			}

			if (allStopped && base.StopWhenProcessesExit)
			{
				this.StopProfiling(true, reason, errorMessage, monitor);
			}
		}

		#endregion

		#region Snapshot collection

		internal int NextSessionId()
		{
			// Atomic increment, so concurrent callers always get distinct ids.
			return Interlocked.Increment(ref this.sessionIdCounter);
		}

		/// <summary>
		/// Applies pending settings, creates a SnapshotRecord in the session file and collects it
		/// from each target. It returns the new id. Earlier debug snapshots are purged first, which
		/// requires a temporary session file.
		/// </summary>
		internal int TakeSnapshot(string description, SnapshotKind kind, ICollection<LeakTarget> targets, ProgressMonitor monitor)
		{
			this.ApplyPendingSettings();
			monitor.Commit();
			this.OnStarting();

			SnapshotRecord record = null;
			try
			{
				int sessionId = this.NextSessionId();
				this.RemoveDebugSnapshots();
				// Debug snapshots are not counted in snapshotCount.
				if (kind != SnapshotKind.Debug)
				{
					this.snapshotCount++;
				}

				string snapshotDescription = this.CreateSnapshotDescription(description, kind);
				record = new SnapshotRecord(this.sessionFile, sessionId, snapshotDescription, kind);
				// The record is added before any process is collected. If collection throws, the
				// catch block removes it again and deletes its streams.
				this.sessionFile.AddSnapshot(record);

				foreach (LeakTarget target in targets)
				{
					this.CollectProcessSnapshot(target, record, kind, false, monitor);
				}

				if (this.GetSnapshotHandler() != null)
				{
					this.GetSnapshotHandler().SnapshotCollected(this, kind);
				}

				return sessionId;
			}
			catch
			{
				if (record != null)
				{
					this.sessionFile.RemoveSnapshot(record);
					this.DeleteSnapshotStreams(record);
				}
				throw;
			}
			finally
			{
				// This cleanup runs on success and on failure: clear the caption, call the
				// finishing hook, refresh the snapshot list and signal that the operation has
				// finished.
				base.OperationCaption = string.Empty;
				this.OnFinishing(monitor);
				this.RefreshSnapshots();
				this.NotifyOperationFinished();
			}
		}

		/// <summary>
		/// Returns null without touching hooks when the target has no session or its session is not
		/// Running. Otherwise it brackets collection with BeginCollect/EndCollect and the
		/// executer's process id.
		/// </summary>
		private SnapshotResult CollectProcessSnapshot(
			LeakTarget target,
			SnapshotRecord record,
			SnapshotKind kind,
			bool isPeak,
			ProgressMonitor monitor)
		{
			ProcessSession session = this.FindProcessSession(target);
			if (session == null || session.GetState() != SessionState.Running)
			{
				return null;
			}

			this.OnBeforeCollect();
			session.BeginCollect(monitor, isPeak);
			SnapshotReference peakReference = null;
			SnapshotReference resolvedReference = null;
			try
			{
				if (base.Executer != null)
				{
					base.Executer.SetProcessId(session.GetProcessInfo().Id);
				}

				log.Info("Collecting snapshot");
				log.Info("Preparing tables");
				SnapshotReference tablesReference = session.GetTables();

				// Once the process reports SnapshotState.Finished, any requested kind, Debug
				// included, is collected as Normal.
				if (session.GetSnapshotState() == SnapshotState.Finished)
				{
					kind = SnapshotKind.Normal;
				}

				SnapshotResult result = session.CreateSnapshot(monitor, record, kind);
				result.GetData().InitializeStacks();

				this.OnSnapshotReady(result, monitor);
				// Records per process whether the stored snapshot is Debug. HasSnapshotResult
				// reads this value.
				this.snapshotResults[session.GetProcessInfo().Id] = kind == SnapshotKind.Debug;

				// Only peak collection resolves a second reference. Otherwise both references stay
				// null for OnSnapshotsReady.
				if (isPeak)
				{
					peakReference = result.GetReference();
					resolvedReference = this.ResolvePeakSnapshot(peakReference, tablesReference, monitor);
				}

				return result;
			}
			finally
			{
				if (base.Executer != null)
				{
					base.Executer.ClearProcessId();
				}
				session.EndCollect();
				this.OnSnapshotsReady(peakReference, resolvedReference, monitor);
			}
		}

		private ProcessSession FindProcessSession(LeakTarget target)
		{
			// Looks up by the numeric value of the session process id, the key used when
			// CreateProcessSession adds a session.
			return this.processes.Find(target.ProcessId.ToValue());
		}

		private ProcessSession FindProcessSession(SessionProcessId processId)
		{
			return this.processes.Find(processId.ToValue());
		}

		internal void RaiseSnapshotTaken()
		{
			this.OnSnapshotTaken(EventArgs.Empty);
		}

		internal void RaiseStateChanged()
		{
			this.OnStatusChanged(EventArgs.Empty);
		}

		internal void RaisePeakSnapshot(PeakSnapshotInfo peakSnapshotInfo)
		{
			this.OnPeakSnapshotChanged(new PeakSnapshotEventArgs(peakSnapshotInfo));
		}

		#endregion

		#region Session maintenance

		/// <summary>
		/// Stops first if still Starting or Running. Stop takes its own locks, so it is called
		/// outside the read lock. Then the list is detached under the write lock and each session
		/// is disposed outside it.
		/// </summary>
		internal override void DisposeSessions()
		{
			bool isActive = false;
			ProcessSession[] sessions;
			using (this.AcquireReadLock())
			{
				if (this.state == SessionState.Running || this.state == SessionState.Starting)
				{
					isActive = true;
				}
			}

			if (isActive)
			{
				this.Stop();
			}

			using (this.AcquireWriteLock())
			{
				if (this.processes != null)
				{
					sessions = this.processes.ToArray();
					this.processes.Clear();
				}
				else
				{
					sessions = ArrayUtilities<ProcessSession>.Empty;
				}
			}

			foreach (ProcessSession session in sessions)
			{
				if (session != null)
				{
					session.Dispose();
				}
			}

			base.DisposeSessions();
		}

		internal override void UpdateSessions()
		{
			base.UpdateSessions();
			using (this.AcquireWriteLock())
			{
				foreach (ProcessSession session in this.processes)
				{
					if (session != null)
					{
						// Pushes the current collect and process options to each live session
						// before RefreshState recomputes the state.
						session.UpdateOptions(base.CurrentSettings.CollectOptions, base.CurrentSettings.ProcessOptions);
					}
				}
			}
			this.RefreshState();
		}

		/// <summary>
		/// Blocks until the host sets the event. With no host, the task is not run and the call
		/// returns at once.
		/// </summary>
		internal override void ExecuteAndWait(SessionTask task)
		{
			if (base.Host != null)
			{
				using (ManualResetEvent completedEvent = new ManualResetEvent(false))
				{
					base.Host.Execute(task, completedEvent);
					completedEvent.WaitOne();
				}
			}
		}

		#endregion

		#region Starting

		internal void RunSession(TimeSpan startTimeout, ProgressMonitor monitor)
		{
			// A session can only be started once; any state other than NotStarted is rejected.
			if (this.state != SessionState.NotStarted)
			{
				throw new InvalidOperationException("Session already started.");
			}
			try
			{

				bool waitForStart = true;
				this.ChangeState(SessionState.Starting);

				ProfileProcessInfo profiledApplication = null;
				// profiledApplication ends up set only when exactly one Application or
				// ServiceApplication entry exists. A second such entry resets it to null and stops
				// the scan.
				foreach (ProfileProcessInfo info in base.ProcessInfos)
				{
					if (info.ProfilingType == ProfilingType.Application
						|| info.ProfilingType == ProfilingType.ServiceApplication)
					{
						if (profiledApplication == null)
						{
							profiledApplication = info;
						}
						else
						{
							profiledApplication = null;
							break;
						}
					}
				}

				if (profiledApplication != null)
				{
					// A startLock exists only in the single-application case. CreateProcessSession
					// and IsProcessMatch then wait for and compare against startProcessId.
					this.startLock = new object();
				}

				// The event log starts before any run is created, because each run receives its
				// address.
				this.eventLog = new EventLog(new EventLogSink(this.CreateProcessSession));
				this.eventLog.Start();

				List<ProcessRun> runs = new List<ProcessRun>();
				// The profiled application is prepared first so that it is also the first run
				// started.
				if (profiledApplication != null)
				{
					ProcessRun run = ProcessRun.Create(this, profiledApplication, this.eventLog.GetAddress());
					run.Prepare(monitor);
					runs.Add(run);
				}

				foreach (ProfileProcessInfo info in base.ProcessInfos)
				{
					if (info != profiledApplication)
					{
						ProcessRun run = ProcessRun.Create(this, info, this.eventLog.GetAddress());
						run.Prepare(monitor);
						runs.Add(run);
					}
				}

				bool startSignalled = false;
				foreach (ProcessRun run in runs)
				{
					ProcessInfo processInfo = null;
					try
					{
						// A dump import does not produce a runtime that connects, so the wait loop
						// is skipped.
						if (run.GetInfo().ProfilingType == ProfilingType.DumpImport)
						{
							waitForStart = false;
						}
						processInfo = this.StartProcess(run, monitor);
					}
					finally
					{
						// After the first run's start attempt, whether it succeeded or failed,
						// startProcessId becomes its id or -1 and waiters are pulsed. Since
						// CreateProcessSession waits while the id is 0, -1 still releases it.
						if (profiledApplication != null && !startSignalled)
						{
							startSignalled = true;
							lock (this.startLock)
							{
								this.startProcessId = processInfo != null ? processInfo.Id : -1;
								Monitor.PulseAll(this.startLock);
							}
						}
					}
				}

				bool continueRequested = false;
				// Lets the user stop waiting for the runtime: the callback sets continueRequested
				// and wakes the wait loop under the same sync root.
				monitor.SetContinueCallback(delegate
				{
					object pulseRoot = base.GetSyncRoot();
					lock (pulseRoot)
					{
						continueRequested = true;
						Monitor.PulseAll(pulseRoot);
					}
				});

				DateTime startTimeStamp = DateTime.UtcNow;
				// An infinite timeout of -1 ms, or one of Int32.MaxValue ms or more, turns timing
				// off and waits without a deadline.
				bool useTimeout = startTimeout != TimeSpan.FromMilliseconds(-1)
					&& startTimeout.TotalMilliseconds < Int32.MaxValue;
				bool waitMessageShown = false;
				ProcessEntry[] entries = this.GetProcessEntries();

				// Waits until ChangeState moves the session out of Starting (it pulses the sync
				// root) or the user asks to continue. The remaining time is recomputed on each
				// pass: with 30 s allowed and 12 s elapsed it waits 18 s. Once the deadline has
				// passed, the next pass sees a negative value and throws TimeoutException.
				while (waitForStart)
				{
					object syncRoot = base.GetSyncRoot();
					lock (syncRoot)
					{
						TimeSpan localWaitTimeout = useTimeout
							? startTimeout - (DateTime.UtcNow - startTimeStamp)
							: TimeSpan.MaxValue;

						if (this.state == SessionState.Starting && !continueRequested)
						{
							if (!waitMessageShown)
							{
								waitMessageShown = true;
								// The process entries were copied once before the loop, so the
								// message reflects the runs started above.
								string waitMessage = ComposeWaitMessage(entries);
								if (!String.IsNullOrEmpty(waitMessage))
								{
									monitor.Report(waitMessage, true);
								}
							}

							if (localWaitTimeout < TimeSpan.Zero)
							{
								throw new TimeoutException();
							}

							if (useTimeout)
							{
								Monitor.Wait(syncRoot, localWaitTimeout);
							}
							else
							{
								Monitor.Wait(syncRoot);
							}
						}
						else
						{
							break;
						}
					}
				}
				monitor.Commit();
			}
			catch
			{
				// Any failure during startup tears the session down through QuickStop before the
				// exception is rethrown.
				this.QuickStop();
				throw;
			}
		}

		private ProcessEntry[] GetProcessEntries()
		{
			lock (this.sessionProcesses)
			{
				return this.sessionProcesses.ToArray();
			}
		}

		/// <summary>
		/// Returns the ASP.NET variant when any entry profiles ASP.NET, since that process only
		/// starts after a page request.
		/// </summary>
		private static string ComposeWaitMessage(ProcessEntry[] entries)
		{
			foreach (ProcessEntry entry in entries)
			{
				if (entry.Info != null && entry.Info.ProfilingType == ProfilingType.AspNet)
				{
					return "Waiting for .NET runtime to be loaded.\nNOTE! You will have to request an ASP.NET page to start the ASP.NET process";
				}
			}

			return "Waiting for .NET runtime to be loaded.";
		}

		/// <summary>
		/// Registers the entry before starting the run so that CreateProcessSession can see it.
		/// Service entries begin in Starting, and attach requests wait until run.Start returns.
		/// Each state change pulses sessionProcesses to wake those waiters. A failed start marks
		/// the entry Failed and rethrows.
		/// </summary>
		private ProcessInfo StartProcess(ProcessRun run, ProgressMonitor monitor)
		{
			run.SetExecuter(base.Executer);
			ProcessEntry entry = new ProcessEntry(run.GetInfo(), run);
			lock (this.sessionProcesses)
			{
				if (run.GetInfo().ProfilingType == ProfilingType.Service)
				{
					entry.State = ProcessEntryState.Starting;
				}
				else
				{
					entry.State = ProcessEntryState.Started;
				}
				this.sessionProcesses.Add(entry);
				Monitor.PulseAll(this.sessionProcesses);
			}

			try
			{
				ProcessInfo processInfo = run.Start(this.startSettings, monitor);
				lock (this.sessionProcesses)
				{
					entry.Process = processInfo;
					entry.State = ProcessEntryState.Started;
					Monitor.PulseAll(this.sessionProcesses);
				}
				return processInfo;
			}
			catch (Exception)
			{
				lock (this.sessionProcesses)
				{
					entry.State = ProcessEntryState.Failed;
					Monitor.PulseAll(this.sessionProcesses);
				}
				throw;
			}
		}

		#endregion

		#region State handling

		/// <summary>
		/// Raises the state event first, then refreshes derived state, then acquires or releases
		/// the service controller.
		/// </summary>
		internal void SetState(SessionState newState)
		{
			this.OnStateChanged(new StateChangedEventArgs(newState));
			this.RefreshState();
			this.UpdateActiveState();
		}

		internal void OnProcessStateChanged(ProcessSession session, SessionState newState)
		{
			// The first process to reach Running moves the session from Starting to Running, which
			// releases RunSession's wait loop.
			if (newState == SessionState.Running && this.state == SessionState.Starting)
			{
				this.ChangeState(SessionState.Running);
			}
		}

		protected virtual void OnStarting()
		{
		}

		protected virtual void OnBeforeCollect()
		{
			this.GetSnapshotHandler().BeginCollect();
		}

		protected virtual void OnSnapshotReady(SnapshotResult result, ProgressMonitor monitor)
		{
			this.GetSnapshotHandler().SnapshotReady(result, monitor);
		}

		protected virtual void OnSnapshotsReady(SnapshotReference peakReference, SnapshotReference resolvedReference, ProgressMonitor monitor)
		{
			this.GetSnapshotHandler().SnapshotsReady(peakReference, resolvedReference, monitor);
		}

		protected virtual void OnFinishing(ProgressMonitor monitor)
		{
		}

		/// <summary>
		/// Changes the state under the write lock. The sync root is pulsed outside that lock and
		/// only on a real change, so RunSession re-checks the state.
		/// </summary>
		private void ChangeState(SessionState newState)
		{
			bool changed = false;
			using (this.AcquireWriteLock())
			{
				if (this.state != newState)
				{
					this.state = newState;
					this.SetState(this.state);
					changed = true;
				}
			}

			if (changed)
			{
				object syncRoot = base.GetSyncRoot();
				lock (syncRoot)
				{
					Monitor.PulseAll(syncRoot);
				}
			}
		}

		/// <summary>
		/// Acquires ServiceController once when the session becomes Starting or Running and
		/// releases it once when it leaves. processingFlag keeps the two calls paired.
		/// </summary>
		private void UpdateActiveState()
		{
			using (this.AcquireWriteLock())
			{
				bool isActive = base.CurrentState == SessionState.Starting || base.CurrentState == SessionState.Running;
				if (isActive != this.processingFlag)
				{
					if (isActive)
					{
						ServiceController.Acquire();
					}
					else
					{
						ServiceController.Release();
					}
					this.processingFlag = isActive;
				}
			}
		}

		#endregion

		#region Process attach

		/// <summary>
		/// A process is a candidate only while Starting or Running. With a startLock it must be the
		/// started process unless the mode is Unrestricted; without one, only the first process
		/// qualifies. Entries with AllowedProcesses 0 match only their own started process. An
		/// entry without a filter accepts the process. With a filter, the first name that matches
		/// (case-insensitive) decides through Include. When no name matches, the next entry is
		/// checked.
		/// </summary>
		private bool IsProcessMatch(ProcessInfo processInfo, ProcessEntry[] entries)
		{
			bool isCandidate = false;
			int processId = processInfo.Id;

			if (this.state == SessionState.Starting || this.state == SessionState.Running)
			{
				if (this.startLock != null)
				{
					isCandidate = ProfilerEnvironment.Mode == RuntimeMode.Unrestricted || processId == this.startProcessId;
				}
				else
				{
					isCandidate = ProfilerEnvironment.Mode == RuntimeMode.Unrestricted || this.processes.Count == 0;
				}
			}

			if (isCandidate)
			{
				string processName = processInfo.ProcessName;
				foreach (ProcessEntry entry in entries)
				{
					bool isEntryMatch = true;
					if (entry.Info.AllowedProcesses == 0)
					{
						isEntryMatch = entry.State == ProcessEntryState.Started
							&& entry.Process != null
							&& entry.Process.Id == processId;
					}

					if (isEntryMatch)
					{
						ProcessFilter2 filter = entry.Info.ExtraOptions;
						if (filter != null)
						{
							if (filter.ProcessNames != null)
							{
								foreach (string name in filter.ProcessNames)
								{
									if (string.Equals(processName, name, StringComparison.InvariantCultureIgnoreCase))
									{
										return filter.Action == EmulatorDefaults.Include;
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

		/// <summary>
		/// Called through the event log sink when a process connects. It returns the new
		/// ProcessSession, or null when the process is rejected or the session is no longer
		/// starting or running.
		/// </summary>
		private ProcessSession CreateProcessSession(ProcessRequest request, int processId)
		{
			LeakTarget target = null;
			ProcessSession session = null;
			ProcessEntry[] entries;

			// Blocks until RunSession publishes startProcessId, so the match against the started
			// process cannot run too early.
			if (this.startLock != null)
			{
				lock (this.startLock)
				{
					while (this.startProcessId == 0)
					{
						Monitor.Wait(this.startLock);
					}
				}
			}

			lock (this.sessionProcesses)
			{
				entries = this.sessionProcesses.ToArray();
				foreach (ProcessEntry entry in entries)
				{
					// Waits for every single-process entry to leave Starting, so its Process id is
					// known before matching.
					if (entry.Info.AllowedProcesses == 0)
					{
						while (entry.State == ProcessEntryState.Starting)
						{
							Monitor.Wait(this.sessionProcesses);
						}
					}
				}
			}

			using (this.AcquireWriteLock())
			{
				if (this.state != SessionState.Running && this.state != SessionState.Starting)
				{
					return null;
				}

				// The ProcessInfo is kept by the new session on a match and disposed when the
				// process is rejected.
				ProcessInfo processInfo = ProcessInfo.GetProcessById(processId);
				if (this.IsProcessMatch(processInfo, entries))
				{
					int id = Interlocked.Increment(ref this.processIdCounter);
					SessionProcessId sessionProcessId = new SessionProcessId(id);
					bool isStartProcess = processId == this.startProcessId;
					ProcessInfoBuilder builder = null;
					ProcessRun run = null;

					foreach (ProcessEntry entry in entries)
					{
						ProcessInfo runProcess = entry.Run.GetProcessInfo();
						ProfileProcessInfo info = entry.Info;
						if (runProcess != null && runProcess.Id == processId)
						{
							run = entry.Run;
							// For attach-by-process and Windows Store apps, identity comes from
							// the configured entry rather than from the live process.
							if ((info.ProfilingType == ProfilingType.AttachToProcess && info.AttachType == AttachType.Process)
								|| info.ProfilingType == ProfilingType.WinStoreApp)
							{
								builder = new ProcessInfoBuilder(
									sessionProcessId,
									entry.Info.ProcessId,
									runProcess.FileName,
									true,
									".",
									info.ProcessName,
									info.ProcessName,
									isStartProcess);
							}
						}
					}

					if (builder == null)
					{
						builder = new ProcessInfoBuilder(sessionProcessId, processInfo, isStartProcess);
					}

					target = new LeakTarget(this, builder);
					session = new ProcessSession(target, processInfo, run, request);
					session.ApplySettings(base.ProfilerSettings);
					// Keyed by the session process id value, which FindProcessSession uses for
					// lookups.
					this.processes.Add(sessionProcessId.ToValue(), session);
				}
				else
				{
					processInfo.Dispose();
				}
			}

			return session;
		}

		#endregion

		#region Peak snapshots

		/// <summary>
		/// First checks whether any target has a collectable, uncollected peak and returns without
		/// running any hook if none does. Only after work starts do the finishing hook, the
		/// peak-changed event and the operation-finished notification run in finally.
		/// </summary>
		internal void CollectLeaks(bool isPeak, ICollection<LeakTarget> targets, ProgressMonitor monitor)
		{
			bool started = false;
			try
			{
				bool hasPendingPeak = false;
				foreach (LeakTarget target in targets)
				{
					ProcessSession session = this.FindProcessSession(target);
					if (session != null && session.CanCollectPeak() && target.PeakSnapshot != null && !target.IsCollected)
					{
						hasPendingPeak = true;
					}
				}

				if (!hasPendingPeak)
				{
					return;
				}

				started = true;
				this.ApplyPendingSettings();
				this.OnStarting();

				foreach (LeakTarget target in targets)
				{
					// This pass repeats only the peak and collected checks; CollectPeak returns
					// false when a target has no session.
					if (target.PeakSnapshot != null && !target.IsCollected)
					{
						this.CollectPeak(target, false, monitor);
					}
				}

				monitor.Finish();
			}
			finally
			{
				if (started)
				{
					this.OnFinishing(monitor);
					this.OnPeakSnapshotChanged(EventArgs.Empty);
					this.NotifyOperationFinished();
				}
			}
		}

		/// <summary>
		/// Takes the target's stored peak, marks it collected, adds its record to the session file
		/// and resets the process peak. It returns true only when isPeak is set and a result was
		/// obtained.
		/// </summary>
		private bool CollectPeak(LeakTarget target, bool isPeak, ProgressMonitor monitor)
		{
			SnapshotResult result = null;
			ProcessSession session = this.FindProcessSession(target);
			if (session == null)
			{
				return false;
			}
			session.BeginCollect(monitor, false);
			ProcessInfo processInfo = session.GetProcessInfo();
			if (base.Executer != null && processInfo != null)
			{
				base.Executer.SetProcessId(processInfo.Id);
			}

			bool collected = false;
			this.OnBeforeCollect();
			try
			{
				result = target.TakePeakSnapshot();
				if (result != null && !target.IsCollected)
				{
					target.MarkCollected();
					SnapshotReference reference = result.GetReference();
					this.sessionFile.AddSnapshot(reference.GetRecord());
					this.OnSnapshotReady(result, monitor);
					session.ResetPeak();
				}
			}
			finally
			{
				if (base.Executer != null && processInfo != null)
				{
					base.Executer.ClearProcessId();
				}
				session.EndCollect();
				if (isPeak && result != null)
				{
					this.OnSnapshotsReady(result.GetReference(), null, monitor);
					collected = true;
				}
				else
				{
					this.OnSnapshotsReady(null, null, monitor);
				}
			}

			return collected;
		}

		/// <summary>
		/// A null peak gives null. When the session file's entry is the same object as the tables
		/// snapshot, that reference is reused. A known entry is opened from the store.
		/// SnapshotInfo.None gives SnapshotReference.Empty.
		/// </summary>
		private SnapshotReference ResolvePeakSnapshot(SnapshotReference peakReference, SnapshotReference tablesReference, ProgressMonitor monitor)
		{
			SnapshotReference result = null;
			if (peakReference != null)
			{
				SnapshotInfo info = this.sessionFile.FindSnapshot(peakReference.GetInfo());
				if (tablesReference != null && object.ReferenceEquals(tablesReference.GetInfo(), info))
				{
					result = tablesReference;
				}
				else if (!object.ReferenceEquals(info, SnapshotInfo.None))
				{
					result = this.GetSnapshotStore().OpenSnapshot(this.GetSnapshotName(info.Index), info, monitor);
				}
				else
				{
					result = SnapshotReference.Empty;
				}
			}
			return result;
		}

		#endregion

		#region Session file

		/// <summary>
		/// Removes every Debug record from the temporary session file and then deletes their
		/// streams under the writer lock. A non-temporary file throws before anything is removed.
		/// </summary>
		private void RemoveDebugSnapshots()
		{
			if (!this.sessionFile.IsTemporary)
			{
				throw new InvalidOperationException("Can only remove debug snapshots from a temporary session file");
			}

			List<SnapshotRecord> removedRecords = new List<SnapshotRecord>();
			foreach (SnapshotRecord record in this.sessionFile.GetSnapshots())
			{
				if (record.Kind == SnapshotKind.Debug)
				{
					this.sessionFile.RemoveSnapshot(record);
					removedRecords.Add(record);
				}
			}

			if (removedRecords.Count > 0)
			{
				SnapshotWriter writer = this.GetSnapshotStore().GetWriter();
				using (writer.Lock())
				{
					foreach (SnapshotRecord record in removedRecords)
					{
						this.DeleteSnapshotStreams(record);
					}
				}
			}
		}

		/// <summary>
		/// Deletes one stream per SnapshotInfo in the record, with stream names built by
		/// SnapshotNameFormatter.
		/// </summary>
		private void DeleteSnapshotStreams(SnapshotRecord record)
		{
			SnapshotWriter writer = this.GetSnapshotStore().GetWriter();
			using (writer.Lock())
			{
				foreach (SnapshotInfo info in record.Snapshots)
				{
					string streamName = SnapshotNameFormatter.GetStreamName(info);
					writer.DeleteStream(streamName);
				}
			}
		}

		#endregion

		#region Auto collect

		/// <summary>
		/// Packages the caption, action and session into a DeferredCollector and hands its Run
		/// method to the host.
		/// </summary>
		internal void ScheduleCollect(string caption, SessionAction action)
		{
			DeferredCollector collector = new DeferredCollector();
			collector.Caption = caption;
			collector.Action = action;
			collector.Session = this;
			this.RunOnHost(collector.Run);
		}

		/// <summary>
		/// Timer callback. It returns when the session is not Running or the timer is already gone.
		/// The timer is disposed and cleared under the write lock, and only the caller that found
		/// it non-null schedules the collection, so concurrent callbacks schedule at most one.
		/// </summary>
		private void AutoCollect()
		{
			log.Info("autoCollect_Callback enter");
			using (this.AcquireReadLock())
			{
				if (base.CurrentState != SessionState.Running || this.autoCollectTimer == null)
				{
					log.Info("Session no longer running, aborting auto collect.");
					return;
				}
			}

			bool timerDisposed = false;
			using (this.AcquireWriteLock())
			{
				log.Info("Disposing autocollect timer.");
				if (this.autoCollectTimer != null)
				{
					timerDisposed = true;
					this.autoCollectTimer.Dispose();
				}
				this.autoCollectTimer = null;
			}

			if (timerDisposed)
			{
				log.Info("Preparing autocollect.");
				this.ScheduleCollect("Auto-collecting snapshot", this.AutoCollectCore);
			}

			log.Info("autoCollect_Callback leave");
		}

		/// <summary>
		/// Has the object-parameter shape used for timer callbacks; the state argument is ignored.
		/// </summary>
		private void AutoCollectCallback(object timerState)
		{
			this.AutoCollect();
		}

		private void AutoCollectCore(ProgressMonitor monitor)
		{
			this.CollectAutoSnapshot(monitor);
		}

		#endregion

		#region Settings

		/// <summary>
		/// When settings are dirty, each process session receives its own clone of the profiler
		/// settings. The flag is cleared either way.
		/// </summary>
		private void ApplyPendingSettings()
		{
			using (this.AcquireWriteLock())
			{
				if (this.dirty)
				{
					foreach (ProcessSession session in this.processes)
					{
						session.ApplySettings(base.ProfilerSettings.Clone());
					}
				}
				this.dirty = false;
			}
		}

		/// <summary>
		/// Deletes the previous temporary DAC file and folder and resets dacFolder to empty. For
		/// SymbolServer it builds a symbol path. For SpecificFile it copies the file into a new
		/// temporary folder. Other source kinds leave the folder empty.
		/// </summary>
		private void UpdateDacFolder()
		{
			if (!string.IsNullOrEmpty(this.dacFilePath))
			{
				DacFolderManager.DeleteFile(this.dacFilePath);
				this.dacFilePath = null;
			}

			if (!string.IsNullOrEmpty(this.dacTempFolder))
			{
				DacFolderManager.DeleteFolder(this.dacTempFolder);
				this.dacTempFolder = null;
			}

			this.dacFolder = string.Empty;
			if (this.options == null)
			{
				return;
			}

			switch (this.options.SourceKind)
			{
				case DumpSourceKind.SymbolServer:
					this.dacFolder = SymbolOptions.BuildServerSymbolPath(this.options.SymbolServerPath);
					break;
				case DumpSourceKind.SpecificFile:
					string dacFile = this.options.DacFile;
					if (!string.IsNullOrEmpty(dacFile))
					{
						try
						{
							System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dacFile);
							bool is64Bit = FileVersionChecker.Is64Bit(dacFile);
							this.dacTempFolder = DacFolderManager.CreateTempFolder();

							string fileName;
							// Without a configured name, the name comes from architecture and file
							// version: a 64-bit file with version 4.0.30319.42000 becomes
							// mscordacwks_AMD64_AMD64_4.0.30319.42000.dll.
							if (string.IsNullOrEmpty(this.dacFileName))
							{
								fileName = string.Format(
									CultureInfo.InvariantCulture,
									"mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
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

							this.dacFilePath = Path.Combine(this.dacTempFolder, fileName);
							DacFolderManager.PrepareFile(this.dacFilePath);
							File.Copy(dacFile, this.dacFilePath, true);
							// dacFolder is set only after the copy succeeds, so any earlier
							// failure leaves it empty.
							this.dacFolder = this.dacTempFolder;
						}
						catch (Exception ex)
						{
							// Critical exceptions are rethrown; any other failure is logged and
							// the session continues without a DAC folder.
							if (ExceptionFilter.IsCritical(ex))
							{
								throw;
							}
							log.Warn("Failed to retrieve MsCorDacFolder form specific file.", ex);
						}
					}
					break;
			}
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			// Only marks settings dirty; ApplyPendingSettings pushes them at the next snapshot or
			// peak collection.
			this.dirty = true;
		}

		#endregion

		#region Operation callbacks

		private void CollectPeakSnapshotCore(ProgressMonitor monitor)
		{
			monitor.Report("Collecting peak snapshot", SnapshotPriority.Normal, false);
			this.CollectLeaks(true, this.GetLeakTargets(), monitor);
		}

		private bool StopAndCollectCore(ProgressMonitor monitor)
		{
			monitor.Report("Stopping session", SnapshotPriority.Normal, false);
			this.StopProfiling(true, StopReason.User, null, monitor);
			return true;
		}

		#endregion

		private sealed partial class DeferredCollector
		{
			/// <summary>
			/// Filled in by ScheduleCollect before the collector's Run is handed to the host.
			/// </summary>
			public string Caption;
			public SessionAction Action;
			public ProfilingSession Session;
		}
	}
}
