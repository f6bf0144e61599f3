using System;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// One process of a session, as the session engine drives it: its
	/// <see cref="ProfiledProcess"/>, the channel to the profiler inside it and its state. It is
	/// Starting until the profiler reports the runtime loaded, then Running until it is stopped
	/// or exits.
	/// </summary>
	internal sealed class ProfilerSessionProcess : IProfilerChannelSink, IDisposable
	{
		/// <summary>
		/// How long a stop waits for the process to exit.
		/// </summary>
		private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(10);

		private readonly ProfilerSessionImpl session;
		private readonly ProfiledProcess process;
		private readonly ProfilerChannel channel;
		private readonly object syncRoot = new object();
		private ActiveSessionState state = ActiveSessionState.Starting;
		private SessionSettings settings;
		private bool profilingStarted;
		private bool waitCancelled;
		private bool peakCollected;
		private int? exitCode;

		internal ProfilerSessionProcess(ProfilerSessionImpl session, ProfiledProcess process, ProfilerChannel channel)
		{
			this.session = session;
			this.process = process;
			this.channel = channel;
		}

		internal ProfiledProcess GetProcess()
		{
			return this.process;
		}

		internal GaltaVan.Diagnostics.ProcessInfo GetProcessInfo()
		{
			return this.process.Info;
		}

		internal ActiveSessionState GetState()
		{
			lock (this.syncRoot)
			{
				return this.state;
			}
		}

		/// <summary>
		/// True once the profiler has reported the runtime loaded.
		/// </summary>
		internal bool IsProfilingStarted()
		{
			lock (this.syncRoot)
			{
				return this.profilingStarted;
			}
		}

		/// <summary>
		/// The exit code of the process once it has exited, else null.
		/// </summary>
		internal int? GetExitInfo()
		{
			lock (this.syncRoot)
			{
				return this.exitCode;
			}
		}

		internal SessionSettings GetSettings()
		{
			lock (this.syncRoot)
			{
				return this.settings;
			}
		}

		internal void ApplySettings(SessionSettings processSettings)
		{
			lock (this.syncRoot)
			{
				this.settings = processSettings;
			}
		}

		/// <summary>
		/// Ends a wait of this process in progress (a stop waiting for the process to exit).
		/// </summary>
		internal void CancelWait()
		{
			lock (this.syncRoot)
			{
				this.waitCancelled = true;
			}
		}

		internal void Resume()
		{
			this.channel.Resume();
		}

		internal void ResumeAfterLeaksReport()
		{
			this.process.SetPendingAction(null);
			this.channel.Resume();
		}

		internal void CollectSnapshot(SnapshotResult result, TaskProgress progress)
		{
			this.channel.CollectSnapshot(result, progress);
		}

		/// <summary>
		/// The profiler hands its peak snapshot over once; later calls get none.
		/// </summary>
		internal bool CollectPeakSnapshot(SnapshotResult result)
		{
			lock (this.syncRoot)
			{
				if (this.peakCollected)
				{
					return false;
				}
				this.peakCollected = true;
			}
			return this.channel.CollectPeakSnapshot(result);
		}

		/// <summary>
		/// Starts stopping the process: it becomes Stopping and, unless it has already exited, is
		/// ended. False when it was already stopping or stopped, so there is nothing to finish.
		/// </summary>
		internal bool BeginStop(TaskProgress progress, bool forceStop, ProfilerStopReason reason, string error)
		{
			lock (this.syncRoot)
			{
				if (this.state == ActiveSessionState.Stopping || this.state == ActiveSessionState.Stopped)
				{
					return false;
				}
				this.state = ActiveSessionState.Stopping;
				this.waitCancelled = false;
			}
			if (forceStop && this.channel.ExitCode == null)
			{
				this.channel.Terminate();
			}
			return true;
		}

		/// <summary>
		/// Waits (in steps, so CancelWait ends the wait) until the process has exited, for at most
		/// ten seconds, then marks it Stopped.
		/// </summary>
		internal void EndStop(TaskProgress progress, bool forceStop, ProfilerStopReason reason, string error)
		{
			DateTime waitEnd = DateTime.UtcNow + ExitTimeout;
			while (!this.channel.WaitForExit(TimeSpan.FromMilliseconds(100)))
			{
				lock (this.syncRoot)
				{
					if (this.waitCancelled)
					{
						break;
					}
				}
				if (DateTime.UtcNow > waitEnd)
				{
					break;
				}
			}
			lock (this.syncRoot)
			{
				this.exitCode = this.channel.ExitCode;
				this.state = ActiveSessionState.Stopped;
			}
			this.session.OnSessionProcessStateChanged(this, ActiveSessionState.Stopped);
		}

		void IProfilerChannelSink.RuntimeLoaded(Version runtimeVersion)
		{
			lock (this.syncRoot)
			{
				if (this.state != ActiveSessionState.Starting)
				{
					return;
				}
				this.profilingStarted = true;
				this.state = ActiveSessionState.Running;
			}
			this.process.Runtime = runtimeVersion;
			this.session.OnProcessRuntimeLoaded(this, runtimeVersion);
			this.session.OnSessionProcessStateChanged(this, ActiveSessionState.Running);
		}

		/// <summary>
		/// A process that exits by itself is stopped with the reason ProcessTerminated; one the
		/// session is already stopping is left to that stop.
		/// </summary>
		void IProfilerChannelSink.ProcessExited(int processExitCode)
		{
			lock (this.syncRoot)
			{
				this.exitCode = processExitCode;
				if (this.state == ActiveSessionState.Stopping || this.state == ActiveSessionState.Stopped)
				{
					return;
				}
			}
			this.session.StopProcess(this, ProfilerStopReason.ApplicationTerminated, null);
		}

		public void Dispose()
		{
			this.channel.Dispose();
		}
	}
}
