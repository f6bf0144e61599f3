using System;
using System.Collections.Generic;
using System.ComponentModel;

using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The session the host and the user interface hold while a process is profiled: its own copies
	/// of the settings, rules and start info, its session file, and the session engine that runs
	/// the profiled processes (created by the derived class, see
	/// <see cref="LocalActiveSession"/>).
	/// </summary>
	public abstract partial class ActiveSession : ProfilerSession
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public event CancelEventHandler Closing;

		public event SessionStateEventHandler StateChanged;

		private static readonly ILogger log;

		private readonly SessionModifyLock modifyLock;

		private readonly SessionId id;

		private readonly SessionFlags flags;

		private readonly ISessionFileTracker fileTracker;

		private ISessionContext storage;

		private bool ownsStorage;

		private bool isTemporary;

		private SessionSettings sessionSettings;

		private DataCollectionRuleCollection dataCollectionRules;

		private ProfileProcessStartInfo startSettings;

		private ProfileProcessStartInfo[] startInfos;

		private ProfilerSessionImplBase process;

		private bool loadSymbols;

		private bool collectPeakOnStop;

		private ILogger sessionLogger;

		protected ActiveSession(SessionModifyLock modifyLock, ISessionContext comparison, bool ownsComparison, bool isTemporary, SessionFlags flags, ISessionFileTracker fileTracker)
		{
			if (modifyLock == null)
			{
				throw new ArgumentNullException("modifyLock");
			}

			if (comparison == null)
			{
				throw new ArgumentNullException("comparison");
			}

			if (fileTracker == null)
			{
				throw new ArgumentNullException("fileTracker");
			}

			this.modifyLock = modifyLock;
			this.id = SessionId.NewId();
			this.flags = flags;
			this.fileTracker = fileTracker;
			this.sessionSettings = new SessionSettings();
			this.dataCollectionRules = new DataCollectionRuleCollection();
			this.startSettings = new ProfileProcessStartInfo();
			this.collectPeakOnStop = true;

			// The storage is used as given and not copied; ownsComparison decides whether Release
			// disposes it.
			this.storage = comparison;
			this.ownsStorage = ownsComparison;
			this.isTemporary = isTemporary;
			this.sessionLogger = log;
		}

		static ActiveSession()
		{
			log = LoggerManager.GetLogger(typeof(ActiveSession).FullName);
		}

		/// <summary>
		/// Sets the session up once, with the modify lock held: the project's settings, start info
		/// and rules stand in for those not given. A session file is created when none is given.
		/// </summary>
		public void Initialize(ProfilerProject project, SessionSettings settings, SessionFileHeader sessionFile, DataCollectionRuleCollection rules, ProfileProcessStartInfo[] startInfos, bool loadSymbols)
		{
			using (AcquiredModifyLock modifyLock = this.modifyLock.AcquireModifyLock())
			{
				if (this.process != null)
				{
					throw new InvalidOperationException("The session has already been initialized.");
				}

				if (project != null)
				{
					if (settings == null)
					{
						settings = project.SessionSettings;
					}

					if (startInfos == null && project.StartInfo != null)
					{
						startInfos = new ProfileProcessStartInfo[] { project.StartInfo };
					}

					if (rules == null)
					{
						rules = project.InstanceDataCollectionRules;
					}
				}

				// Settings, rules and start settings are copied into the session's own instances, so
				// later edits to the project's copies do not reach this session.
				if (settings != null)
				{
					this.sessionSettings = settings.Clone();
				}

				if (rules != null)
				{
					this.dataCollectionRules.CopyFrom(rules);
				}

				if (startInfos == null || startInfos.Length == 0)
				{
					throw new ArgumentException("A session needs something to profile.", "startInfos");
				}

				this.startInfos = Array.ConvertAll(startInfos, delegate(ProfileProcessStartInfo startInfo)
				{
					return startInfo.Clone();
				});
				this.startSettings = this.startInfos[0];
				this.loadSymbols = loadSymbols;

				this.storage.Attach(this);
				this.process = this.CreateProcess(this.startInfos, this.sessionSettings);
				this.process.StateChanged += new SessionStateEventHandler(this.OnProcessStateChanged);
				base.SessionFile = sessionFile ?? new SessionFileHeader(this, true, (this.flags & SessionFlags.ReuseActiveSnapshots) != 0);

				// Registration with the project and the file tracker comes after construction has
				// succeeded, so a failure above leaves no registered half-built session.
				if (project != null)
				{
					project.AddEntry(this);
				}

				this.fileTracker.AddActiveSession(this);
			}
		}

		/// <summary>
		/// Creates the session engine that runs the profiled processes of this session.
		/// </summary>
		internal abstract ProfilerSessionImplBase CreateProcess(ProfileProcessStartInfo[] startInfos, SessionSettings settings);

		/// <summary>
		/// Closes the engine (a running session is stopped at once, without a peak snapshot) and,
		/// only when owned, the storage, then detaches from the file tracker. Does nothing when the
		/// Closing handlers cancel.
		/// </summary>
		internal override void Release()
		{
			if (this.RaiseClosing())
			{
				return;
			}

			if (this.process != null)
			{
				this.process.StateChanged -= new SessionStateEventHandler(this.OnProcessStateChanged);
				this.process.Close();
			}

			if (this.storage != null)
			{
				this.storage.Detach(this);

				if (this.ownsStorage)
				{
					this.storage.Dispose();
				}
			}

			this.storage = null;
			this.fileTracker.RemoveActiveSession(this);
		}

		private void CheckInitialized()
		{
			if (this.process == null)
			{
				throw new InvalidOperationException("The session has not been initialized.");
			}
		}

		public AsyncOp CollectPeakSnapshotAsync()
		{
			this.CheckInitialized();
			return this.process.CollectPeakSnapshotAsync();
		}

		public AsyncOp<int> CollectSnapshotAsync(SnapshotCollection collection)
		{
			return this.CollectSnapshotAsync(null, collection);
		}

		/// <summary>
		/// Collects a snapshot of the kind given; its number is the result. Without a name the
		/// engine names it after its number and kind.
		/// </summary>
		public AsyncOp<int> CollectSnapshotAsync(string name, SnapshotCollection collection)
		{
			this.CheckInitialized();
			return this.process.CollectSnapshotAsync(name, new SnapshotCollectOptions(collection));
		}

		public void ResumeLeakReporting(ProfiledProcess process)
		{
			this.CheckInitialized();
			this.process.ResumeAfterLeaksReport(process);
		}

		public AsyncOp StartAsync(TimeSpan timeout)
		{
			using (AcquiredModifyLock modifyLock = this.modifyLock.AcquireModifyLock())
			{
				this.CheckInitialized();

				if (this.State != ActiveSessionState.Idle)
				{
					throw new InvalidOperationException("The session has already been started.");
				}

				this.sessionLogger.Debug("Starting profiled process.");
				return this.process.StartAsync(timeout);
			}
		}

		/// <summary>
		/// Stops the profiled processes; a peak snapshot is collected first when
		/// <see cref="CollectPeakOnStop"/> is set.
		/// </summary>
		public AsyncOp StopAsync()
		{
			this.CheckInitialized();
			this.process.CollectPeakSnapshotOnExit = this.collectPeakOnStop;

			return this.process.StopAsync();
		}

		public ProfilerStopReason StopReason
		{
			get
			{
				return this.process != null ? this.process.StopReason : ProfilerStopReason.None;
			}
		}

		public string StopMessage
		{
			get
			{
				return this.process != null ? this.process.StopMessage : null;
			}
		}

		public ProfiledProcess[] GetProfiledProcesses()
		{
			return this.process != null ? this.process.GetProfiledProcesses() : new ProfiledProcess[0];
		}

		/// <summary>
		/// The profiled process with the system's process id; null when the session profiles no
		/// such process.
		/// </summary>
		public ProfiledProcess GetProcessFromOsPid(int processId)
		{
			foreach (ProfiledProcess profiledProcess in this.GetProfiledProcesses())
			{
				if (profiledProcess.Info.Id == processId)
				{
					return profiledProcess;
				}
			}

			return null;
		}

		/// <summary>
		/// True while the latest snapshot of the process (by its system process id) is a debug
		/// snapshot, as the engine records it.
		/// </summary>
		public bool HasDebugSnapshot(int processId)
		{
			return this.process != null && this.process.GetProcessFlag(processId);
		}

		/// <summary>
		/// The debug snapshot of the process: the latest debug snapshot in the session file while
		/// the process has one; null otherwise.
		/// </summary>
		public SnapshotHeader GetDebugSnapshot(int processId)
		{
			if (!this.HasDebugSnapshot(processId) || base.SessionFile == null)
			{
				return null;
			}

			SnapshotHeader[] headers = base.SessionFile.GetSnapshotHeaders();
			for (int i = headers.Length - 1; i >= 0; i--)
			{
				if (headers[i].Collection == SnapshotCollection.DebugSnapshot)
				{
					return headers[i];
				}
			}

			return null;
		}

		/// <summary>
		/// The process has run on (e.g. the debugger continued it), so its debug snapshot no longer
		/// shows it; the engine drops it only while the session runs.
		/// </summary>
		public void InvalidateDebugSnapshot(int processId)
		{
			if (this.process != null)
			{
				this.process.ClearProcessFlag(processId);
			}
		}

		/// <summary>
		/// The environment variables a process started by another program needs to be profiled by
		/// this session. The engine's launcher (the native profiler stand-in) profiles only the
		/// processes it starts itself and needs none, so there are none.
		/// </summary>
		public IDictionary<string, string> GetProfilerEnvironment(ProfileProcessStartInfo startInfo)
		{
			return new Dictionary<string, string>();
		}

		private void RaiseStateChanged(SessionStateEventArgs e)
		{
			this.modifyLock.EventInvoker.Invoke(this.StateChanged, this, e);
		}

		private void OnProcessStateChanged(object sender, SessionStateEventArgs e)
		{
			this.RaiseStateChanged(e);
		}

		private bool RaiseClosing()
		{
			CancelEventHandler handler = this.Closing;

			if (handler != null)
			{
				CancelEventArgs args = new CancelEventArgs();
				handler(this, args);

				return args.Cancel;
			}

			return false;
		}

		public SessionId Id
		{
			get
			{
				return this.id;
			}
		}

		public SessionFlags Flags
		{
			get
			{
				return this.flags;
			}
		}

		public ISessionContext Comparison
		{
			get
			{
				return this.storage;
			}
		}

		public ActiveSessionState State
		{
			get
			{
				if (this.process != null)
				{
					return this.process.State;
				}

				return ActiveSessionState.Idle;
			}
		}

		/// <summary>
		/// True while an operation of the session (a start, stop or collection) runs or waits to
		/// run.
		/// </summary>
		public bool IsBusy
		{
			get
			{
				return this.process != null && this.process.IsBusy;
			}
		}

		public bool CollectPeakOnStop
		{
			get
			{
				return this.collectPeakOnStop;
			}

			set
			{
				this.collectPeakOnStop = value;
			}
		}

		public ProfileProcessStartInfo StartInfo
		{
			get
			{
				return this.startSettings;
			}
		}

		/// <summary>
		/// The session's own copies of the start infos it profiles; null until it is initialized.
		/// </summary>
		public ProfileProcessStartInfo[] StartProcesses
		{
			get
			{
				return this.startInfos;
			}
		}

		public string DisplayName
		{
			get
			{
				return this.startSettings.ProfilingName;
			}
		}

		public SessionSettings Settings
		{
			get
			{
				return this.sessionSettings;
			}
		}

		/// <summary>
		/// The callbacks of the user interface that shows this session (a session window's presenter).
		/// </summary>
		public ISessionCallbacks SessionCallbacks { get; set; }

		public DataCollectionRuleCollection DataCollectionRules
		{
			get
			{
				return this.dataCollectionRules;
			}
		}

		public bool IsTemporary
		{
			get
			{
				return this.isTemporary;
			}
		}

		public bool LoadSymbols
		{
			get
			{
				return this.loadSymbols;
			}
		}

		/// <summary>
		/// The logger the session's messages go to; the class logger unless the host gives its
		/// own.
		/// </summary>
		public ILogger SessionLogger
		{
			get
			{
				return this.sessionLogger;
			}

			set
			{
				this.sessionLogger = value ?? log;
			}
		}
	}
}
