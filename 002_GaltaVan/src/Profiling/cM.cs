/*
 * Runs a local profiling session: it starts it, runs collection and stop work, tracks the session
 * state and per-process snapshots, and prepares the mscordacwks data-access file. CaptureSnapshot,
 * StartSession, CollectPeakSnapshot and RequestStop all go through ExecuteCollection or
 * RunCollection. These take a scope from Rn and call p on a gate from RD on the calling thread,
 * then wrap the work in a task. Shared fields such as state, snapshots and enabledProcesses are
 * touched inside scopes returned by G() or u(). State changes go through ChangeState, which pulses
 * waiters on base.G(). UpdateRunningState calls jO when the session enters or leaves a running
 * state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GaltaVan.Collections;
using System.Linq;
using GaltaVan.Profiler;
using GaltaVan.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Profiler.Diagnostics;

namespace Profiling
{
	internal partial class cM : cb
	{
		/// <summary>
		/// The type-wide tables are built once. StepWeights pairs each named collection step with a
		/// weight and is handed to wp.yy.
		/// </summary>
		static cM()
		{
			cacheLock = new wS();
			logger = II.k(typeof(cb));
			idCache = new wS();
			FilterCodes = new int[] { 39, 58, 61, 100 };
			ignoredCodes = new int[] { 40, 60, 0, 100 };
			sessions = new wS();
			flags = new wS();
			waitHandles = new wS();
			stateTable = new wS();
			dumpLock = new wS();
			StepWeights = new wT[]
			{
				new wT(new wS("csDbgOpenDumpFile"), 0.064),
				new wT(new wS("csDbgTraverseHeap"), 4.5e-09),
				new wT(new wS("csDbgLocateInstances"), 4.7e-10),
				new wT(new wS("csDbgRetrieveHeapMemoryInfo"), 5.2e-11),
				new wT(new wS("csDbgRetrieveModules"), 5.2e-10),
				new wT(new wS("csDbgRetrieveTypeInfo"), 1.9e-09),
				new wT(new wS("csDbgReportingInstanceTypes"), 8.1e-10),
				new wT(new wS("csDbgReportingInstances"), -4.3),
				new wT(new wS("csDbgEvaluteStaticFields"), 1.8e-09),
				new wT(new wS("csDbgRetrieveNativeMemoryInfo"), 2.2e-10),
				new wT(new wS("ReadSnapshotData"), -3.5),
				new wT(new wS("InvestigatingReachableInstances"), 3.8e-10),
				new wT(new wS("SavingTemporarySnapshotData"), 5.7e-10),
				new wT(new wS("FinalizingSnapshotCollection"), 1.8e-09),
				new wT(new wS("csPerformFirstGC"), 0.73),
				new wT(new wS("csWaitForFinalizers"), 0.7),
				new wT(new wS("csReportCallStacks"), 0.99),
				new wT(new wS("csPerformSnapshotGC"), 0.48),
				new wT(new wS("csReportingInstances"), 1.9),
				new wT(new wS("csReportGCHandles"), 0.01),
				new wT(new wS("resRetrieveStaticFields"), 0.53),
				new wT(new wS("resEvaluateStaticFields"), 0.09),
				new wT(new wS("csReportTypeCallStacks"), 0.32),
				new wT(new wS("csHeapUtilization"), 0.081),
				new wT(new wS("csMemoryRegions"), 3.0),
				new wT(new wS("csReportingUnmanagedInstances"), 0.62),
				new wT(new wS("csReportResourceCallStacks"), 0.32)
			};
			wp.yy(StepWeights);
		}

		/// <summary>
		/// Collects across every process returned by Jy, through CollectPeak.
		/// </summary>
		public override HT CollectPeakSnapshot()
		{
			return RunCollection(new Hy(CollectPeak));
		}

		/// <summary>
		/// The int that F returns becomes the task result. The label is set before F starts.
		/// </summary>
		public override Hd<int> CaptureSnapshot(string name, yn options)
		{
			return ExecuteCollection<int>(progress =>
			{
				progress.l("Collecting snapshot", SQ.p, false);
				return F(name, options, Jy(), progress);
			});
		}

		public override HT StartSession(TimeSpan duration)
		{
			return RunCollection(progress =>
			{
				progress.l("Starting session", SQ.p, false);
				C(duration, progress);
			});
		}

		/// <summary>
		/// The scope and the gate's p call happen on the calling thread, before the task exists.
		/// The task body calls gate.R, calls gg on each snapshot, and then runs the action. The
		/// finally disposes the scope whether the action returns or throws, so the scope stays open
		/// until the task body ends.
		/// </summary>
		internal Hd<T> ExecuteCollection<T>(Hr<T> action)
		{
			rf scope = Rn();
			var gate = RD();
			gate.p();
			return HT.x<T>(progress =>
			{
				gate.R();
				T result;
				try
				{
					foreach (Xy process in (IEnumerable<Xy>)snapshots)
						process.gg();
					result = action(progress);
				}
				finally
				{
					scope.Dispose();
				}
				return result;
			});
		}

		/// <summary>
		/// This follows the same sequence as ExecuteCollection, for actions that produce no result.
		/// </summary>
		internal HT RunCollection(Hy action)
		{
			rf scope = Rn();
			var gate = RD();
			gate.p();
			return HT.s(progress =>
			{
				gate.R();
				try
				{
					foreach (Xy process in (IEnumerable<Xy>)snapshots)
						process.gg();
					action(progress);
				}
				finally
				{
					scope.Dispose();
				}
			});
		}

		private HT QueueSnapshot(Hb action) => HT.u(action);

		/// <summary>
		/// The stop takes the same scope and gate sequence as a collection before StopByUser calls
		/// y with Eu.c.
		/// </summary>
		public override HT RequestStop() => ExecuteCollection<bool>(new Hr<bool>(StopByUser));

		private object BeginCollect() => null;

		private void EndCollect(object collectState, wb progress)
		{
		}

		/// <summary>
		/// Assigning the same instance does nothing. Any other value, including null, makes
		/// RefreshDacFolder rebuild the DAC path from the new settings.
		/// </summary>
		public override yH Options
		{
			get
			{
				return settings;
			}
			set
			{
				if (!ReferenceEquals(settings, value))
				{
					settings = value;
					RefreshDacFolder();
				}
			}
		}

		/// <summary>
		/// A process id missing from enabledProcesses yields false, because TryGetValue leaves the
		/// out value at its default.
		/// </summary>
		public override bool IsEnabled(int processId)
		{
			bool enabled, result;
			using (fc scope = ((cS)this).G())
			{
				enabledProcesses.TryGetValue(processId, out enabled);
				result = enabled;
			}
			return result;
		}

		public override bool IsRemote => false;

		/// <summary>
		/// Nothing is logged when base.p() returns null. Otherwise a line is logged for each
		/// process from Jy for which connectedProcesses.X returns true, under a lock on
		/// connectedProcesses.
		/// </summary>
		internal override void NotifyProcessesConnected()
		{
			base.NotifyProcessesConnected();
			In listener = base.p();
			if (listener != null)
			{
				lock (connectedProcesses)
				{
					foreach (cj process in Jy())
					{
						if (connectedProcesses.X(process))
						{
							listener.j(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", process.ae_.G));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no snapshot matches the id.
		/// </summary>
		public override ProcessInfo GetProcessInfo(SessionProcessId processId)
		{
			Xy process;
			ProcessInfo info;
			using (fc scope = ((cS)this).G())
			{
				process = FindProcess(processId);
				info = (process != null) ? process.I() : null;
			}

			return info;
		}

		public override Eg State => state;

		public override string StatusMessage => statusText;

		public override Eu StopReason => stopReason;

		internal string MsCorDacPath => msCorDacFolder;

		/// <summary>
		/// Null settings yield an empty string, not null.
		/// </summary>
		internal string SettingsPath
		{
			get
			{
				if (settings == null)
					return string.Empty;
				return settings.l;
			}
		}

		/// <summary>
		/// The process is removed only while base.D is Eg.D. In any other state the call does
		/// nothing.
		/// </summary>
		public override void RemoveProcess(int processId)
		{
			using (fc scope = ((cS)this).u())
			{
				if (base.D == Eg.D)
				{
					enabledProcesses.Remove(processId);
				}
			}
		}

		public override void Stop()
		{
			using (rf scope = Rn())
			{
				StopAll();
			}
		}

		/// <summary>
		/// Snapshots are copied to an array under the G() scope, and gg is called after that scope
		/// is disposed. y is then called with Eu.T and wb.I. The Iw trace is disposed even if a
		/// call throws.
		/// </summary>
		private void StopAll()
		{
			Xy[] processes;
			Iw.Dc trace = Iw.p(logger, "QuickStop");
			try
			{
				using (fc scope = ((cS)this).G())
					processes = snapshots.M();
				foreach (Xy process in processes)
					process.gg();
				this.y(true, Eu.T, null, wb.I);
			}
			finally
			{
				trace.Dispose();
			}
		}

		/// <summary>
		/// This runs in two phases. First each process from Jy gets u(null) under the u() scope.
		/// Then the snapshot list is copied under G(), and gd runs on each copy outside any scope.
		/// </summary>
		public override void DisposeSnapshots()
		{
			Xy[] processes;
			fc writeScope = ((cS)this).u();
			try
			{
				foreach (cj process in Jy())
				{
					process.u((kw)null);
				}
			}
			finally
			{
				writeScope.Dispose();
			}
			using (fc readScope = ((cS)this).G())
				processes = snapshots.M();
			foreach (Xy process in processes)
				process.gd();
		}

		/// <summary>
		/// Throws when dV finds no snapshot for the process.
		/// </summary>
		public override void ResumeLeakReport(cj process)
		{
			Xy snapshot = dV(process);
			if (snapshot == null)
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			snapshot.gR();
		}

		/// <summary>
		/// stopReason is always stored. A reason with no case here, such as Eu.T, leaves statusText
		/// at its previous text.
		/// </summary>
		private void SetStopReason(Eu reason, string error)
		{
			stopReason = reason;
			switch (reason)
			{
				case Eu.f:
					statusText = "The profiled process has been terminated.";
					break;
				case Eu.X:
					statusText = "The connection to the profiled process was lost and profiling ended.";
					break;
				case Eu.I:
					statusText = "Startup of the profiler was cancelled.";
					break;
				case Eu.k:
					statusText = "Profiling session stopped due to an out-of-memory condition.";
					break;
				case Eu.d:
					statusText = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", error);
					break;
				case Eu.r:
					statusText = "The profiling session was automatically stopped.";
					break;
				case Eu.c:
					statusText = "The profiling session was stopped by the user.";
					break;
			}
		}

		/// <summary>
		/// The increment is atomic, so concurrent callers each get a distinct next value.
		/// </summary>
		internal int NextId() => Interlocked.Increment(ref idCounter);

		private Xy FindProcess(SessionProcessId processId)
		{
			Xy process = snapshots.u(processId.ToValue());
			return process;
		}

		/// <summary>
		/// A non-empty dacFile replaces dacFileName first, so a later RefreshDacFolder names the
		/// copied file after it. With yO.b settings, only the first call sets autoCollectFired,
		/// rebuilds the DAC path, and returns true if a path resulted. Later calls, or an empty
		/// path, fall through to Ec. That succeeds only when Ec's Y is non-null, which is then
		/// stored in base.p.
		/// </summary>
		internal bool TryStart(string dacFile, bool attach)
		{
			if (!string.IsNullOrEmpty(dacFile))
				dacFileName = dacFile;
			if (settings != null && settings.B == yO.b && !autoCollectFired)
			{
				autoCollectFired = true;
				RefreshDacFolder();
				if (!string.IsNullOrEmpty(MsCorDacPath))
				{
					return true;
				}
			}

			Ec starter = new Ec(this, base.d, attach);
			QC(starter);
			if (starter.Y != null)
			{
				base.p = starter.Y;
				return true;
			}
			return false;
		}

		internal void RaiseStarted()
		{
			this.QT(EventArgs.Empty);
		}

		internal void RaiseChanged()
		{
			QR(EventArgs.Empty);
		}

		/// <summary>
		/// The session is stopped first when state is Eg.D or Eg.Y. Snapshots are then removed
		/// under the u() scope and disposed outside it, skipping nulls, before the base cleanup
		/// runs.
		/// </summary>
		internal override void DisposeResources()
		{
			bool running = false;
			Xy[] processes;
			using (fc readScope = ((cS)this).G())
			{
				if (state == Eg.D || state == Eg.Y)
					running = true;
			}
			if (running)
				Stop();

			using (fc writeScope = ((cS)this).u())
			{
				if (snapshots != null)
				{
					processes = snapshots.M();
					snapshots.Clear();
				}
				else
					processes = ArrayUtilities<Xy>.Empty;
			}
			foreach (Xy process in processes)
			{
				if (process != null)
					process.Dispose();
			}
			base.DisposeResources();
		}

		internal void OnPeakSnapshot(PeakSnapshotInfo info)
		{
			dh(new EE(info));
		}

		/// <summary>
		/// The caller blocks until the event handed to base.B.V is signalled. When base.B is null,
		/// the task is not run.
		/// </summary>
		internal override void RunOnProcess(HT task)
		{
			if (base.B != null)
			{
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					base.B.V(task, done);
					done.WaitOne();
				}
			}
		}

		public override string ProcessLabel
		{
			get
			{
				if (activeTarget == null)
					return null;
				return activeTarget.L();
			}
		}

		internal void StopWithSnapshot(Xy process, Eu reason, string error)
		{
			RunWithLabel("Stopping session", progress => O(process, reason, error, progress));
		}

		/// <summary>
		/// The result is the CancelEventArgs Cancel flag after Qv, so true means a handler asked
		/// not to stop.
		/// </summary>
		internal bool ConfirmStop()
		{
			CancelEventArgs args = new CancelEventArgs();
			this.Qv(args);
			return args.Cancel;
		}

		private Ep[] CopyListeners()
		{
			lock (listeners)
			{
				return listeners.ToArray();
			}
		}

		internal void SetState(Eg newState)
		{
			dq(new En(newState));
			N();
			UpdateRunningState();
		}

		/// <summary>
		/// Only a snapshot moving to Eg.D while the session is in Eg.Y changes the session state.
		/// Other transitions are ignored.
		/// </summary>
		internal void OnStateChanged(Xy process, Eg newState)
		{
			if (newState == Eg.D && state == Eg.Y)
				ChangeState(Eg.D);
		}

		protected virtual void OnBeforeStop()
		{
		}

		protected virtual void OnStopped()
		{
			RG().Yc();
		}

		protected virtual void OnStoreCompleted(kw store, wb progress)
		{
			RG().X(store, progress);
		}

		protected virtual void OnCompared(TM first, TM second, wb progress)
		{
			RG().E(first, second, progress);
		}

		protected virtual void OnFinalize(wb progress)
		{
		}

		/// <summary>
		/// The first pass returns with nothing done unless some process has a snapshot whose gc()
		/// is true, a non-null b and ai_ false. The second pass runs A on every process with
		/// non-null b and ai_ false, without checking gc() again. The finally runs OnFinalize, dh
		/// and Xv only once the first check has passed, even if a later step throws.
		/// </summary>
		internal void CollectMany(bool peak, ICollection<cj> processes, wb progress)
		{
			bool started = false;
			try
			{
				bool anyReady = false;
				Xy snapshot;
				foreach (cj process in processes)
				{
					snapshot = dV(process);
					if (snapshot.gc() && process.b != null && !process.ai_)
						anyReady = true;
				}
				if (!anyReady)
					return;
				started = true;
				this.RefreshSnapshots();
				OnBeforeStop();
				object collectState = BeginCollect();
				foreach (cj process in processes)
				{
					if (process != null && process.b != null && !process.ai_)
						A(process, false, progress);
				}
				progress.G();
				EndCollect(collectState, progress);
			}
			finally
			{
				if (started)
				{
					OnFinalize(progress);
					dh(EventArgs.Empty);
					this.Xv();
				}
			}
		}

		internal virtual bool CanSnapshot => true;

		/// <summary>
		/// The comparison, the assignment and SetState all happen inside the u() scope. Waiters on
		/// base.G() are pulsed after that scope is released, and only when the value actually
		/// changed.
		/// </summary>
		private void ChangeState(Eg newState)
		{
			bool changed = false;
			using (fc scope = ((cS)this).u())
			{
				if (state != newState)
				{
					state = newState;
					SetState(state);
					changed = true;
				}
			}
			if (changed)
			{
				lock (base.G())
				{
					Monitor.PulseAll(base.G());
				}
			}
		}

		/// <summary>
		/// The first check, under G(), aborts if the session has left Eg.D or the timer is gone.
		/// The second check, under u(), disposes and nulls the timer, and it collects only if the
		/// timer was still present at that moment.
		/// </summary>
		private void OnAutoCollect()
		{
			bool collect;
			logger.j("autoCollect_Callback enter");
			using (fc readScope = ((cS)this).G())
			{
				if (base.D != Eg.D || autoCollectTimer == null)
				{
					logger.j("Session no longer running, aborting auto collect.");
					return;
				}
			}
			collect = false;
			using (fc writeScope = ((cS)this).u())
			{
				logger.j("Disposing autocollect timer.");
				if (autoCollectTimer != null)
				{
					collect = true;
					autoCollectTimer.Dispose();
				}
				autoCollectTimer = null;
			}
			if (collect)
			{
				logger.j("Preparing autocollect.");
				RunWithLabel("Auto-collecting snapshot", new Hy(AutoCollectSnapshot));
			}
			logger.j("autoCollect_Callback leave");
		}

		/// <summary>
		/// The label goes onto the task's progress before the action runs. The scope from Qu(task)
		/// covers only the action.
		/// </summary>
		internal void RunWithLabel(string label, Hy action)
		{
			QueueSnapshot(task =>
			{
				wb progress = task.m.b;
				progress.l(label, SQ.p, false);
				using (rf scope = Qu(task))
				{
					action(progress);
				}
			});
		}

		/// <summary>
		/// k is called with base.v.N() on each snapshot only when MarkNeedsRefresh has set the
		/// flag. The flag is then cleared in every case.
		/// </summary>
		private void RefreshSnapshots()
		{
			fc scope = ((cS)this).u();
			try
			{
				if (needsRefresh)
				{
					foreach (Xy process in (IEnumerable<Xy>)snapshots)
						process.k(base.v.N());
				}
				needsRefresh = false;
			}
			finally
			{
				scope.Dispose();
			}
		}

		/// <summary>
		/// Any earlier tempDacFile and dacFolder are passed to Hk.b and Hk.D and cleared, and the
		/// path is reset to empty. yO.G settings take the folder from yQ.I(settings.Q). yO.b
		/// settings copy settings.b into a folder from Hk.p, overwriting any existing file. Other
		/// kinds leave the path empty.
		/// </summary>
		private void RefreshDacFolder()
		{
			if (!string.IsNullOrEmpty(tempDacFile))
			{
				Hk.b(tempDacFile);
				tempDacFile = null;
			}
			if (!string.IsNullOrEmpty(dacFolder))
			{
				Hk.D(dacFolder);
				dacFolder = null;
			}
			msCorDacFolder = string.Empty;
			if (settings != null)
			{
				switch (settings.B)
				{
					case yO.G:
						msCorDacFolder = yQ.I(settings.Q);
						break;
					case yO.b:
						string sourceFile = settings.b;
						if (!string.IsNullOrEmpty(sourceFile))
						{
							try
							{
								System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(sourceFile);
								bool is64Bit = QQ.u(sourceFile);
								dacFolder = Hk.p();
								string fileName;
								if (string.IsNullOrEmpty(dacFileName))
								{
									// Suppose QQ.u returns true and the file version is
									// 4.0.30319.42000. The name is then
									// "mscordacwks_AMD64_AMD64_4.0.30319.42000.dll", because
									// placeholder {0} appears twice.
									fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
										is64Bit ? "AMD64" : "x86", version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
								}
								else
									fileName = dacFileName;
								tempDacFile = Path.Combine(dacFolder, fileName);
								Hk.p(tempDacFile);
								File.Copy(sourceFile, tempDacFile, true);
								msCorDacFolder = dacFolder;
							}
							catch (Exception ex)
							{
								// Exceptions for which wl.R returns true propagate. Others are
								// logged and leave msCorDacFolder empty, since it is set only
								// after the copy succeeds.
								if (wl.R(ex))
									throw;
								logger.E("Failed to retrieve MsCorDacFolder form specific file.", ex);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// jO.D is called when the session enters Eg.Y or Eg.D, and jO.R when it leaves both.
		/// processRunning holds the last value, so repeated calls with an unchanged state call
		/// neither.
		/// </summary>
		private void UpdateRunningState()
		{
			bool running;
			using (fc scope = ((cS)this).u())
			{
				running = base.D == Eg.Y || base.D == Eg.D;
				if (running != processRunning)
				{
					if (running)
						jO.D();
					else
						jO.R();
					processRunning = running;
				}
			}
		}

		private void OnAutoCollectTimer(object timerState)
		{
			OnAutoCollect();
		}

		internal yI Listener
		{
			get
			{
				return remoteListener;
			}
			set
			{
				remoteListener = value;
			}
		}

		private void CollectPeak(wb progress)
		{
			progress.l("Collecting peak snapshot", SQ.p, false);
			CollectMany(true, (ICollection<cj>)Jy(), progress);
		}

		/// <summary>
		/// Always returns true once y has been called with Eu.c.
		/// </summary>
		private bool StopByUser(wb progress)
		{
			progress.l("Stopping session", SQ.p, false);
			this.y(true, Eu.c, null, progress);
			return true;
		}

		/// <summary>
		/// The handler only sets the flag; the next RefreshSnapshots consumes it.
		/// </summary>
		private void MarkNeedsRefresh(object sender, EventArgs e)
		{
			needsRefresh = true;
		}

		private void AutoCollectSnapshot(wb progress)
		{
			dz(progress);
		}
	}
}
