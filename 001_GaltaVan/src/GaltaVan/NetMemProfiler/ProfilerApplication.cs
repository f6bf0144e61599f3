using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DevExpress.Mvvm;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Client;
using GaltaVan.Services;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// The profiler application: its session presenters and what they start, collect and open.
	/// One instance per process, <see cref="Current"/>.
	/// </summary>
	public abstract class ProfilerApplication : ProfilerApplicationCore
	{
		private static ProfilerApplication current;

		private readonly List<ProfilerMainPresenter> presenters = new List<ProfilerMainPresenter>();
		private readonly DialogServices dialogServices = new DialogServices();
		private readonly SessionSettings defaultSettings = new SessionSettings();
		private ProfilerProject activeProject;

		protected ProfilerApplication()
		{
			current = this;
		}

		public static ProfilerApplication Current
		{
			get { return current; }
		}

		public DialogServices DialogServices
		{
			get { return dialogServices; }
		}

		public IMessageBoxService MessageBoxService
		{
			get { return dialogServices.MessageBoxService; }
		}

		public override SessionSettings DefaultSettings
		{
			get { return defaultSettings; }
		}

		/// <summary>
		/// The project sessions are started from when the start names none; null when none is open.
		/// </summary>
		public ProfilerProject ActiveProject
		{
			get { return activeProject; }
			set { activeProject = value; }
		}

		public abstract IProfilerMainPresenter CurrentView { get; set; }

		/// <summary>
		/// A new, unsaved project becomes the active project.
		/// </summary>
		public void NewProject()
		{
			ActiveProject = new ProfilerProject(SessionFileTracker, "Project", null, null, null);
		}

		/// <summary>
		/// The project file becomes the active project; nothing happens without a path.
		/// </summary>
		public void OpenProject(string filePath)
		{
			if (filePath != null)
				ActiveProject = new ProfilerProject(SessionFileTracker, filePath);
		}

		/// <summary>
		/// Saves the active project to the path; nothing happens without a path.
		/// </summary>
		public void SaveProject(string filePath)
		{
			if (filePath != null)
				ActiveProject.Save(filePath);
		}

		internal void AddPresenter(ProfilerMainPresenter presenter)
		{
			lock (presenters)
				presenters.Add(presenter);
		}

		internal void RemovePresenter(ProfilerMainPresenter presenter)
		{
			lock (presenters)
				presenters.Remove(presenter);
		}

		public IProfilerMainPresenter[] GetAllPresenters()
		{
			lock (presenters)
				return presenters.ToArray();
		}

		/// <summary>
		/// The presenters whose session profiles the process with the operating system id.
		/// </summary>
		public IEnumerable<IProfilerMainPresenter> FindPresentersForProcess(int processId)
		{
			return GetAllPresenters().Where(p =>
			{
				ActiveSession session = ((ProfilerMainPresenter)p).Session as ActiveSession;
				return session != null && session.GetProfiledProcesses().Any(process => process.Info != null && process.Info.Id == processId);
			});
		}

		/// <summary>
		/// The presenter an operation is for: the one given, else the current view.
		/// </summary>
		protected virtual ProfilerMainPresenter FindActivePresenter(IProfilerMainPresenter suggestedPresenter)
		{
			return (suggestedPresenter ?? CurrentView) as ProfilerMainPresenter;
		}

		/// <summary>
		/// A presenter may take a new session only when it has none.
		/// </summary>
		protected virtual bool CanReuseActivePresenter(ProfilerMainPresenter sessionPresenter)
		{
			return sessionPresenter.Session == null;
		}

		public abstract Task<IProfilerMainPresenter> CreateSessionPresenterAsync(CancellationToken cancellationToken);

		/// <summary>
		/// A start is possible unless the presenter (or, without one, the current view) is busy with
		/// a task; a presenter that holds a session leaves the start to a new presenter.
		/// </summary>
		public virtual bool CanStartProfiling(IProfilerMainPresenter presenter, ProfilingType profilingType)
		{
			ProfilerMainPresenter sessionPresenter = FindActivePresenter(presenter);
			return sessionPresenter == null || !sessionPresenter.TaskScheduler.HasActiveTask;
		}

		/// <summary>
		/// Starts a session for the start infos in the presenter, or in a new presenter when the
		/// presenter already holds a session. Only local sessions are started here.
		/// </summary>
		public virtual async Task StartProfilerAsync(IProfilerMainPresenter presenter, IEnumerable<ProfileProcessStartInfo> processStartInfos,
			RemoteAgentConnectionInfo agentConnectionInfo, RemoteProfilingCredentials credentials, SessionStartSettings startInfo)
		{
			if (agentConnectionInfo != null)
				throw new NotSupportedException("Remote profiling is not available in this program.");

			ProfilerMainPresenter sessionPresenter = FindActivePresenter(presenter);
			if (sessionPresenter == null || !CanReuseActivePresenter(sessionPresenter))
				sessionPresenter = (ProfilerMainPresenter)await CreateSessionPresenterAsync(CancellationToken.None);

			await sessionPresenter.StartProfilerAsync(processStartInfos.ToArray(), startInfo ?? new SessionStartSettings { Project = ActiveProject });
		}

		/// <summary>
		/// Starts the project's start info with the project's settings.
		/// </summary>
		public virtual void LaunchFromProject(ProfilerProject project, IProfilerMainPresenter presenter)
		{
			SessionStartSettings startSettings = new SessionStartSettings { Project = project, LoadSymbols = project.Settings.LoadSymbols != SymbolLoad.Never };
			A.TaskObserver.Observe(StartProfilerAsync(presenter, new ProfileProcessStartInfo[] { project.StartInfo }, null, null, startSettings), HandleException);
		}

		public virtual Task CollectSnapshotAsync(IProfilerMainPresenter presenter, string name, ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection)
		{
			ProfilerMainPresenter sessionPresenter = FindActivePresenter(presenter);
			if (sessionPresenter == null)
				return Task.FromResult(false);
			return CollectSnapshotImplAsync(sessionPresenter, name, snapshotProcesses, snapshotCollection, ProfilerTaskBehaviour.Normal);
		}

		protected Task CollectSnapshotImplAsync(ProfilerMainPresenter presenter, string name, ICollection<ProfiledProcess> snapshotProcesses,
			SnapshotCollection snapshotCollection, ProfilerTaskBehaviour behaviour)
		{
			return presenter.CollectSnapshotAsync(name, snapshotCollection);
		}

		public virtual void CollectPeakSnapshot(IProfilerMainPresenter presenter)
		{
			ProfilerMainPresenter sessionPresenter = FindActivePresenter(presenter);
			if (sessionPresenter != null)
				CollectPeakSnapshotImpl(sessionPresenter, ProfilerTaskBehaviour.Normal);
		}

		protected void CollectPeakSnapshotImpl(ProfilerMainPresenter presenter, ProfilerTaskBehaviour behaviour)
		{
			A.TaskObserver.Observe(presenter.CollectPeakSnapshotAsync(), HandleException);
		}

		/// <summary>
		/// Opens a saved session file in the presenter, when the presenter allows it.
		/// </summary>
		public async Task OpenSessionAsync(ProfilerMainPresenter presenter, string fileName)
		{
			if (await AllowOpenSessionAsync(presenter, fileName))
			{
				SessionFileHeader sessionFile = SessionFileManager.LookupSessionFile(fileName);
				presenter.OpenSession(SessionFileManager.LoadSession(sessionFile));
			}
		}

		protected virtual Task<bool> AllowOpenSessionAsync(ProfilerMainPresenter presenter, string fileName)
		{
			return Task.FromResult(true);
		}

		/// <summary>
		/// Asks each presenter with a running session to end it; false when one refuses.
		/// </summary>
		protected bool PromptEndActiveSessions(bool force)
		{
			foreach (ProfilerMainPresenter presenter in GetAllPresenters())
			{
				if (!presenter.PrepareClose(force))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Offers to save the active project when it has changes; false when the user cancels.
		/// </summary>
		protected bool PromptSaveProjects()
		{
			ProfilerProject project = ActiveProject;
			if (project == null || !project.IsDirty)
				return true;

			MessageResult result = MessageBoxService.ShowMessage("Do you want to save the changes to the profiler project?", ".NET Memory Profiler",
				MessageButton.YesNoCancel, MessageIcon.Question);
			if (result == MessageResult.Cancel)
				return false;
			if (result == MessageResult.Yes && !string.IsNullOrEmpty(project.ProjectFilePath))
				project.Save(project.ProjectFilePath);
			return true;
		}

		protected virtual void HandleException(Exception e)
		{
			MessageBoxService.ShowMessage(e.Message, ".NET Memory Profiler", MessageButton.OK, MessageIcon.Error);
		}
	}
}
