namespace GaltaVan.Profiler {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Threading;

	using GaltaVan.Diagnostics;
	using GaltaVan.Threading;

	/// <summary>
	/// The session engine of a local session: it starts the processes of its start infos under the
	/// profiler, follows them through the profiler's channels, collects their snapshots and stops
	/// them.
	/// </summary>
	internal partial class ProfilerSessionImpl {
		private static readonly ICorporateLog Log;
		private static readonly ProgressStepKey progressStep1;
		private static readonly ProgressStepKey progressStep2;
		private static readonly ProgressStepKey progressStep3;
		private static readonly ProgressStepKey progressStep4;
		private static readonly ProgressStepKey progressStep5;
		private static readonly ProgressStepKey progressStep6;
		private static readonly ProgressStepKey progressStep7;
		private static readonly int[] progressRange1;
		private static readonly int[] progressRange2;
		private static readonly ProgressStepWeight[] collectStepWeights;

		private DacSource dacSource;
		private readonly Dictionary<int, bool> processFlags = new Dictionary<int, bool>();
		private readonly HashSet<ProfiledProcess> connectedProcesses = new HashSet<ProfiledProcess>();
		private readonly SessionProcessTable sessionProcesses = new SessionProcessTable();
		private readonly List<PendingProcess> pendingProcesses = new List<PendingProcess>();
		private ActiveSessionState state = ActiveSessionState.Idle;
		private string stopMessage;
		private ProfilerStopReason stopReason;
		private string dacFolder = string.Empty;
		private string dacFileName;
		private bool dacFileTried;
		private string dacFilePath;
		private string dacTempFolder;
		private int operationCounter;
		private IProfilerTaskDispatcher taskDispatcher;
		private ProfilerLauncher launchInfo;
		private Timer autoCollectTimer;
		private int autoCollectCount;
		private bool settingsChanged;
		private bool isActive;
		private CollectOptions collectOptions;
		private object startLock;
		private int startProcessId;
		private int processIdCounter;
		private bool startCancelled;

		internal ProfilerSessionImpl(ProfileProcessStartInfo[] startInfos, SessionSettings settings, ISessionSnapshotManager snapshotManager)
			: base(startInfos, settings, snapshotManager) {
			settings.SettingsChanged += new EventHandler(this.Settings_Changed);
		}

		/// <summary>
		/// Where RunAndWait runs tasks; without one RunAndWait does nothing.
		/// </summary>
		internal IProfilerTaskDispatcher TaskDispatcher {
			get {
				return taskDispatcher;
			}
			set {
				taskDispatcher = value;
			}
		}

		public override ProfiledProcess[] GetProfiledProcesses() {
			List<ProfiledProcess> processes = new List<ProfiledProcess>();
			using (SessionLock sessionLock = base.EnterReadLock()) {
				foreach (ProfilerSessionProcess sessionProcess in sessionProcesses) {
					processes.Add(sessionProcess.GetProcess());
				}
			}
			return processes.ToArray();
		}

		/// <summary>
		/// Creates the launcher that starts the process of a start info under the profiler. The
		/// native profiler can't be had here, so every launcher is its stand-in (see stubs/).
		/// </summary>
		private static ProfilerLauncher CreateLauncher(ProfileProcessStartInfo startInfo) {
			return new NativeProfilerStandIn(startInfo);
		}

		/// <summary>
		/// Starts the processes and waits until the session leaves Starting: the first process
		/// reports its runtime loaded (Running), or every process has stopped. A memory dump import
		/// has no runtime to wait for. With exactly one Application or Service start info, that
		/// process is started first and only it is accepted when processes connect. A session
		/// already started is refused as it is; any other failure, a timeout or a cancel
		/// quick-stops the session before the exception goes on.
		/// </summary>
		internal void Start(TimeSpan timeout, TaskProgress progress) {
			if (this.state != ActiveSessionState.Idle) {
				throw new InvalidOperationException("Session already started.");
			}
			try {
				bool waitForStart = true;
				this.SetState(ActiveSessionState.Starting);

				ProfileProcessStartInfo[] startInfos = base.StartInfos;
				ProfileProcessStartInfo profiledApplication = null;
				foreach (ProfileProcessStartInfo info in startInfos) {
					if (info.ProfilingType == ProfilingType.Application || info.ProfilingType == ProfilingType.Service) {
						if (profiledApplication == null) {
							profiledApplication = info;
						} else {
							// With two or more, no single start process is singled out.
							profiledApplication = null;
							break;
						}
					}
				}
				if (profiledApplication != null) {
					this.startLock = new object();
				}

				// The single profiled application comes first, so it is the one whose process id is
				// published to the start lock.
				List<PendingProcess> processes = new List<PendingProcess>();
				if (profiledApplication != null) {
					processes.Add(new PendingProcess(profiledApplication, CreateLauncher(profiledApplication)));
				}
				foreach (ProfileProcessStartInfo info in startInfos) {
					if (info != profiledApplication) {
						processes.Add(new PendingProcess(info, CreateLauncher(info)));
					}
				}
				if (processes.Count > 0) {
					this.launchInfo = processes[0].Launcher;
				}

				bool startSignalled = false;
				foreach (PendingProcess pendingProcess in processes) {
					int processId = 0;
					try {
						if (pendingProcess.StartInfo.ProfilingType == ProfilingType.MemoryDumpImport) {
							waitForStart = false;
						}
						processId = this.StartProcess(pendingProcess, progress);
					} finally {
						// Published once, after the first start, even when it failed (-1), so a
						// connecting process never waits for it forever.
						if (profiledApplication != null && !startSignalled) {
							startSignalled = true;
							lock (this.startLock) {
								this.startProcessId = processId != 0 ? processId : -1;
								Monitor.PulseAll(this.startLock);
							}
						}
					}
				}

				// A timeout of -1 ms, or one of Int32.MaxValue ms or more, waits without limit.
				DateTime startTimeStamp = DateTime.UtcNow;
				bool useTimeout = timeout != TimeSpan.FromMilliseconds(-1) && timeout.TotalMilliseconds < Int32.MaxValue;
				bool waitMessageShown = false;
				object syncRoot = base.GetStateSyncRoot();
				while (waitForStart) {
					if (!waitMessageShown) {
						waitMessageShown = true;
						progress.BeginOperation(GetWaitingMessage(this.GetPendingProcesses()), ProgressType.Indeterminate, true);
					}
					lock (syncRoot) {
						if (this.startCancelled) {
							throw new OperationCanceledException();
						}
						if (this.state != ActiveSessionState.Starting) {
							break;
						}
						// The remaining time is computed on every pass, so wake-ups do not extend
						// the total wait.
						TimeSpan remaining = useTimeout ? timeout - (DateTime.UtcNow - startTimeStamp) : TimeSpan.MaxValue;
						if (remaining < TimeSpan.Zero) {
							throw new TimeoutException("The profiled process did not load the .NET runtime within the start timeout.");
						}
						if (useTimeout) {
							Monitor.Wait(syncRoot, remaining);
						} else {
							Monitor.Wait(syncRoot);
						}
					}
				}
			} catch (Exception ex) {
				this.QuickStop();
				if (ex is OperationCanceledException) {
					this.SetStopReason(ProfilerStopReason.StartCanceled, null);
				}
				throw;
			}
		}

		/// <summary>
		/// Ends the wait of a start in progress; the start then stops the session.
		/// </summary>
		private void CancelStart() {
			object syncRoot = base.GetStateSyncRoot();
			lock (syncRoot) {
				this.startCancelled = true;
				Monitor.PulseAll(syncRoot);
			}
		}

		/// <summary>
		/// The entry is listed (Starting) before the launch, so a process that connects early waits
		/// for its id; a failed start marks it Failed, so nobody waits on it.
		/// </summary>
		private int StartProcess(PendingProcess pendingProcess, TaskProgress progress) {
			lock (this.pendingProcesses) {
				pendingProcess.State = PendingProcessState.Starting;
				this.pendingProcesses.Add(pendingProcess);
				Monitor.PulseAll(this.pendingProcesses);
			}
			try {
				int processId = pendingProcess.Launcher.StartProcess(new ProfilerConnectedCallback(this.CreateSessionProcess), progress);
				lock (this.pendingProcesses) {
					pendingProcess.ProcessId = processId;
					pendingProcess.State = PendingProcessState.Started;
					Monitor.PulseAll(this.pendingProcesses);
				}
				return processId;
			} catch (Exception) {
				lock (this.pendingProcesses) {
					pendingProcess.State = PendingProcessState.Failed;
					Monitor.PulseAll(this.pendingProcesses);
				}
				throw;
			}
		}

		/// <summary>
		/// Called on the profiler's thread when the profiler inside a process connects. Returns the
		/// new session process, or null when the session is no longer starting or running or the
		/// process is not one it profiles.
		/// </summary>
		private IProfilerChannelSink CreateSessionProcess(ProfilerChannel channel) {
			int processId = channel.ProcessId;
			if (this.startLock != null) {
				lock (this.startLock) {
					while (this.startProcessId == 0) {
						Monitor.Wait(this.startLock);
					}
				}
			}
			PendingProcess[] entries;
			lock (this.pendingProcesses) {
				// Starts still in progress are waited for, so their process ids are known.
				while (this.pendingProcesses.Exists(entry => entry.State == PendingProcessState.Starting)) {
					Monitor.Wait(this.pendingProcesses);
				}
				entries = this.pendingProcesses.ToArray();
			}

			ProfilerSessionProcess sessionProcess = null;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (this.state != ActiveSessionState.Running && this.state != ActiveSessionState.Starting) {
					return null;
				}
				PendingProcess entry = this.FindMatchingEntry(processId, entries);
				if (entry != null) {
					SessionProcessId sessionProcessId = new SessionProcessId(Interlocked.Increment(ref this.processIdCounter));
					ProfiledProcess process = new ProfiledProcess(sessionProcessId, GetProcessInfo(processId, entry.StartInfo));
					sessionProcess = new ProfilerSessionProcess(this, process, channel);
					sessionProcess.ApplySettings(base.Settings.Clone());
					this.sessionProcesses.Add(sessionProcessId.ToValue(), sessionProcess);
				}
			}
			if (sessionProcess != null) {
				this.UpdateProcesses();
			}
			return sessionProcess;
		}

		/// <summary>
		/// The start info entry a connecting process belongs to, or null. With a single start
		/// process only that process is a candidate; otherwise only the first process to connect.
		/// An entry that allows only the process it started matches that process alone; other
		/// entries match any candidate.
		/// </summary>
		private PendingProcess FindMatchingEntry(int processId, PendingProcess[] entries) {
			bool isCandidate;
			if (this.startLock != null) {
				isCandidate = processId == this.startProcessId;
			} else {
				isCandidate = this.sessionProcesses.Count == 0;
			}
			if (isCandidate) {
				foreach (PendingProcess entry in entries) {
					if (entry.StartInfo.AllowedProcesses != AllowedProcess.OnlyStarted || (entry.State == PendingProcessState.Started && entry.ProcessId == processId)) {
						return entry;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The process as the system reports it; a process that has already gone is named after
		/// its program.
		/// </summary>
		private static GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(int processId, ProfileProcessStartInfo startInfo) {
			try {
				return GaltaVan.Diagnostics.ProcessInfo.GetProcessById(processId);
			} catch (Exception ex) {
				if (ExceptionUtil.IsFatal(ex)) {
					throw;
				}
				string programPath = startInfo.ProgramPath ?? string.Empty;
				return new GaltaVan.Diagnostics.ProcessInfo(processId, Path.GetFileNameWithoutExtension(programPath), programPath);
			}
		}

		/// <summary>
		/// The first runtime loaded becomes the session's RuntimeVersion.
		/// </summary>
		internal void OnProcessRuntimeLoaded(ProfilerSessionProcess sessionProcess, Version runtimeVersion) {
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (base.RuntimeVersion == null) {
					base.RuntimeVersion = runtimeVersion;
				}
			}
			this.UpdateProcesses();
			this.RaiseRuntimeLoaded();
		}

		private static bool IsAspNet(ProfilingType profilingType) {
			return profilingType == ProfilingType.IIS || profilingType == ProfilingType.IISExpress || profilingType == ProfilingType.WebDevServer;
		}

		/// <summary>
		/// Collects one snapshot of every running process of the collection and returns its
		/// number. The end hook and the finish notification run whether it succeeds or fails.
		/// </summary>
		internal int CollectSnapshot(string description, SnapshotCollectOptions options, ICollection<ProfiledProcess> processes, TaskProgress progress) {
			if (options == null) {
				throw new ArgumentNullException("options");
			}
			this.ApplyPendingSettings();
			this.OnBeginPeakSnapshot();
			try {
				int snapshotNo = this.NextOperationId();
				string name = CreateSnapshotName(description, options.Collection, snapshotNo);
				foreach (ProfiledProcess process in processes) {
					if (process != null) {
						this.CollectProcessSnapshot(process, snapshotNo, name, options.Collection, progress);
					}
				}
				return snapshotNo;
			} finally {
				this.OnEndPeakSnapshot(progress);
				this.FinishPeakSnapshotCollection();
			}
		}

		/// <summary>
		/// Processes that are gone or not running are skipped (null).
		/// </summary>
		private SnapshotResult CollectProcessSnapshot(ProfiledProcess process, int snapshotNo, string name, SnapshotCollection collection, TaskProgress progress) {
			ProfilerSessionProcess sessionProcess = this.FindSessionProcess(process);
			if (sessionProcess == null || sessionProcess.GetState() != ActiveSessionState.Running) {
				return null;
			}
			try {
				Log.Trace("Collecting snapshot");
				SnapshotResult result = new SnapshotResult(process.SessionProcessId, process.Info.Name, collection);
				result.SnapshotNo = snapshotNo;
				result.Name = name;
				sessionProcess.CollectSnapshot(result, progress);
				this.AddSnapshot(result, progress);
				using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
					// Records whether the latest snapshot of the process was a debug snapshot.
					this.processFlags[process.Info.Id] = collection == SnapshotCollection.DebugSnapshot;
				}
				return result;
			} finally {
				this.UpdateSnapshot(null, null, progress);
			}
		}

		/// <summary>
		/// Adds the peak snapshot the profiler of the process holds, if it has one. Returns true
		/// when a peak snapshot was added.
		/// </summary>
		private bool CollectProcessPeakSnapshot(ProfiledProcess process, bool isPeak, TaskProgress progress) {
			ProfilerSessionProcess sessionProcess = this.FindSessionProcess(process);
			if (sessionProcess == null) {
				return false;
			}
			SnapshotResult result = new SnapshotResult(process.SessionProcessId, process.Info.Name, SnapshotCollection.Peak);
			bool collected = false;
			try {
				if (sessionProcess.CollectPeakSnapshot(result)) {
					result.SnapshotNo = this.NextOperationId();
					result.Name = CreateSnapshotName(null, SnapshotCollection.Peak, result.SnapshotNo);
					this.AddSnapshot(result, progress);
					collected = true;
				}
			} finally {
				// Only a peak collected on its own is passed on for comparison.
				this.UpdateSnapshot(isPeak && collected ? new SnapshotReference(result) : null, null, progress);
			}
			return collected;
		}

		/// <summary>
		/// A given description names the snapshot; otherwise it is named by its number, followed by
		/// its kind unless it is a plain full snapshot: "#1", "#2 Gen #0", "#3 Peak".
		/// </summary>
		private static string CreateSnapshotName(string description, SnapshotCollection collection, int snapshotNo) {
			if (!string.IsNullOrEmpty(description)) {
				return description;
			}
			string name = string.Format(CultureInfo.InvariantCulture, "#{0}", snapshotNo);
			switch (collection) {
				case SnapshotCollection.FullGC:
				case SnapshotCollection.Undefined:
					return name;
				case SnapshotCollection.Gen0GC:
					return name + " Gen #0";
				case SnapshotCollection.DebugSnapshot:
					return name + " Debug";
				default:
					return name + " " + collection.ToString();
			}
		}

		/// <summary>
		/// Ends the session: it becomes Stopping, every process is stopped (ended when forceStop),
		/// the processes that had started profiling get their peak snapshots (unless this is a quick
		/// stop or CollectPeakSnapshotOnExit is off) and the session becomes Stopped. A session that
		/// has already stopped is left as it is.
		/// </summary>
		internal void EndSession(bool forceStop, ProfilerStopReason reason, string error, TaskProgress progress) {
			Log.Trace("Ending session.");
			if (this.state == ActiveSessionState.Stopped || this.state == ActiveSessionState.Stopping) {
				return;
			}
			this.SetStopReason(reason, error);
			this.SetState(ActiveSessionState.Stopping);
			ProfilerSessionProcess[] processes;
			using (SessionLock sessionLock = base.EnterReadLock()) {
				processes = this.sessionProcesses.ToArray();
			}
			List<ProfilerSessionProcess> stopping = new List<ProfilerSessionProcess>();
			foreach (ProfilerSessionProcess sessionProcess in processes) {
				if (sessionProcess.BeginStop(progress, forceStop, reason, error)) {
					stopping.Add(sessionProcess);
				}
			}
			foreach (ProfilerSessionProcess sessionProcess in stopping) {
				sessionProcess.EndStop(progress, forceStop, reason, error);
				// With several processes, the exit of the last one stopped is kept.
				base.ExitInfo = sessionProcess.GetExitInfo();
			}
			foreach (PendingProcess pendingProcess in this.GetPendingProcesses()) {
				pendingProcess.Launcher.Dispose();
			}

			if (reason != ProfilerStopReason.Quick && base.CollectPeakSnapshotOnExit) {
				List<ProfiledProcess> peakProcesses = new List<ProfiledProcess>();
				foreach (ProfilerSessionProcess sessionProcess in processes) {
					ProfiledProcess process = sessionProcess.GetProcess();
					if (sessionProcess.IsProfilingStarted() && process.Runtime != null && !process.IsDetached) {
						peakProcesses.Add(process);
					}
				}
				if (peakProcesses.Count > 0) {
					TaskProgress peakProgress = progress.CreateSubOperation("Collecting peak snapshot", ProgressType.Indeterminate, false);
					this.CollectPeakSnapshots(false, peakProcesses, peakProgress);
				}
			}
			this.SetState(ActiveSessionState.Stopped);
		}

		/// <summary>
		/// Collects an auto-collected snapshot; after AutoCollectStopCount of them the session is
		/// stopped with the reason Auto, else the timer is set for the next one.
		/// </summary>
		private void CollectAutoSnapshot(TaskProgress progress) {
			SnapshotCollection collection = this.collectOptions != null ? this.collectOptions.AutoCollection : SnapshotCollection.FullGC;
			this.CollectSnapshot(null, new SnapshotCollectOptions(collection), this.GetProfiledProcesses(), progress);
			bool stop;
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				this.autoCollectCount++;
				stop = this.autoCollectCount >= base.Settings.AutoCollectStopCount;
				if (!stop) {
					this.UpdateStatus();
				}
			}
			if (stop) {
				this.EndSession(true, ProfilerStopReason.Auto, null, progress);
			}
		}

		/// <summary>
		/// Keeps the auto-collect timer in step with the state: set (AutoCollectInterval seconds)
		/// while the session runs with AutoCollectSnapshots on, disposed otherwise.
		/// </summary>
		private void UpdateStatus() {
			using (SessionLock sessionLock = ((ISessionCore)this).EnterWriteLock()) {
				if (this.state == ActiveSessionState.Running && base.Settings.AutoCollectSnapshots) {
					if (this.autoCollectTimer == null && this.autoCollectCount < base.Settings.AutoCollectStopCount) {
						TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, base.Settings.AutoCollectInterval));
						this.autoCollectTimer = new Timer(new TimerCallback(this.AutoCollectTimer_Callback), null, interval, TimeSpan.FromMilliseconds(-1));
					}
				} else if (this.autoCollectTimer != null) {
					this.autoCollectTimer.Dispose();
					this.autoCollectTimer = null;
				}
			}
		}

		/// <summary>
		/// The processes of the session, by the value of their SessionProcessId, in the order they
		/// connected. It is safe to use from several threads; enumerating walks a copy.
		/// </summary>
		private sealed class SessionProcessTable : IEnumerable<ProfilerSessionProcess> {
			private readonly List<KeyValuePair<int, ProfilerSessionProcess>> entries = new List<KeyValuePair<int, ProfilerSessionProcess>>();

			internal int Count {
				get {
					lock (entries) {
						return entries.Count;
					}
				}
			}

			internal void Add(int key, ProfilerSessionProcess sessionProcess) {
				lock (entries) {
					entries.Add(new KeyValuePair<int, ProfilerSessionProcess>(key, sessionProcess));
				}
			}

			internal ProfilerSessionProcess Find(int key) {
				lock (entries) {
					foreach (KeyValuePair<int, ProfilerSessionProcess> entry in entries) {
						if (entry.Key == key) {
							return entry.Value;
						}
					}
				}
				return null;
			}

			internal ProfilerSessionProcess[] ToArray() {
				lock (entries) {
					return entries.ConvertAll(entry => entry.Value).ToArray();
				}
			}

			internal void Clear() {
				lock (entries) {
					entries.Clear();
				}
			}

			public IEnumerator<ProfilerSessionProcess> GetEnumerator() {
				return ((IEnumerable<ProfilerSessionProcess>)ToArray()).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return GetEnumerator();
			}
		}
	}
}
