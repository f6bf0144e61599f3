using System;
using System.Threading;
using System.Threading.Tasks;

using DevExpress.Mvvm;

using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Services;
using GaltaVan.Threading;

using TypeInstanceId = Graph.InstanceId;

namespace GaltaVan.NetMemProfiler.Presenters
{
	/// <summary>
	/// The presenter of one session window: the session it shows (the core's ActiveSession, a
	/// LocalActiveSession created, started, collected and stopped as the session host's
	/// SessionManager does, or a saved session opened), its comparison and its task scheduler.
	/// </summary>
	public class ProfilerMainPresenter : IProfilerMainPresenter
	{
		private readonly ProfilerApplicationImpl application;
		private readonly ProfilerComparison comparison;
		private readonly ProfilerTaskScheduler taskScheduler;
		private readonly DialogServices dialogServices;
		private readonly ProfilerMainViewModel viewModel;
		private readonly SessionDocumentViewModel documentModel;
		private readonly ProfilerMainPresenterSettings presenterSettings;
		private ProfilerSession session;
		private string activeStatusMessage;
		private bool isClosing;

		public event EventHandler ActiveStatusMessageChanged;

		public ProfilerMainPresenter(ProfilerApplicationImpl application, ProfilerComparison comparison, ProfilerTaskScheduler taskScheduler, DialogServices dialogServices)
		{
			this.application = application;
			this.comparison = comparison;
			this.taskScheduler = taskScheduler;
			this.dialogServices = dialogServices;
			this.viewModel = new ProfilerMainViewModel(this);
			this.documentModel = new SessionDocumentViewModel(this);
			this.presenterSettings = new ProfilerMainPresenterSettings(this);
			application.AddPresenter(this);
		}

		/// <summary>
		/// The application the window belongs to; the window's commands start sessions through it.
		/// </summary>
		internal ProfilerApplicationImpl Application
		{
			get { return application; }
		}

		public ProfilerComparison Comparison
		{
			get { return comparison; }
		}

		public ProfilerTaskScheduler TaskScheduler
		{
			get { return taskScheduler; }
		}

		public ProfilerSession Session
		{
			get { return session; }
		}

		public ProfilerMainViewModel ViewModel
		{
			get { return viewModel; }
		}

		public SessionDocumentViewModel DocumentModel
		{
			get { return documentModel; }
		}

		/// <summary>
		/// What the presenter is doing now (starting, collecting, stopping); null when idle.
		/// </summary>
		public string ActiveStatusMessage
		{
			get { return activeStatusMessage; }
		}

		/// <summary>
		/// The running operation can't be cancelled from the status bar.
		/// </summary>
		public bool ActiveStatusAllowCancel
		{
			get { return false; }
		}

		public bool IsClosing
		{
			get { return isClosing; }
		}

		public ProfilerMainPresenterSettings PresenterSettings
		{
			get { return presenterSettings; }
		}

		/// <summary>
		/// The field sets the window's type and instance lists can show. Those lists belong to
		/// the analysis views, which are not built, so none is offered.
		/// </summary>
		public FieldSet[] GetAvailableFieldSets()
		{
			return new FieldSet[0];
		}

		/// <summary>
		/// The live statistics for the status bar; null, as the session engine collects no
		/// real-time data.
		/// </summary>
		public ProfilerStatus CreateProfilerStatus()
		{
			return null;
		}

		/// <summary>
		/// Shows the details of an instance of the comparison's primary snapshot. The instance views
		/// need the analysis model, which is not built, so no instance is found to show.
		/// </summary>
		public void ShowTypeInstanceDetails(TypeInstanceId instanceId, bool selectInstance, bool activate)
		{
			if (comparison.GetTypeInstance(instanceId) == null)
				throw new ArgumentException("The instance is not in the primary snapshot.", "instanceId");
		}

		private void SetActiveStatus(string message)
		{
			activeStatusMessage = message;
			ActiveStatusMessageChanged?.Invoke(this, EventArgs.Empty);
		}

		private void SetSession(ProfilerSession newSession)
		{
			session = newSession;
			viewModel.Session = newSession;
			documentModel.Caption = newSession is ActiveSession active ? active.DisplayName
				: newSession?.SessionFile != null ? System.IO.Path.GetFileNameWithoutExtension(newSession.SessionFile.FilePath) : null;
		}

		/// <summary>
		/// Creates the session for the start infos in this presenter's comparison and starts it
		/// through the application's process starter; the task ends once the session runs. The
		/// presenter's task scheduler is busy meanwhile.
		/// </summary>
		internal async Task StartProfilerAsync(ProfileProcessStartInfo[] startInfos, SessionStartSettings startSettings)
		{
			if (session != null)
				throw new InvalidOperationException("The session window already holds a session.");

			using (ProfilerAsyncTask task = taskScheduler.BeginTask())
			{
				ActiveSession activeSession = application.CreateLocalSession(startSettings.Project, startInfos, null, null, null, comparison, startSettings.LoadSymbols, null);
				SetSession(activeSession);
				SetActiveStatus("Starting profiler...");
				try
				{
					ProcessStarter starter = application.ProcessStarterFactory.Create(activeSession, activeSession.StartInfo);
					starter.CustomStarter = startSettings.ProcessStarter;
					activeSession.SetActiveProcessStarter(starter);
					await starter.StartAsync(false, new OpInfo().Token);
				}
				finally
				{
					SetActiveStatus(null);
				}
			}
		}

		/// <summary>
		/// Collects a snapshot of the running session; it appears in the session file's
		/// snapshots.
		/// </summary>
		internal async Task CollectSnapshotAsync(string name, SnapshotCollection collection)
		{
			ActiveSession activeSession = session as ActiveSession;
			if (activeSession == null || activeSession.State != ActiveSessionState.Running)
				return;

			using (ProfilerAsyncTask task = taskScheduler.BeginTask())
			{
				SetActiveStatus("Collecting snapshot...");
				try
				{
					await activeSession.CollectSnapshotAsync(name, collection).AsTask();
				}
				finally
				{
					SetActiveStatus(null);
				}
			}
		}

		internal async Task CollectPeakSnapshotAsync()
		{
			ActiveSession activeSession = session as ActiveSession;
			if (activeSession == null || activeSession.State != ActiveSessionState.Running)
				return;

			using (ProfilerAsyncTask task = taskScheduler.BeginTask())
			{
				SetActiveStatus("Collecting peak snapshot...");
				try
				{
					await activeSession.CollectPeakSnapshotAsync().AsTask();
				}
				finally
				{
					SetActiveStatus(null);
				}
			}
		}

		/// <summary>
		/// Stops the running session; Normal collects a peak snapshot first unless the settings
		/// discard the session.
		/// </summary>
		public async Task StopProfilerAsync(ProfilerStop stop)
		{
			ActiveSession activeSession = session as ActiveSession;
			if (activeSession == null || activeSession.State != ActiveSessionState.Running)
				return;

			activeSession.CollectPeakOnStop = stop == ProfilerStop.Normal && activeSession.Settings.SessionEndAction != SessionEndAction.DiscardSession;
			SetActiveStatus("Stopping profiler...");
			try
			{
				await activeSession.StopAsync().AsTask();
			}
			finally
			{
				SetActiveStatus(null);
			}
		}

		/// <summary>
		/// Shows a saved session.
		/// </summary>
		internal void OpenSession(ProfilerSession savedSession)
		{
			if (session != null)
				throw new InvalidOperationException("The session window already holds a session.");
			SetSession(savedSession);
		}

		/// <summary>
		/// Saves the session file under the path; false when there is no session file.
		/// </summary>
		public bool SaveSessionAs(string sessionPath, bool isTemporary)
		{
			SessionFileHeader sessionFile = session?.SessionFile;
			if (sessionFile == null)
				return false;
			using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Create(sessionPath)))
			{
				sessionFile.WriteHeader(writer);
			}
			return true;
		}

		/// <summary>
		/// Ends the window's session before the window closes: a running session is stopped (at
		/// once when forced, otherwise after the user agrees) and released, and the presenter
		/// leaves the application. False when the user keeps the session running.
		/// </summary>
		public bool PrepareClose(bool force)
		{
			ActiveSession activeSession = session as ActiveSession;
			if (activeSession != null && activeSession.State == ActiveSessionState.Running)
			{
				if (!force && dialogServices.MessageBoxService.ShowMessage("The profiling session is running. Do you want to stop it?", ".NET Memory Profiler",
					MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
				{
					return false;
				}
				activeSession.CollectPeakOnStop = false;
				activeSession.StopAsync();
			}

			isClosing = true;
			if (activeSession != null)
				activeSession.Release();
			application.RemovePresenter(this);
			return true;
		}

		/// <summary>
		/// The callbacks the session's engine makes to this window.
		/// </summary>
		public ISessionCallbacks CreateSessionCallbacks()
		{
			return new SessionCallbacks(this);
		}

		/// <summary>
		/// Detected leaks and background work are shown by the status; a UI request brings the
		/// window forward.
		/// </summary>
		private sealed class SessionCallbacks : ISessionCallbacks
		{
			private readonly ProfilerMainPresenter presenter;

			internal SessionCallbacks(ProfilerMainPresenter presenter)
			{
				this.presenter = presenter;
			}

			public void MemoryLeaksDetected(ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] memoryLeaks)
			{
				presenter.SetActiveStatus(string.Format("{0} memory leaks detected.", memoryLeaks.Length));
			}

			public void BackgroundWorkBegin(AsyncOp asyncOperation, ManualResetEvent waitHandle)
			{
				presenter.SetActiveStatus("Working...");
				asyncOperation.GetResult(result => presenter.SetActiveStatus(null));
			}

			public void StartUIRequested()
			{
				presenter.application.CurrentView = presenter;
			}
		}
	}
}
