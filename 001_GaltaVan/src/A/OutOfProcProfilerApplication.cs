/*
 * Runs the profiler's application object in a separate process that a Visual Studio host drives
 * over service connections. StartOutOfProcService opens the host link, takes the host's window
 * manager, VS service and window-host service from it, and wires window events so that the current
 * session presenter follows the active document window. Commands bound in InitCommands go through
 * DoInitialize and edition checks, then to StartProjectsAsync, which builds through the host
 * before BeginFinishProfileProjectAsync resolves start infos, creates a presenter window if needed
 * and calls StartProfilerAsync. Solution-target and test-runner start infos are routed back
 * through the host's startup projects instead of the base start path. A separate test-profiling
 * session lives in shared fields, and its pipe name is pushed to the host's test runner
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using DevExpress.Mvvm;

using GaltaVan.Collections;
using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Licensing;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.NetMemProfiler.Updates;
using GaltaVan.Profiler;
using GaltaVan.Profiler.RealTime.Presenters;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.Services;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using System.ServiceModel;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Client;
using EltenorOutOfProcWindowHost;

namespace A
{
	internal class OutOfProcProfilerApplication : StandaloneProfilerApplication
	{
		private static readonly ILogger log = LoggerManager.GetLogger("A.OutOfProcProfilerApplication");

        /// <summary>
        /// isInitialized and initializationAttempted are both raised at the start of DoInitialize
        /// and both dropped again when JX.S returns false, so after a failed attempt the next
        /// DoInitialize starts over. Several can-execute handlers apply edition gates only once
        /// initializationAttempted is true.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Presenter of the active session window. CurrentView returns it, FindActivePresenter
        /// falls back to it, and OnPresenterClosed clears it only when the closed presenter is this
        /// one.
        /// </summary>
        private ProfilerMainPresenter currentPresenter;
        /// <summary>
        /// Filled on the first read of DevEnvVersion and reused after that.
        /// </summary>
        private Version devEnvVersion;
        private bool initializationAttempted;
        /// <summary>
        /// The host object and the services taken from it stay null until StartOutOfProcService
        /// runs. Command handlers that read VsService therefore depend on that method having run
        /// first.
        /// </summary>
        private OutOfProcApp outOfProcHost;
        /// <summary>
        /// exceptionHandler only logs. outOfProcExceptionHandler goes to the host-facing process
        /// starters and the main-thread invoker, and it turns service faults into
        /// ProfilerException.
        /// </summary>
        private IExceptionHandler exceptionHandler;
        private IExceptionHandler outOfProcExceptionHandler;
        /// <summary>
        /// Passed to OutOfProcApp.CreateInstance when the host connection is opened.
        /// </summary>
        private string hostConnectionName;
        private OutOfProcDecompilerService decompilerService;
        /// <summary>
        /// Backing delegate for CurrentViewChanged; SetCurrentPresenter invokes it after each
        /// change of presenter.
        /// </summary>
        private EventHandler currentViewChanged;
        /// <summary>
        /// Last theme reported by the host. Theme returns it only when the MatchVsTheme preference
        /// is on.
        /// </summary>
        private string vsTheme;
        private IOutOfProcVsService outOfProcVsService;
        private IOutOfProcWindowHostService windowHostService;
        private OutOfProcWindowManager windowManager;
        /// <summary>
        /// Bound to the dispatcher of the thread that runs StartOutOfProcService; null before that.
        /// </summary>
        private MainThreadInvoker mainThreadInvoker;
        /// <summary>
        /// testSessionPresenter and testSession are set together by InitTestSessionAsync and
        /// cleared together when that session stops. testConnectorPipeName keeps the last pipe name
        /// and is left as is on stop. isProfilingTests is the switch that EnableTestProfilingAsync
        /// flips.
        /// </summary>
        private ProfilerMainPresenter testSessionPresenter;
        private ActiveSession testSession;
        private string testConnectorPipeName;
        private bool isProfilingTests;

        /// <summary>
        /// The options value under OutOfProcOption.FM is read with 'as string', so any non-string
        /// value leaves hostConnectionName null. Both exception handlers are created here, before
        /// any other member can use them.
        /// </summary>
        public OutOfProcProfilerApplication(OutOfProcOptions options)
            : base(options, false)
        {
            exceptionHandler = new LoggingExceptionHandler(log);
            outOfProcExceptionHandler = new OutOfProcExceptionHandler(log);

            hostConnectionName = options.GetValue(OutOfProcOption.FM) as string;
        }

		/// <summary>
		/// The accessors store handlers in currentViewChanged, which SetCurrentPresenter raises
		/// with EventArgs.Empty.
		/// </summary>
		public override event EventHandler CurrentViewChanged
		{
			add { currentViewChanged += value; }
			remove { currentViewChanged -= value; }
		}
		public override IProfilerMainPresenter CurrentView
		{
			get
			{
				return currentPresenter;
			}
			set
			{
                // The setter never assigns currentPresenter. It changes only through SetCurrentPresenter, which the
                // window activation and close handlers call. Setting the current value again does
                // nothing.
                if (currentPresenter != value)
                {
                    WindowManager.ActivateWindow(value);
                }
			}
		}

        /// <summary>
        /// Exceptions reported through the base class are logged and answered with
        /// UnexpectedExceptionAction.Continue. The base handling is used only if exceptionHandler
        /// is null, and the constructor always assigns it.
        /// </summary>
        protected override void HandleException(Exception e)
		{
			if (exceptionHandler != null)
				exceptionHandler.HandleException(e, UnexpectedExceptionAction.Continue);
			else
				base.HandleException(e);
		}

		internal string VsTheme
		{
			get { return vsTheme; }
			// The new value is stored even when MatchVsTheme is off, so turning that preference on
			// later makes Theme return it. ThemeChanged is raised only for a real change while
			// matching is on.
			set
			{
				if (vsTheme != value)
				{
					vsTheme = value;
					if (this.Preferences.MatchVsTheme)
						OnThemeChanged(EventArgs.Empty);
				}
			}
		}

		public override string Theme
		{
			get
			{
				// Example: with MatchVsTheme on and vsTheme "Dark", the result is "Dark". With
				// matching off, or with vsTheme null or empty, the result is base.Theme.
				if (Preferences.MatchVsTheme && !String.IsNullOrEmpty(vsTheme))
					return vsTheme;
				else
					return base.Theme;
			}
		}

		public override IProfilerMainPresenter PrimaryView
		{
			get { return null; }
		}

		/// <summary>
		/// The method is async void, so no caller can await it. Every exception is caught here,
		/// because one that escaped an async void method would be raised on the synchronization
		/// context. Fatal ones go to ExceptionManager.UnexpectedException first and are then logged
		/// like the rest.
		/// </summary>
		public override async void ShowSourceDocument(string documentName, int sourceLine)
		{
            try
            {
                await VsService.ShowSourceDocumentAsync(documentName, sourceLine);
            }
            catch (Exception e )
            {
                if (ExceptionManager.IsFatalException(e)) ExceptionManager.UnexpectedException(e);

                log.Error("Failed to show source", e);
            }
		}

		public override async void ShowSource(string sourceCode, GaltaVan.Metadata.SyntaxLanguage language)
		{
            try
            {
                // The language value reaches the host as its enum name, produced by ToString.
                await VsService.ShowSourceAsync(sourceCode, language.ToString());
            }
            catch (Exception e)
            {
                if (ExceptionManager.IsFatalException(e)) ExceptionManager.UnexpectedException(e);

                log.Error("Failed to show source", e);
            }
        }

		public override IDecompilerService DecompilerService
		{
			get
			{
				// Null until StartOutOfProcService creates the service over the host connection.
				return decompilerService;
			}
		}

        public override bool CanCreateView
		{
			get { return true; }
		}

        public override bool CanShowSource
		{
			get { return true; }
		}

		public override bool IsVisualStudio
		{
			get
			{
				return true;
			}
		}

		public Version DevEnvVersion
		{
			get
			{
				// A null reply from the host is not cached, so each read asks again until a
				// version comes back.
				if (devEnvVersion == null)
					devEnvVersion = VsService.GetDevEnvVersion();
				return devEnvVersion;
			}
		}
		/// <summary>
		/// A presenter may be reused for a new start only when it has no session loaded and its
		/// task scheduler reports no active task.
		/// </summary>
		protected override bool CanReuseActivePresenter(ProfilerMainPresenter sessionPresenter)
		{
			return sessionPresenter.Session == null
				&& !sessionPresenter.TaskScheduler.HasActiveTask;
		}

        internal VsProfilerApplicationViewModel ViewModel
        {
            get
            {
                // CreateViewModel below builds a VsProfilerApplicationViewModel. The cast relies
                // on base.ViewModel being that instance; any other type would throw
                // InvalidCastException.
                return (VsProfilerApplicationViewModel)base.ViewModel;
            }
        }

        /// <summary>
        /// The private setters of VsService, WindowHostService and WindowManager are used only in
        /// StartOutOfProcService.
        /// </summary>
        internal IOutOfProcVsService VsService
        {
            get
            {
                return outOfProcVsService;
            }
            private set
            {
                outOfProcVsService = value;
            }
        }
        internal IOutOfProcWindowHostService WindowHostService
        {
            get
            {
                return windowHostService;
            }
            private set
            {
                windowHostService = value;
            }
        }

        
        internal OutOfProcWindowManager WindowManager
        {
            get
            {
                return windowManager;
            }
            private set
            {
                windowManager = value;
            }
        }

        private bool CanProfileTests(CheckCommandData commandData)
        {
            // Until initialization has been attempted, the edition is not consulted and the
            // command stays enabled. Invoking it then runs DoInitialize and the license check.
            // After that, only Enterprise enables it, and the check mark mirrors IsProfilingTests.
            if (initializationAttempted)
            {
                if (GaltaVan.Profiler.ProfilerSettings.Edition == GaltaVan.Profiler.ProfilerEdition.Enterprise)
                {
                    // IsChecked is updated only on this branch. In the other branches the check
                    // mark keeps its previous state.
                    commandData.IsChecked = IsProfilingTests;
                    return true;
                }
                else
                    return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Visible follows whether a solution is loaded. It is set before the null check, so the
        /// command is shown or hidden even when nothing is selected. The array overload sets
        /// Visible again from a second host query.
        /// </summary>
        private bool CanStartVsProjects(VsProject project, ProjectStartMode startMode, NewCommandData commandData)
        {
            if (commandData != null)
                commandData.Visible = VsService.GetIsSolutionLoaded();

            if (project == null)
                return false;
            else
                return CanStartVsProjects(new VsProject[] { project }, startMode, commandData);
        }

        private bool CanStartVsProjects(VsProject[] projects, ProjectStartMode startMode, NewCommandData commandData)
        {
            if (commandData != null)
                commandData.Visible = VsService.GetIsSolutionLoaded();

            // The edition gate for ProjectStartMode.StartDebugging, the mode the Debug commands pass, applies only after
            // initialization has been attempted. Before that, only the project list and the build
            // state decide.
            if (initializationAttempted)
            {
                // Editions are compared by order, so Professional and anything ranked above it
                // pass. Example: Standard with StartDebugging returns false here, while Standard
                // with StartWithoutDebugging goes on to the checks below.
                bool hasExtendedEdition = (GaltaVan.Profiler.ProfilerSettings.Edition >= ProfilerEdition.Professional);
                if (startMode == ProjectStartMode.StartDebugging && !hasExtendedEdition)
                    return false;
            }

            // A null or empty list, or a build in progress, disables the command whatever the
            // edition.
            if (projects == null || projects.Length == 0 || VsService.GetIsBuilding())
                return false;


            return true;
        }

        /// <summary>
        /// Runs only after DoInitialize succeeds and TD accepts the edition; TD shows its own
        /// message when it refuses. What happens next depends on the active project's
        /// ProfilingType. With no active project, nothing starts.
        /// </summary>
        private void LaunchActiveProject(VsProject[] projects, ProjectStartMode startMode)
        {
            if (DoInitialize())
            {
                if (!TD())
                    return;

                ProfilerProject activeProject = ActiveProject;

                if (activeProject != null)
                {
                    SymbolLoad loadSymbols = activeProject.Settings.LoadSymbols;
                    // None and TestRunner end here without starting anything.
                    // StartupSolutionTarget re-reads the host's startup projects and builds the
                    // solution before starting without debugging. Every other type goes through
                    // LaunchFromProject with no presenter.
                    switch (activeProject.StartInfo.ProfilingType)
                    {
                        case ProfilingType.None:
                        case ProfilingType.TestRunner:
                            return;
                        case ProfilingType.StartupSolutionTarget:
                            // Symbols load unless the project setting is SymbolLoad.Never.
                            SessionStartSettings startInfo = new SessionStartSettings { Project = activeProject, LoadSymbols = (loadSymbols != SymbolLoad.Never) };
                            // The task is not awaited. It runs on its own, and TaskObserver routes
                            // any fault to exceptionHandler.UnhandledException.
                            var _ = StartProjectsAsync(VsService.GetStartupProjects(), true, null, startInfo, ProjectStartMode.StartWithoutDebugging);
                            TaskObserver.Observe(_, exceptionHandler.UnhandledException);
                            return;
                    }
                    LaunchFromProject(activeProject, null);
                }
            }
        }

        /// <summary>
        /// A null project returns false without running DoInitialize.
        /// </summary>
        private bool StartVsProject(VsProject project, bool buildSolution, ProjectStartMode startMode)
        {
            if (project != null)
                return StartVsProjects(new VsProject[] { project }, buildSolution, startMode);
            else
                return false;
        }

        /// <summary>
        /// Returns false only when TD rejects a StartDebugging request. Every other path returns
        /// true, including the one where DoInitialize fails. The build and start go on in the
        /// background.
        /// </summary>
        private bool StartVsProjects(VsProject[] projects, bool buildSolution, ProjectStartMode startMode)
        {
            if (DoInitialize())
            {
                // The Professional check applies only to ProjectStartMode.StartDebugging. Symbol loading follows the active
                // project when there is one, otherwise the defaults.
                if (startMode == ProjectStartMode.StartDebugging && !TD())
                    return false;

                var loadSymbols = DefaultSettings.LoadSymbols;
                var project = this.ActiveProject;
                if (project != null)
                    loadSymbols = project.Settings.LoadSymbols;

                var startInfo = new SessionStartSettings { LoadSymbols = (loadSymbols != SymbolLoad.Never), Project = project };
                var _ = StartProjectsAsync(projects, buildSolution, null, startInfo, startMode);
                TaskObserver.Observe(_, exceptionHandler.UnhandledException);
            }
            return true;
        }

        /// <summary>
        /// Unlike CanStartVsProjects, the edition check here does not wait for initialization. The
        /// command is disabled below Professional or with no active project. TestRunner and
        /// StartupSolutionTarget projects also need at least one startup project; other types are
        /// enabled outright. Example: Professional, an active StartupSolutionTarget project and an
        /// empty startup list give false.
        /// </summary>
        private bool CanLaunchActiveProject(VsProject[] projects, NewCommandData commandData)
        {
            bool extendedEdition = (GaltaVan.Profiler.ProfilerSettings.Edition >= ProfilerEdition.Professional);
            if (!extendedEdition)
                return false;

            bool enabled = false;
            ProfilerProject ap = this.ActiveProject;
            if (ap != null)
            {
                if (ap.StartInfo.ProfilingType == ProfilingType.TestRunner ||
                    ap.StartInfo.ProfilingType == ProfilingType.StartupSolutionTarget)
                {
                    enabled = (projects != null && projects.Length > 0);
                }
                else
                {
                    enabled = true;
                }
            }
            return enabled;
        }

        /// <summary>
        /// WindowData of a window that holds no ProfilerMainPresenter casts to null, so activating
        /// such a window clears the current presenter.
        /// </summary>
        private void OnWindowActivated(object sender, OutOfProcWindowEventArgs e)
        {
            SetCurrentPresenter(e.Window.WindowData as ProfilerMainPresenter);
        }

        /// <summary>
        /// Closing a window that is not current leaves the current presenter alone, because
        /// OnPresenterClosed compares before clearing.
        /// </summary>
        private void OnWindowClosed(object sender, OutOfProcWindowEventArgs e)
        {
            OnPresenterClosed(e.Window.WindowData as ProfilerMainPresenter);
        }

        private void OnNoWindowActive(object sender, OutOfProcWindowEventArgs e)
        {
            SetCurrentPresenter(null);
        }

        /// <summary>
        /// Setting e.Cancel vetoes the close. A null Window prompts for all open sessions and
        /// projects. Declining to end sessions cancels without asking about saving, and declining
        /// to save cancels as well.
        /// </summary>
        private void OnWindowClosing(object sender, OutOfProcWindowCancelEventArgs e)
        {
            if (e.Window == null)
            {
                if (!PromptEndActiveSessions(false))
                    e.Cancel = true;
                else if (!PromptSaveProjects())
                    e.Cancel = true;
            }
            else
            {
                // For a single window, only a presenter window is checked. PrepareClose(false) may
                // veto the close, and the editor control is disconnected only after the close has
                // been accepted.
                ProfilerMainPresenter presenter = e.Window.WindowData as ProfilerMainPresenter;
                if (presenter != null)
                {
                    if (!presenter.PrepareClose(false))
                    {
                        e.Cancel = true;
                        return;
                    }

                    if (e.Window.Content is GaltaVan.Profiler.VsIntegration.EditorWpfControl ewc)
                    {
                        ewc.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Collects a start info for each project, builds, then hands the infos to
        /// BeginFinishProfileProjectAsync. A null project list does nothing. Exceptions from any
        /// step go to exceptionHandler, and to UnhandledException when it does not accept them.
        /// </summary>
        internal async Task StartProjectsAsync(VsProject[] projects, bool buildSolution, IProfilerMainPresenter presenter, SessionStartSettings startSettings, ProjectStartMode startMode)
        {
            try
            {
                IOutOfProcVsService vsService = VsService;

                if (projects != null)
                {
                    List<Tuple<VsProject, ProfileProcessStartInfo>> projectStartInfos = new List<Tuple<VsProject, ProfileProcessStartInfo>>();
                    foreach (var startupProject in projects)
                    {
                        ProfileProcessStartInfo startInfo = null;
                        // A host fault for one project shows a warning and leaves startInfo null.
                        // That project is skipped, and the loop carries on with the rest.
                        try
                        {
                            var si = vsService.ExtractProcessStartInfo(startupProject);
                            startInfo = si != null ? new ProfileProcessStartInfo(si) : null;
                        }
                        catch (FaultException<OutOfProcFault> ex)
                        {
                            MessageBoxService.ShowMessage("Start profiling failed.\r\n" + ex.Message, ".NET Memory Profiler",
                                MessageButton.OK, MessageIcon.Warning);
                        }

                        // Projects that yield no start info, or yield ProfilingType.None, drop out
                        // without a message.
                        if (startInfo != null && startInfo.ProfilingType != ProfilingType.None)
                        {
                            // This type is refused only for ProjectStartMode.StartDebugging. With other modes it is profiled
                            // normally.
                            if (startInfo.ProfilingType == ProfilingType.AzureComputeEmulator && startMode == ProjectStartMode.StartDebugging)
                            {
                                MessageBoxService.ShowMessage("Debug profiling is not supported for Azure compute emulator projects.", ".NET Memory Profiler",
                                    MessageButton.OK, MessageIcon.Error);
                                continue;
                            }

                            projectStartInfos.Add(Tuple.Create(startupProject, startInfo));
                        }
                    }

                    if (projectStartInfos.Count > 0)
                    {
                        // Outside Enterprise, more than one start info only produces a warning;
                        // all of them are still passed on below.
                        if (GaltaVan.Profiler.ProfilerSettings.Edition != ProfilerEdition.Enterprise && projectStartInfos.Count > 1)
                        {
                            MessageBoxService.ShowMessage("The solution contains more than one startup project. Only the first started process will be profiled. To profile multiple processes in the same session, you need to use the Enterprise edition of .NET Memory Profiler.", ".NET Memory Profiler",
                            MessageButton.OK, MessageIcon.Warning);
                        }

                        var result = BuildProjectResult.Success;

                        // One Windows Store entry is enough to pass skipBuild as true to whichever
                        // build call follows.
                        bool skipBuild = projectStartInfos.Any(IsWinStoreProject);
                        if (buildSolution)
                        {
                            result = await vsService.BuildSolutionAsync(skipBuild);
                        }
                        else
                        {
                            // Projects are built one by one in list order, stopping at the first
                            // result other than Success; result then holds that result. Example:
                            // with three projects whose second fails, the third stays unbuilt and
                            // a failure branch below runs. The list has at least one entry here,
                            // so result is always replaced.
                            foreach (var startInfo in projectStartInfos)
                            {
                                result = await vsService.BuildProjectAsync(startInfo.Item1, skipBuild);
                                if (result != BuildProjectResult.Success)
                                    break;
                            }
                        }
                        bool canStart = false;
                        switch (result)
                        {
                            case BuildProjectResult.Success:
                                canStart = true;
                                break;
                            // UnknownError lets the user choose to start without a build;
                            // answering Yes sets canStart.
                            case BuildProjectResult.UnknownError:
                                var r = this.MessageBoxService.ShowMessage("Failed to initiate project build, possibly due to a conflict with another Visual Studio package. Do you want to start profiling without building the project?", ".NET Memory Profiler", 
                                    MessageButton.YesNo, MessageIcon.Warning);
                                canStart = r == MessageResult.Yes;
                                break;
                            default:
                                MessageBoxService.ShowMessage("Failed to build, cannot start profiling.", ".NET Memory Profiler", 
                                    MessageButton.OK, MessageIcon.Warning);
                                canStart = false;
                                break;
                        }

                        if (canStart)
                        {
                            // Item2 of each pair is the start info. The projects themselves are
                            // not needed past the build.
                            await BeginFinishProfileProjectAsync(projectStartInfos.Select(pi => pi.Item2).ToArray(), startSettings, presenter, startMode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!exceptionHandler.HandleException(e, UnexpectedExceptionAction.Default))
                    exceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// Both accepted types take the same route: the host's current startup projects, with a
        /// full solution build. The presenter and settings passed in are forwarded, so a start from
        /// an existing session window uses that window. Any other type throws
        /// InvalidOperationException.
        /// </summary>
        internal Task StartSolutionTargetAsync(IProfilerMainPresenter presenter, ProfilingType profilingType, SessionStartSettings startSettings, ProjectStartMode startMode)
        {
            if (profilingType == ProfilingType.StartupSolutionTarget) {
                return StartProjectsAsync(VsService.GetStartupProjects(), true, presenter, startSettings, startMode);
            }
            else if (profilingType == ProfilingType.TestRunner) { 
                return StartProjectsAsync(VsService.GetStartupProjects(), true, presenter, startSettings, startMode);
            }
            else
                throw new InvalidOperationException("Cannot only use BeginProfileProject for solution targets");
        }

        /// <summary>
        /// Returns false when nothing was started. That happens when a start info fails to resolve,
        /// which aborts the whole batch after a warning, or when no entry is left after dropping
        /// null and None entries. A presenter window is created only when something will start.
        /// </summary>
        private async Task<bool> BeginFinishProfileProjectAsync(ProfileProcessStartInfo[] processStartInfos, SessionStartSettings startSettings, IProfilerMainPresenter presenter, ProjectStartMode startMode)
        {
            using (Logger.LogScope(log, "FinishProfileProject"))
            {
                var startInfo = new List<ProfileProcessStartInfo>();
                foreach (var pi in processStartInfos)
                {
                    try
                    {
                        var pi2 = ResolveStartInfo(pi);
                        if (pi2 != null && pi2.ProfilingType != ProfilingType.None)
                            startInfo.Add(pi2);

                    }
                    catch (ProfilerException ex) {
                        MessageBoxService.ShowMessage(ex.Message, ".NET Memory Profiler",
                            MessageButton.OK, MessageIcon.Warning);
                        return false;
                    }
                }

                if (startInfo.Count > 0)
                {
                    if (presenter == null)
                    {
                        presenter = await CreateSessionPresenterAsync(CancellationToken.None);
                    }
                    // For StartDebugging, the settings receive a VsProcessStarter; they are first
                    // created with default symbol loading if none were given. The starter needs
                    // presenter.Comparison.EventInvoker, which is why the presenter is created
                    // first. A settings object passed in by the caller is changed in place.
                    if (startMode == ProjectStartMode.StartDebugging)
                    {
                        if (startSettings == null)
                        {
                            startSettings = new SessionStartSettings { LoadSymbols = (base.DefaultSettings.LoadSymbols != SymbolLoad.Never) };
                        }

                        startSettings.ProcessStarter = new VsProcessStarter(this, outOfProcExceptionHandler, presenter.Comparison.EventInvoker);
                    }
                    // This calls the override below. It sends the resolved start infos to the base
                    // start path unless one of them is itself a solution target or test runner
                    // type.
                    await StartProfilerAsync(presenter, startInfo, null, null, startSettings);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Only WinStoreApp infos without an app attached are changed: the app is looked up from
        /// the ProgramPath folder and a new start info is built from it. A failed lookup throws
        /// ProfilerException naming the folder. Null and other types come back unchanged.
        /// </summary>
        private ProfileProcessStartInfo ResolveStartInfo(ProfileProcessStartInfo startInfo)
        {
            // If profiling a Win Store app from the start info, we retrieve the Win Store app first.
            if (startInfo != null && startInfo.ProfilingType == ProfilingType.WinStoreApp && startInfo.WinStoreApp == null)
            {
                WinStoreApp app = WinStoreHelper.GetAppFromFolder(startInfo.ProgramPath);
                if (app != null)
                {
                    ProfileProcessStartInfo appInfo = new ProfileProcessStartInfo(app);
                    return appInfo;
                }
                else
                {
                    throw new ProfilerException(
                        string.Format(GaltaVan.Profiler.Presenters.ProfilerCultureInfo.CurrentCulture, "Failed to launch Windows Store application from folder '{0}'", startInfo.ProgramPath));
                }
            }
            return startInfo;
        }

        private bool IsWinStoreApp(ProfileProcessStartInfo startInfo)
        {
            return (startInfo != null && startInfo.ProfilingType == ProfilingType.WinStoreApp);
        }

        /// <summary>
        /// Adapts IsWinStoreApp to the tuple list, for the Any call in StartProjectsAsync.
        /// </summary>
        private bool IsWinStoreProject(Tuple<VsProject, ProfileProcessStartInfo> projectStartInfo)
        {
            return IsWinStoreApp(projectStartInfo.Item2);
        }

        /// <summary>
        /// An async void command handler. DoInitialize runs before the try, so a failed
        /// initialization returns here without a further message. The switch checks preconditions
        /// for each type: WpfBrowserApplication and Silverlight give up without a message,
        /// WinStoreApp explains why, and Attach and MemoryDumpImport rely on TD's message. Types
        /// not listed go straight to the wizard.
        /// </summary>
        private async void StartProfilingWizard(ProfilingType profilingType, string title)
        {
            if (!DoInitialize())
                return;

            try
            {
                switch (profilingType)
                {
                    case ProfilingType.WpfBrowserApplication:
                        if (string.IsNullOrEmpty(GaltaVan.Profiler.WpfBrowserHelper.RetrieveWpfPresentationHost()))
                            return;
                        break;
                    case ProfilingType.Silverlight:
                        if (!CanProfileSilverlight)
                            return;
                        break;
                    case ProfilingType.WinStoreApp:
                        if (!CanProfileWinStore)
                        {
                            MessageBoxService.ShowMessage("Windows Store app profiling is not available.", ".NET Memory Profiler",
                                MessageButton.OK, MessageIcon.Information);
                            return;
                        }
                        break;
                    case ProfilingType.Attach:
                    case ProfilingType.MemoryDumpImport:
                        if (!TD())
                            return;
                        break;
                }

                await StartProfilingWizardAsync(null, profilingType, title);
            }
            catch (Exception e)
            {
                // Any exception, including one from the awaited wizard, goes to the
                // HandleException override and is answered with Continue.
                HandleException(e);
            }
        }

		internal bool IsProfilingTests
		{
			get
			{
				return isProfilingTests;
			}
		}
        /// <summary>
        /// Only Enterprise passes. Every other edition gets a warning and false.
        /// </summary>
        internal bool MD()
        {
            if (GaltaVan.Profiler.ProfilerSettings.Edition != GaltaVan.Profiler.ProfilerEdition.Enterprise)
            {
                MessageBoxService.ShowMessage("This feature is only available in the Enterprise edition of .NET Memory Profiler.", ".NET Memory Profiler",
                    MessageButton.OK, MessageIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// TD tests for equality with Standard, while YD and the can-execute checks compare by
        /// order against Professional.
        /// </summary>
        internal bool TD()
        {
            if (GaltaVan.Profiler.ProfilerSettings.Edition == GaltaVan.Profiler.ProfilerEdition.Standard)
            {
                MessageBoxService.ShowMessage("This feature is only available in the Professional and Enterprise edition of .NET Memory Profiler.", ".NET Memory Profiler",
                    MessageButton.OK, MessageIcon.Warning);
                return false;
            }
            return true;
        }

        internal void OnPresenterClosed(ProfilerMainPresenter presenter)
        {
            if (presenter == currentPresenter)
                SetCurrentPresenter(null);
        }

		/// <summary>
		/// If InitTestRunnerClient(true) reports false, nothing changes. The test runner
		/// environment gets the profiler callback CLSID and the test pipe name only on the call
		/// that switches profiling on. Any other call that passes the client check sends Guid.Empty
		/// and String.Empty. Example: going from false to true starts or reuses the test session
		/// and publishes its pipe; going from true to false only clears.
		/// </summary>
		internal async Task EnableTestProfilingAsync(bool enable)
		{
			try
			{
				if (!VsService.InitTestRunnerClient(true))
					return;

				ActiveSession session = null;
				if (isProfilingTests != enable)
				{
					isProfilingTests = enable;
					if (isProfilingTests)
					{
						await InitTestSessionAsync();
						session = testSession;
					}
				}
				if (session != null)
					VsService.UpdateTestRunnerEnvironment(ProfilerSettings.ProfilerCallbackClsId, testConnectorPipeName);
				else
					VsService.UpdateTestRunnerEnvironment(Guid.Empty, String.Empty);
			}
            catch (Exception ex)
            {
                // If the failure comes after the switch, isProfilingTests keeps its new value.
                log.Error("Failed to initialize test runner.", ex);
                MessageBoxService.ShowMessage("Failed to initialize profiler test runner. If this problem persists, please contact Example Corp at support@vendor.example.",
                    ".NET Memory Profiler", MessageButton.OK, MessageIcon.Error);
            }
		}

		/// <summary>
		/// Reuses testSession unless it is null or Stopped; otherwise it creates a new presenter
		/// window and a local TestRunner session in it. testSession is cleared before the start, so
		/// no half-started session is visible, and is published only after StartAsync completes.
		/// </summary>
		private async Task<ActiveSession> InitTestSessionAsync()
		{
			using (Logger.LogScope(log, "InitTestSession"))
			{
				var existingSession = testSession;
				if (existingSession == null || existingSession.State == ActiveSessionState.Stopped)
				{
					IProfilerMainPresenter presenter = await CreateSessionPresenterAsync(CancellationToken.None);
					testSessionPresenter = (ProfilerMainPresenter)presenter;

					ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.TestRunner, null);

					ActiveSession session = null;
					testSession = null;
					try
					{
						// The start runs inside a task on the presenter's TaskScheduler, which
						// ends when the using block is left.
						using (var _ = testSessionPresenter.TaskScheduler.BeginTask())
						{
							var project = ActiveProject;
							// Created for the active project with the presenter's comparison.
							// StateChanged is hooked so that a stop resets the test state.
							session = CreateLocalSession(project, startInfo, null, null, null, testSessionPresenter.Comparison, true, null);
							session.SessionCallbacks = testSessionPresenter.CreateSessionCallbacks();
							session.StateChanged += OnTestSessionStateChanged;
							session.Settings.AutoStopSession = false;
							OpInfo opInfo = new OpInfo();
							await session.StartAsync(TimeSpan.MaxValue, opInfo.Token);
							// The pipe name is captured before testSession is published, so EnableTestProfilingAsync
							// always sends a matching pipe name.
							testConnectorPipeName = session.GetConnectorPipeName(session.StartInfo);
							testSession = session;
						}
					}
					finally
					{
						// Release runs whether or not the start succeeded. On success, the session
						// is still reachable through testSession.
						if (session != null)
							session.Release();
					}
				}
				return testSession;
			}
		}

        /// <summary>
        /// Failures are only logged, so this can run from the session state callback without
        /// throwing.
        /// </summary>
        internal void ClearTestEnvironment()
		{
			try
			{
				VsService.UpdateTestRunnerEnvironment(Guid.Empty, String.Empty);
			}
			catch (Exception ex)
			{
				log.Error("ClearTestEnvironment failed.", ex);
			}
		}

        private void OnTestSessionStateChanged(object sender, SessionStateEventArgs e)
		{
			// On close, the environment is cleared and the references dropped first. EnableTestProfilingAsync(false)
			// then resets isProfilingTests, which is still true, and clears the environment a
			// second time.
			if (e.State == ActiveSessionState.Stopped)
			{
				ClearTestEnvironment();
				testSessionPresenter = null;
				testSession = null;

				TaskObserver.Observe(EnableTestProfilingAsync(false));
			}
		}

        /// <summary>
        /// Gives the async override below a direct route to the base implementation, skipping its
        /// own solution-target routing.
        /// </summary>
        private Task BaseStartProfilerAsync(IProfilerMainPresenter presenter, IEnumerable<ProfileProcessStartInfo> processStartInfos, RemoteAgentConnectionInfo agentConnectionInfo, RemoteProfilingCredentials credentials, SessionStartSettings startInfo)
        {
            return base.StartProfilerAsync(presenter, processStartInfos, agentConnectionInfo, credentials, startInfo);
        }

        #region UI event handlers

        /// <summary>
        /// Passed to JX.S in DoInitialize as a callback.
        /// </summary>
        private void CheckForUpdates()
        {
            UpdateChecker.CheckForUpdates(this.DialogServices);
        }

        /// <summary>
        /// The startup-project commands build the whole solution. The selected-project variants
        /// below pass false, so only the chosen project is built. Each Can method uses its action's
        /// start mode, so the edition gate in CanStartVsProjects matches the check the action will
        /// make.
        /// </summary>
        private void StartStartupProjects(NewCommandData commandData)
        {
            StartVsProjects(VsService.GetStartupProjects(), true, ProjectStartMode.StartWithoutDebugging);
        }

        private bool CanStartStartupProjects(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetStartupProjects(), ProjectStartMode.StartWithoutDebugging, commandData);
        }

        private void DebugStartupProjects(NewCommandData commandData)
        {
            StartVsProjects(VsService.GetStartupProjects(), true, ProjectStartMode.StartDebugging);
        }

        private bool CanDebugStartupProjects(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetStartupProjects(), ProjectStartMode.StartDebugging, commandData);
        }

        private void StartSelectedProject(NewCommandData commandData)
        {
            StartVsProject(VsService.GetSelectedProject(false), false, ProjectStartMode.StartWithoutDebugging);
        }

        private bool CanStartSelectedProject(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetSelectedProject(false), ProjectStartMode.StartWithoutDebugging, commandData);
        }

        private void DebugSelectedProject(NewCommandData commandData)
        {
            StartVsProject(VsService.GetSelectedProject(false), false, ProjectStartMode.StartDebugging);
        }

        private bool CanDebugSelectedProject(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetSelectedProject(false), ProjectStartMode.StartDebugging, commandData);
        }

        /// <summary>
        /// The web variants pass true to GetSelectedProject and otherwise match the plain
        /// selected-project commands.
        /// </summary>
        private void StartSelectedWebProject(NewCommandData commandData)
        {
            StartVsProject(VsService.GetSelectedProject(true), false, ProjectStartMode.StartWithoutDebugging);
        }

        private bool CanStartSelectedWebProject(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetSelectedProject(true), ProjectStartMode.StartWithoutDebugging, commandData);
        }

        private void DebugSelectedWebProject(NewCommandData commandData)
        {
            StartVsProject(VsService.GetSelectedProject(true), false, ProjectStartMode.StartDebugging);
        }

        private bool CanDebugSelectedWebProject(NewCommandData commandData)
        {
            return CanStartVsProjects(VsService.GetSelectedProject(true), ProjectStartMode.StartDebugging, commandData);
        }

        private void StartProjectActive(NewCommandData commandData)
        {
            LaunchActiveProject(VsService.GetStartupProjects(), ProjectStartMode.StartWithoutDebugging);
        }

        private bool CanStartProjectActive(NewCommandData commandData)
        {
            return CanLaunchActiveProject(VsService.GetStartupProjects(), commandData);
        }

        private void StartExe()
        {
            StartProfilingWizard(ProfilingType.Application, "Profile Application");
        }

        /// <summary>
        /// The wizard commands are disabled while the host reports a build in progress.
        /// </summary>
        private bool CanStartExe()
        {
            return !VsService.GetIsBuilding();
        }

        private void StartAspNet()
        {
            StartProfilingWizard(ProfilingType.IIS, "Profile ASP.NET");
        }

        private bool CanStartAspNet()
        {
            return !VsService.GetIsBuilding();
        }

        private void StartService()
        {
            StartProfilingWizard(ProfilingType.Service, "Profile Windows Service");
        }

        private bool CanStartService()
        {
            return !VsService.GetIsBuilding();
        }

        private void StartWpfApp()
        {
            StartProfilingWizard(ProfilingType.WpfBrowserApplication, "Profile WPF Browser Application");
        }

        private bool CanStartWpfApp()
        {
            // The WPF browser host lookup runs on every can-execute query, as well as when the
            // wizard starts.
            return !VsService.GetIsBuilding() && !string.IsNullOrEmpty(GaltaVan.Profiler.WpfBrowserHelper.RetrieveWpfPresentationHost());
        }

        private void StartSilverlight()
        {
            StartProfilingWizard(ProfilingType.Silverlight, "Profile Silverlight Application");
        }

        private bool CanStartSilverlight()
        {
            return !VsService.GetIsBuilding() && CanProfileSilverlight;
        }

        private void StartWinStore()
        {
            StartProfilingWizard(ProfilingType.WinStoreApp, "Profile Windows App");
        }

        private bool CanStartWinStore()
        {
            return !VsService.GetIsBuilding() && CanProfileWinStore;
        }

        private void ImportDump(NewCommandData commandData)
        {
            StartProfilingWizard(ProfilingType.MemoryDumpImport, null);
        }

        /// <summary>
        /// Visibility depends on the edition, while the enabled state depends only on building. The
        /// edition is checked again through TD when the wizard starts.
        /// </summary>
        private bool CanImportDump(NewCommandData commandData)
        {
            commandData.Visible = GaltaVan.Profiler.ProfilerSettings.Edition >= ProfilerEdition.Professional;
            return !VsService.GetIsBuilding();
        }

        private void Attach(NewCommandData commandData)
        {
            StartProfilingWizard(ProfilingType.Attach, null);
        }

        private bool CanAttach(NewCommandData commandData)
        {
            commandData.Visible = GaltaVan.Profiler.ProfilerSettings.Edition >= ProfilerEdition.Professional;
            return !VsService.GetIsBuilding();
        }

		/// <summary>
		/// Toggles test profiling after DoInitialize, MD and a host version whose Major is at least
		/// 11. Lower versions get a warning and nothing changes. Exceptions go to
		/// ExceptionManager.UnexpectedException.
		/// </summary>
		private async void ProfileTests(CheckCommandData commandData)
		{
			try
			{
				if (DoInitialize())
				{
					if (MD())
					{
						Version version = DevEnvVersion;
						if (version.Major >= 11)
						{
							await EnableTestProfilingAsync(!IsProfilingTests);
						}
						else
						{
							MessageBoxService.ShowMessage("Tests cannot be run under the profiler in Visual Studio 2010.", ".NET Memory Profiler",
                            MessageButton.OK, MessageIcon.Warning);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.UnexpectedException(ex);
			}
		}
        #endregion

        /// <summary>
        /// Handlers passed to NewCommandData and CheckCommandData receive their command data, which
        /// lets the can-execute side set Visible or IsChecked. The DelegateCommand handlers take no
        /// data. This runs from Init, after base.Init.
        /// </summary>
        private void InitCommands()
        {
            ViewModel.StartVsProjectCommandData = new NewCommandData(StartStartupProjects, CanStartStartupProjects);
            ViewModel.DebugVsProjectCommandData = new NewCommandData(DebugStartupProjects, CanDebugStartupProjects);
            ViewModel.StartSelectedVsProjectCommandData = new NewCommandData(StartSelectedProject, CanStartSelectedProject);
            ViewModel.DebugSelectedVsProjectCommandData = new NewCommandData(DebugSelectedProject, CanDebugSelectedProject);
            ViewModel.StartSelectedVsWebProjectCommandData = new NewCommandData(StartSelectedWebProject, CanStartSelectedWebProject);
            ViewModel.DebugSelectedVsWebProjectCommandData = new NewCommandData(DebugSelectedWebProject, CanDebugSelectedWebProject);
            ViewModel.StartProjectActiveCommandData = new NewCommandData(StartProjectActive, CanStartProjectActive);
            ViewModel.StartExeCommand = new DelegateCommand(StartExe, CanStartExe);
            ViewModel.StartAspNetCommand = new DelegateCommand(StartAspNet, CanStartAspNet);
            ViewModel.StartServiceCommand = new DelegateCommand(StartService, CanStartService);
            ViewModel.StartWpfAppCommand = new DelegateCommand(StartWpfApp, CanStartWpfApp);
            ViewModel.StartSilverlightCommand = new DelegateCommand(StartSilverlight, CanStartSilverlight);
            ViewModel.StartWinStoreCommand = new DelegateCommand(StartWinStore, CanStartWinStore);
            ViewModel.ImportDumpCommandData = new NewCommandData(ImportDump, CanImportDump);
            ViewModel.AttachCommandData = new NewCommandData(Attach, CanAttach);
            ViewModel.ProfileTestsCommandData = new CheckCommandData(ProfileTests, CanProfileTests);
        }

        /// <summary>
        /// Initializes if needed, then requires Professional or above. A failed DoInitialize
        /// returns false without the edition message.
        /// </summary>
        public bool YD()
        {
            if (DoInitialize())
            {
                if (GaltaVan.Profiler.ProfilerSettings.Edition < GaltaVan.Profiler.ProfilerEdition.Professional)
                {
                    MessageBoxService.ShowMessage("This operation is only supported in the Professional and Enterprise editions of .NET Memory Profiler.", ".NET Memory Profiler",
                        MessageButton.OK, MessageIcon.Warning);
                    return false;
                }
                else
                    return true;
            }
            else
                return false;
        }

		protected override GaltaVan.Profiler.IProcessStarterFactory CreateProcessStarterFactory()
		{
            // outOfProcHost is the host object assigned in StartOutOfProcService.
            return new VsProfileProcessStarterFactory(outOfProcHost, outOfProcExceptionHandler);
		}

        protected override ProfilerApplicationViewModel CreateViewModel()
        {
            return VsProfilerApplicationViewModel.Create();
        }


        /// <summary>
        /// Both flags go up before JX.S runs, so a nested DoInitialize during that call returns
        /// true at once. If JX.S returns false, both flags are reset, this call returns false, and
        /// the next call tries again. On success, the test runner client is set up with false and
        /// ApplicationStarted(true) is called, once for the lifetime of the object.
        /// </summary>
        public override bool DoInitialize()
        {
            if (!initializationAttempted)
            {
                initializationAttempted = true;
                isInitialized = true;
                JX licenseCheck = new JX(DialogServices);
                if (!licenseCheck.S(false, false, CheckForUpdates))
                {
                    isInitialized = false;
                    initializationAttempted = false;
                }
                if (isInitialized)
                {
                    VsService.InitTestRunnerClient(false);

                    ApplicationStarted(true);

                }
            }
            return isInitialized;
        }

        /// <summary>
        /// For the same presenter, nothing happens and no event fires. Otherwise the old document
        /// is marked inactive before the new one is marked active, and ActiveDocument follows; it
        /// is null when there is no presenter. CurrentViewChanged is raised last, so handlers see
        /// the finished state.
        /// </summary>
        internal void SetCurrentPresenter(ProfilerMainPresenter presenter)
        {
            if (presenter != currentPresenter)
            {
                if (currentPresenter != null && currentPresenter.DocumentModel != null)
                    currentPresenter.DocumentModel.Active = false;
                currentPresenter = presenter;

                SessionDocumentViewModel m = this.currentPresenter != null ? this.currentPresenter.DocumentModel : null;

                ViewModel.ActiveDocument = m;

                if (m != null)
                    currentPresenter.DocumentModel.Active = true;

                if (currentViewChanged != null)
                    currentViewChanged(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// The synchronous twin of CreateSessionPresenterAsync. It blocks on the host call with
        /// Wait, with no blocking-operation scope and no cancellation. Wait wraps a host failure in
        /// AggregateException.
        /// </summary>
        internal IProfilerMainPresenter CreatePresenter(bool show)
        {
            using (Logger.LogScope(log, "CreateView"))
            {
                var editorPresentation = WindowManager.CreateWindow();
                WindowHostService.CreateEditorWindowHostAsync(editorPresentation.Id, "ProfilerSession", true).Wait();
                return (ProfilerMainPresenter)WindowManager.CreateWindowContent(editorPresentation, "ProfilerSession");
            }
        }

        /// <summary>
        /// Searches only running active sessions and returns the first presenter with a profiled
        /// process of that id, or null. Processes with no Info are skipped.
        /// </summary>
        public ProfilerMainPresenter FindPresenterByProcessId(int processId)
        {
            IProfilerMainPresenter[] presenters = GetAllPresenters();
            foreach (ProfilerMainPresenter presenter in presenters)
            {
                ActiveSession session = presenter.Session as ActiveSession;
                if (session != null && session.State == ActiveSessionState.Running)
                {
                    foreach (ProfiledProcess process in session.GetProfiledProcesses())
                    {
                        ProcessInfo info = process.Info;
                        if (info != null && info.Id == processId)
                            return presenter;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For a StartupSolutionTarget project, the passed presenter is not used:
        /// StartProjectsAsync gets null, so a new window is created, and the mode is always
        /// StartWithoutDebugging. Faults are observed through HandleException.
        /// </summary>
        public override void LaunchFromProject(ProfilerProject project, IProfilerMainPresenter presenter)
        {
            if (project != null && project.StartInfo.ProfilingType == ProfilingType.StartupSolutionTarget)
            {
                var startInfo = new SessionStartSettings { Project = project, LoadSymbols = (project.Settings.LoadSymbols != SymbolLoad.Never) };
                var _ = StartProjectsAsync(VsService.GetStartupProjects(), true, null, startInfo, ProjectStartMode.StartWithoutDebugging);
                TaskObserver.Observe(_, HandleException);
            }
            else
                base.LaunchFromProject(project, presenter);
        }

        /// <summary>
        /// The four window handlers are removed, the window manager is disposed, and the base
        /// shutdown runs last. OutOfProcApp receives this method as its shutdown callback.
        /// </summary>
        protected override void Shutdown()
        {
            if (WindowManager != null)
            {
                WindowManager.WindowActivated -= OnWindowActivated;
                WindowManager.WindowDeactivated -= OnNoWindowActive;
                WindowManager.WindowClosed -= OnWindowClosed;
                WindowManager.WindowClosing -= OnWindowClosing;

                WindowManager.Dispose();
            }

            base.Shutdown();
        }

        protected override void Init()
        {
            base.Init();
            InitCommands();
        }

        /// <summary>
        /// Dispatcher.CurrentDispatcher binds the invoker to the thread that calls this method. The
        /// host is created with this application, the invoker, the connection name and Shutdown as
        /// its callback. Its services are opened before the window manager and services are read
        /// from it. After this, window events drive the current-presenter tracking, and dialogs get
        /// their owner through the host.
        /// </summary>
        protected override void StartOutOfProcService()
        {
            mainThreadInvoker = new MainThreadInvoker(Dispatcher.CurrentDispatcher, outOfProcExceptionHandler);

            OutOfProcApp.CreateInstance(this, mainThreadInvoker, hostConnectionName, 0, Shutdown);

            outOfProcHost = OutOfProcApp.Instance;
            outOfProcHost.OpenServices();

            WindowManager = outOfProcHost.WindowManager;
            VsService = outOfProcHost.VsService;
            WindowHostService = outOfProcHost.WindowHostService;

            WindowManager.WindowActivated += OnWindowActivated;
            WindowManager.WindowDeactivated += OnNoWindowActive;
            WindowManager.WindowClosed += OnWindowClosed;
            WindowManager.WindowClosing += OnWindowClosing;

            decompilerService = new OutOfProcDecompilerService(outOfProcHost);

            GaltaVan.Services.DialogServices.InitDialogOwnerService(new OutOfProcDialogOwnerService(outOfProcHost, mainThreadInvoker));
        }

        protected override void BeginBlockingOperation()
        {
            // The null-conditional calls make both methods do nothing before
            // StartOutOfProcService. CreateSessionPresenterAsync pairs them in try/finally.
            mainThreadInvoker?.CreateNonblockingScope();
        }

        protected override void EndBlockingOperation()
        {
            mainThreadInvoker?.EndNonblockingScope();
        }

        /// <summary>
        /// A presenter without a host window may always open the file. Otherwise the host must
        /// accept the file name as the window caption; a refusal shows a warning and blocks the
        /// open.
        /// </summary>
        protected override async Task<bool> AllowOpenSessionAsync(ProfilerMainPresenter presenter, string fileName)
        {
            OutOfProcWindow editorPresentation = WindowManager.FindWindowByData(presenter);
            if (editorPresentation != null)
            {
                if (!await editorPresentation.TrySetCaptionAsync(fileName, true))
                {
                    MessageBoxService.ShowMessage("Cannot open session file. File may be open in another document window.",
                        "Open session file", MessageButton.OK, MessageIcon.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lookup order: a suggested presenter, then the current presenter, then the presenter
        /// profiling the process the debugger is on, where pid 0 means none. A suggested presenter
        /// is only cast, with no fallback if it is another IProfilerMainPresenter type. Example: no
        /// suggestion, no current presenter, and a debugger on process 4321 that a running session
        /// profiles give that session's presenter.
        /// </summary>
        protected override ProfilerMainPresenter FindActivePresenter(IProfilerMainPresenter suggestedPresenter)
        {
            if (suggestedPresenter != null)
            {
                return suggestedPresenter as ProfilerMainPresenter;
            }

            if (currentPresenter != null)
                return currentPresenter;


            int pid = VsService.GetCurrentDbgProcessId();
            if (pid != 0)
            {
                return FindPresenterByProcessId(pid);
            }

            return null;
        }

        public override void ResetLayout()
        {
            base.ResetLayout();
        }

        public override void ShowProjectsWindow()
        {
            try {
                // Failures opening the tool window are handled with Default and are not rethrown.
                this.WindowHostService.ShowToolWindow("ProjectsToolWindow");
            }
            catch (Exception ex)
            {
                exceptionHandler.HandleException(ex, UnexpectedExceptionAction.Default);
            }
        }

        public override void UpdateUI()
        {
            try
            {
                VsService.UpdateUI();
            }
            catch (Exception ex)
            {
                // Unlike ShowProjectsWindow, an exception the handler does not accept is rethrown
                // with its stack kept.
                if (!exceptionHandler.HandleException(ex, UnexpectedExceptionAction.Default))
                    throw;
            }
        }

        /// <summary>
        /// The two solution types are checked through the main-thread invoker against the host:
        /// false while building, otherwise true only with at least one startup project. For a null
        /// array, projects?.Length &gt; 0 is false, since a lifted comparison with null gives
        /// false. A null invoker result also counts as false. Example: 0 projects give false and 2
        /// give true.
        /// </summary>
        public override bool CanStartProfiling(IProfilerMainPresenter presenter, ProfilingType profilingType)
        {
            if (profilingType == ProfilingType.TestRunner ||
                profilingType == ProfilingType.StartupSolutionTarget)
            {
                log.Info("Begin  CanStartProfiling");
                try
                {
                    var result = mainThreadInvoker.InvokeStructRes(VsService, s =>
                    {
                        log.Info("Begin reentrant CanStartProfiling");
                        try
                        {
                            bool isBuilding = s.GetIsBuilding();
                            log.Info($"IsBuilding;: {isBuilding}");
                            if (!isBuilding)
                            {
                                var projects = s.GetStartupProjects();
                                log.Info($"Projects count: {projects?.Length}");
                                return projects?.Length > 0;
                            }
                            else
                                return false;
                        }
                        finally
                        {
                            log.Info("End reentrant CanStartProfiling");
                        }
                    });

                    return result ?? false;
                }
                finally
                {
                    log.Info("End CanStartProfiling");
                }
            }
            else
                return base.CanStartProfiling(presenter, profilingType);
        }

        /// <summary>
        /// A snapshot is taken only when the primary session is a running ActiveSession and no
        /// comparison change is in progress. If the debugger holds a profiled process at a break,
        /// collection uses PauseTargetForDebugging; otherwise the base path runs.
        /// </summary>
        public override void CollectPeakSnapshot(IProfilerMainPresenter presenter)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            ProfilerMainPresenter basePresenter = FindActivePresenter(presenter);
#pragma warning restore CS0618 // Type or member is obsolete
            if (basePresenter == null)
                return;

            ActiveSession session = basePresenter.Comparison.PrimarySession as ActiveSession;
            if (session == null || session.State != ActiveSessionState.Running || basePresenter.Comparison.IsModifying)
                return;

            var shouldPauseDebug = ShouldPauseDebug(session);
            if (shouldPauseDebug)
                CollectPeakSnapshotImpl(basePresenter, ProfilerTaskBehaviour.PauseTargetForDebugging);
            else
                base.CollectPeakSnapshot(basePresenter);
        }

        /// <summary>
        /// Gets whether the target process is halted in the debugger at a breakpoint.
        /// </summary>
        /// <returns>Returns true, if the target process is halted in the debugger, otherwise false.</returns>
        private bool ShouldPauseDebug(ActiveSession session)
        {
            bool hasPaused = false;
            // Profiled processes are checked only when the host reports a debugger break. The
            // first process that the host reports as debugged ends the search.
            if (VsService.GetIsStoppedAtDbgBreak())
            {
                foreach (ProfiledProcess pid in session.GetProfiledProcesses())
                {
                    ProcessInfo process = pid.Info;
                    if (process != null)
                    {
                        if (VsService.IsDebuggingProcess(process.Id))
                        {
                            hasPaused = true; // Found a paused target.
                            break;
                        }
                    }
                }
            }
            return hasPaused;
        }

        /// <summary>
        /// Rejections return an already completed Task&lt;bool&gt; holding false, typed as Task.
        /// The halted-debugger branch calls CollectSnapshotImplAsync directly.
        /// </summary>
        public override Task CollectSnapshotAsync(IProfilerMainPresenter presenter, string name, ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            ProfilerMainPresenter basePresenter = FindActivePresenter(presenter);
#pragma warning restore CS0618 // Type or member is obsolete
            if (basePresenter == null)
                return Task.FromResult<bool>(false);

            ActiveSession session = basePresenter.Comparison.PrimarySession as ActiveSession;
            if (session == null || session.State != ActiveSessionState.Running || basePresenter.Comparison.IsModifying)
                return Task.FromResult<bool>(false);

            var shouldPauseDebug = ShouldPauseDebug(session);
            if (shouldPauseDebug)
            {
                // While a debugged target is halted, a MemoryAllocations request is downgraded to
                // GcHandleAlloc and collected with ProfilerTaskBehaviour.Normal. Other collection
                // kinds pass through unchanged.
                if (snapshotCollection == SnapshotCollection.FullGC)
                    snapshotCollection = SnapshotCollection.DebugSnapshot;

                return CollectSnapshotImplAsync(basePresenter, name, snapshotProcesses, snapshotCollection, ProfilerTaskBehaviour.Normal);
            }
            else
                return base.CollectSnapshotAsync(basePresenter, name, snapshotProcesses, snapshotCollection);
        }

        public override async Task StartProfilerAsync(IProfilerMainPresenter presenter, IEnumerable<ProfileProcessStartInfo> processStartInfos,
            RemoteAgentConnectionInfo agentConnectionInfo, RemoteProfilingCredentials credentials,
            SessionStartSettings startInfo)
        {
            // If profiling Visual Studio or MSTest, only start profilning the Visual Studio process.
            ProfilingType? vsProfilingType = null;
            // Any entry that follows a Visual Studio or MSTest entry throws, because the check
            // runs at the top of the next iteration. When such an entry is found, only its type is
            // kept. StartSolutionTargetAsync then rebuilds the start infos from the host's startup projects instead of
            // using processStartInfos.
            foreach (ProfileProcessStartInfo pi in processStartInfos)
            {
                if (vsProfilingType != null)
                    throw new InvalidOperationException("Can only specify a single process when profiling Visual Studio target.");

                if (pi.ProfilingType == ProfilingType.TestRunner ||
                    pi.ProfilingType == ProfilingType.StartupSolutionTarget)
                {
                    vsProfilingType = pi.ProfilingType;
                }
            }

            // Example: [Application] goes to the base; [StartupSolutionTarget] goes to
            // StartSolutionTargetAsync. [Application, TestRunner] does not throw but starts only
            // the solution target, dropping the Application entry, while [TestRunner, Application]
            // throws. On this route agentConnectionInfo and credentials are not forwarded, and the
            // mode is StartWithoutDebugging.
            if (vsProfilingType != null)
            {
                await StartSolutionTargetAsync(presenter, vsProfilingType.Value, startInfo, ProjectStartMode.StartWithoutDebugging);
            }
            else
            {
                await BaseStartProfilerAsync(presenter, processStartInfos, agentConnectionInfo, credentials, startInfo);
            }
        }

        /// <summary>
        /// The window is created, its host awaited and the content built, all inside a
        /// blocking-operation scope that ends in finally. Cancellation is checked only after the
        /// window and its host have been created, and then throws OperationCanceledException.
        /// </summary>
        public override async Task<IProfilerMainPresenter> CreateSessionPresenterAsync(CancellationToken cancellationToken)
        {
            using (Logger.LogScope(log, "CreateSessionPresenterAsync"))
            {
                BeginBlockingOperation();
                try
                {
                    var editorPresentation = WindowManager.CreateWindow();
                    await WindowHostService.CreateEditorWindowHostAsync(editorPresentation.Id, "ProfilerSession", true);
                    cancellationToken.ThrowIfCancellationRequested();
                    return (ProfilerMainPresenter)WindowManager.CreateWindowContent(editorPresentation, "ProfilerSession");
                }
                finally
                {
                    EndBlockingOperation();
                }
            }
        }


        public override IProfilerMainPresenter CreateView()
        {
            return CreatePresenter(true);
        }

        /// <summary>
        /// Used by the host-facing process starters and the main-thread invoker. Host faults are
        /// rethrown as ProfilerException instead of being reported through the return value.
        /// FaultException&lt;OutOfProcFault&gt; is tested first, using the detail's message,
        /// because it is also a FaultException. Anything else is logged by the base.
        /// </summary>
        private class OutOfProcExceptionHandler : LoggingExceptionHandler
        {
            internal OutOfProcExceptionHandler(ILogger logger)
                : base(logger)
            {
            }

            public override bool HandleException(Exception e, UnexpectedExceptionAction unexpectedExceptionAction)
            {
                if (e is FaultException<OutOfProcFault> outOfProcFault)
                    throw new ProfilerException(outOfProcFault.Detail.Message);

                if (e is FaultException fault)
                    throw new ProfilerException(fault.Message);

                return base.HandleException(e, unexpectedExceptionAction);
            }
        }
	}
}
