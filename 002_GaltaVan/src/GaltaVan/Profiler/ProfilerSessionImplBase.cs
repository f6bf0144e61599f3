using System;
using System.ComponentModel;
using System.Threading;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// What a session engine offers the session that runs it: the operations (start, snapshots,
	/// stop), the session state and events, and the locks, operation scopes and settings its
	/// implementations share. Operations run as <see cref="ProfilerTask"/>s; the session counts as
	/// busy while any runs.
	/// </summary>
	internal abstract class ProfilerSessionImplBase : ISessionCore, IDisposable
	{
		private readonly object lockObject = new object();
		private readonly object stateSyncRoot = new object();
		private readonly GateLine gateLine = new GateLine();
		private readonly ProfileProcessStartInfo[] startInfos;
		private readonly SessionSettings settings;
		private readonly ISessionSnapshotManager snapshotManager;
		private int operationCount;
		private ProviderMessageLog messageLog;
		private bool closed;

		public event SessionStateEventHandler StateChanged;

		public event EventHandler ProcessesChanged;

		public event EventHandler RuntimeLoaded;

		/// <summary>
		/// Raised with PeakSnapshotEventArgs when a process reports a new memory peak, and with
		/// empty arguments when peak snapshots have been collected.
		/// </summary>
		public event EventHandler PeakSnapshotCollected;

		/// <summary>
		/// Raised when a collection of snapshots has finished, whether it succeeded or not.
		/// </summary>
		public event EventHandler SnapshotCollectionFinished;

		public event CancelEventHandler Stopping;

		public event EventHandler<LocateDacEventArgs> LocateDac;

		/// <summary>
		/// startInfos are the processes to start; settings are the session settings (each process
		/// gets its own copy); snapshotManager keeps the snapshots collected.
		/// </summary>
		protected ProfilerSessionImplBase(ProfileProcessStartInfo[] startInfos, SessionSettings settings, ISessionSnapshotManager snapshotManager)
		{
			if (startInfos == null)
			{
				throw new ArgumentNullException("startInfos");
			}
			if (settings == null)
			{
				throw new ArgumentNullException("settings");
			}
			if (snapshotManager == null)
			{
				throw new ArgumentNullException("snapshotManager");
			}
			this.startInfos = (ProfileProcessStartInfo[])startInfos.Clone();
			this.settings = settings;
			this.snapshotManager = snapshotManager;
			this.StopWhenAllProcessesStopped = true;
		}

		public abstract ProfilerTask StartAsync(TimeSpan timeout);

		public abstract ProfilerTask StopAsync();

		/// <summary>
		/// The task's result is the number of the snapshot in the session.
		/// </summary>
		public abstract ProfilerTask<int> CollectSnapshotAsync(string description, SnapshotCollectOptions options);

		public abstract ProfilerTask CollectPeakSnapshotAsync();

		public abstract void QuickStop();

		public abstract void ResumeAll();

		public abstract void ResumeAfterLeaksReport(ProfiledProcess process);

		public abstract ProfiledProcess[] GetProfiledProcesses();

		public abstract GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(SessionProcessId sessionProcessId);

		/// <summary>
		/// True when the latest snapshot of the process was a debug snapshot.
		/// </summary>
		public abstract bool GetProcessFlag(int processId);

		public abstract void ClearProcessFlag(int processId);

		public abstract DacSource DacSource
		{
			get;
			set;
		}

		public abstract bool CanDetach
		{
			get;
		}

		public abstract ActiveSessionState State
		{
			get;
		}

		public abstract string StopMessage
		{
			get;
		}

		public abstract ProfilerStopReason StopReason
		{
			get;
		}

		public abstract string LaunchDescription
		{
			get;
		}

		public ProfileProcessStartInfo[] StartInfos
		{
			get { return (ProfileProcessStartInfo[])this.startInfos.Clone(); }
		}

		public SessionSettings Settings
		{
			get { return this.settings; }
		}

		/// <summary>
		/// The runtime version of the first process that loaded a runtime; null until then.
		/// </summary>
		public Version RuntimeVersion { get; internal set; }

		/// <summary>
		/// The exit code of the process stopped last, when it had exited.
		/// </summary>
		public int? ExitInfo { get; internal set; }

		/// <summary>
		/// Whether a process that stops (other than by a quick stop) gets a peak snapshot.
		/// </summary>
		public bool CollectPeakSnapshotOnExit { get; set; }

		/// <summary>
		/// Whether the session ends once all its processes have stopped; true by default.
		/// </summary>
		public bool StopWhenAllProcessesStopped { get; set; }

		/// <summary>
		/// True while an operation of the session runs or is waiting to run.
		/// </summary>
		public bool IsBusy
		{
			get { return Volatile.Read(ref this.operationCount) > 0; }
		}

		public bool IsClosed
		{
			get { return this.closed; }
		}

		/// <summary>
		/// Where the messages about the processes go; none by default.
		/// </summary>
		public ProviderMessageLog MessageLog
		{
			get { return this.messageLog; }
			set { this.messageLog = value; }
		}

		/// <summary>
		/// Stops the session at once if it is starting or running, and lets its processes go.
		/// </summary>
		public void Close()
		{
			if (!this.closed)
			{
				this.OnClose();
			}
		}

		public void Dispose()
		{
			this.Close();
		}

		internal ProviderMessageLog GetMessageLog()
		{
			return this.messageLog;
		}

		internal ISessionSnapshotManager GetSnapshotManager()
		{
			return this.snapshotManager;
		}

		internal SessionLock EnterReadLock()
		{
			return new SessionLock(this.lockObject);
		}

		SessionLock ISessionCore.EnterWriteLock()
		{
			return new SessionLock(this.lockObject);
		}

		/// <summary>
		/// Pulsed whenever the session state changes.
		/// </summary>
		internal object GetStateSyncRoot()
		{
			return this.stateSyncRoot;
		}

		internal OperationScope EnterOperation()
		{
			return new OperationScope(this);
		}

		/// <summary>
		/// The scope of an operation that runs as the given background task.
		/// </summary>
		internal OperationScope EnterTask(ProfilerTask task)
		{
			return new OperationScope(this);
		}

		internal OperationGate CreateOperationGate()
		{
			return new OperationGate(this.gateLine);
		}

		internal void BeginOperationScope()
		{
			Interlocked.Increment(ref this.operationCount);
		}

		internal void EndOperationScope()
		{
			Interlocked.Decrement(ref this.operationCount);
		}

		internal virtual void UpdateProcesses()
		{
			this.OnProcessesChanged(EventArgs.Empty);
		}

		internal virtual void OnClose()
		{
			this.closed = true;
		}

		/// <summary>
		/// Runs the task where the session's owner runs tasks and waits until it has finished.
		/// </summary>
		internal abstract void RunAndWait(ProfilerTask task);

		internal void FinishPeakSnapshotCollection()
		{
			EventHandler handler = this.SnapshotCollectionFinished;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		protected virtual void OnStateChanged(SessionStateEventArgs e)
		{
			SessionStateEventHandler handler = this.StateChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnProcessesChanged(EventArgs e)
		{
			EventHandler handler = this.ProcessesChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnRuntimeLoaded(EventArgs e)
		{
			EventHandler handler = this.RuntimeLoaded;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnPeakSnapshotCollected(EventArgs e)
		{
			EventHandler handler = this.PeakSnapshotCollected;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnStopping(CancelEventArgs e)
		{
			CancelEventHandler handler = this.Stopping;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnLocateDac(LocateDacEventArgs e)
		{
			EventHandler<LocateDacEventArgs> handler = this.LocateDac;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// The order in which operations were asked for (see <see cref="OperationGate"/>).
		/// </summary>
		internal sealed class GateLine
		{
			internal long NextTicket;
			internal long NowEntering;
		}
	}
}
