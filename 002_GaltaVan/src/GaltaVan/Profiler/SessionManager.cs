using System;
using System.Collections.Generic;
using System.IO;

using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.Threading;

using App;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Runs the single session of the session host: creates it for the program the host options
	/// name, has the host start it, reports how it ends, and closes it, saving its session file
	/// unless the settings discard the session.
	/// </summary>
	internal sealed class SessionManager : IDisposable
	{
		private readonly ISessionFileTracker fileTracker;
		private readonly IProfilerSession host;
		private readonly HostOptions options;
		private readonly ILogger logger;
		private readonly bool endWhenStopped;
		private readonly ProfilerTaskScheduler taskContext;
		private ActiveSession activeSession;

		public event EventHandler SessionClosed;

		/// <param name="endWhenStopped">When set, the host is reset (its program ends) once the
		/// session has stopped.</param>
		internal SessionManager(ISessionFileTracker fileTracker, IProfilerSession host, HostOptions options, ILogger logger, bool endWhenStopped)
		{
			if (fileTracker == null)
			{
				throw new ArgumentNullException("fileTracker");
			}
			if (host == null)
			{
				throw new ArgumentNullException("host");
			}
			this.fileTracker = fileTracker;
			this.host = host;
			this.options = options ?? new HostOptions();
			this.logger = logger ?? LoggerManager.GetLogger(typeof(SessionManager).FullName);
			this.endWhenStopped = endWhenStopped;
			this.taskContext = new ProfilerTaskScheduler(host.AsyncWaiter);
		}

		public ActiveSession ActiveSession
		{
			get { return this.activeSession; }
		}

		public ProfilerTaskScheduler TaskContext
		{
			get { return this.taskContext; }
		}

		/// <summary>
		/// The id of the first profiled process, 0 while none is connected.
		/// </summary>
		public int ProcessId
		{
			get
			{
				ActiveSession session = this.activeSession;
				if (session != null)
				{
					ProfiledProcess[] processes = session.GetProfiledProcesses();
					if (processes.Length > 0)
					{
						return processes[0].Info.Id;
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// The port given with the host options, 0 when none is.
		/// </summary>
		public int ProcessPort
		{
			get
			{
				object port = this.options.GetOption(SettingKeys.ProcessPort);
				return port != null ? Convert.ToInt32(port) : 0;
			}
		}

		/// <summary>
		/// Creates the session for the program in the host options and has the host start it.
		/// Returns true when the session is running; otherwise the session has ended or never
		/// started, and is closed when the manager is. Only one session runs at a time.
		/// </summary>
		public bool RunSession(CreateSessionDelegate createSession, SessionSettings settings, DataCollectionRuleCollection collectionRules)
		{
			if (this.activeSession != null)
			{
				throw new InvalidOperationException("A session is already running.");
			}
			ProfileProcessStartInfo startInfo = this.CreateStartInfo();
			ActiveSession session = createSession(null, startInfo, settings, collectionRules);
			if (session == null)
			{
				return false;
			}
			this.activeSession = session;
			session.StateChanged += new SessionStateEventHandler(this.OnSessionStateChanged);
			this.host.SaveLog(string.Format("Profiling '{0}'.", session.DisplayName));
			bool started = this.host.IsRunning();
			return started && session.State == ActiveSessionState.Running;
		}

		/// <summary>
		/// The program to profile, from the ProgramPath, ProgramArguments and WorkingDirectory
		/// options.
		/// </summary>
		private ProfileProcessStartInfo CreateStartInfo()
		{
			string programPath = this.options.GetOption(SettingKeys.ProgramPath) as string;
			if (string.IsNullOrEmpty(programPath))
			{
				throw new InvalidOperationException("No program to profile has been given.");
			}
			ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.Application, programPath);
			string arguments = this.options.GetOption(SettingKeys.ProgramArguments) as string;
			if (arguments != null)
			{
				startInfo.ProgramArguments = arguments;
			}
			string workingDirectory = this.options.GetOption(SettingKeys.WorkingDirectory) as string;
			if (workingDirectory != null)
			{
				startInfo.WorkingDirectory = workingDirectory;
			}
			return startInfo;
		}

		/// <summary>
		/// Reports how the session ended; an unexpected end is reported as an error. The host is
		/// reset when the manager is to end with the session.
		/// </summary>
		private void OnSessionStateChanged(object sender, SessionStateEventArgs e)
		{
			if (e.State != ActiveSessionState.Stopped)
			{
				return;
			}
			ActiveSession session = (ActiveSession)sender;
			ProfilerStopReason stopReason = session.StopReason;
			string stopMessage = session.StopMessage;
			if (stopReason == ProfilerStopReason.Unexpected || stopReason == ProfilerStopReason.StartFailed || stopReason == ProfilerStopReason.OutOfMemory)
			{
				this.host.SetTitle(stopMessage);
			}
			else if (!string.IsNullOrEmpty(stopMessage))
			{
				this.host.SaveLog(stopMessage);
			}
			if (this.endWhenStopped)
			{
				this.host.Reset();
			}
		}

		/// <summary>
		/// Stops a session that still runs (with a peak snapshot unless the settings discard the
		/// session) and releases it. Its session file is saved with the snapshots the host chooses,
		/// or deleted when the settings discard the session.
		/// </summary>
		public void CloseSession()
		{
			ActiveSession session = this.activeSession;
			if (session == null)
			{
				return;
			}
			bool discard = session.Settings.SessionEndAction == SessionEndAction.DiscardSession;
			if (session.State == ActiveSessionState.Running && !session.IsBusy)
			{
				session.CollectPeakOnStop = !discard;
				AsyncOp stopOperation = session.StopAsync();
				this.host.AsyncWaiter.WaitForOperations(new AsyncOp[] { stopOperation }, WaitBehavior.Default, System.Threading.Timeout.InfiniteTimeSpan, null);
			}
			session.StateChanged -= new SessionStateEventHandler(this.OnSessionStateChanged);
			if (!discard && session.SessionFile != null)
			{
				this.SaveSessionFile(session);
			}
			session.Release();
			if (discard && session.SessionFile != null)
			{
				this.DeleteSessionFile(session.SessionFile);
			}
			this.activeSession = null;
			EventHandler handler = this.SessionClosed;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Snapshots the host does not choose are left out of the saved file.
		/// </summary>
		private void SaveSessionFile(ActiveSession session)
		{
			SessionFileHeader sessionFile = session.SessionFile;
			SnapshotHeader[] headers = sessionFile.GetSnapshotHeaders();
			SnapShotSaveSelection[] selections = this.host.ChooseSnapshotsToSave(session, headers);
			if (selections == null)
			{
				return;
			}
			List<SnapshotHeader> chosen = new List<SnapshotHeader>();
			foreach (SnapShotSaveSelection selection in selections)
			{
				chosen.Add(selection.SnapshotHeader);
			}
			foreach (SnapshotHeader header in headers)
			{
				if (!chosen.Contains(header))
				{
					sessionFile.RemoveSnapshot(header);
				}
			}
			sessionFile.Save();
			this.logger.Info(string.Format("Session file saved to '{0}'.", sessionFile.FilePath));
		}

		private void DeleteSessionFile(SessionFileHeader sessionFile)
		{
			try
			{
				File.Delete(sessionFile.FilePath);
			}
			catch (IOException ex)
			{
				this.logger.Warn(string.Format("The discarded session file '{0}' could not be deleted.", sessionFile.FilePath), ex);
			}
		}

		public void Dispose()
		{
			this.CloseSession();
		}
	}
}
