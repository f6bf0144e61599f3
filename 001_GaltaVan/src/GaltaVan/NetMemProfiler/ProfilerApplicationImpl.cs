using System;
using System.Threading;

using DevExpress.Mvvm;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.ViewModels;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// The profiler application with a user interface: its view model, theme and the views it
	/// shows.
	/// </summary>
	public abstract class ProfilerApplicationImpl : ProfilerApplication
	{
		private ProfilerApplicationViewModel viewModel;
		private ProjectsPresenter projectsPresenter;

		public GaltaVan.Profiler.RealTime.RealTimeSeriesFactoryManager RealTimeSeriesFactoryManager { get; } = new GaltaVan.Profiler.RealTime.RealTimeSeriesFactoryManager();

		/// <summary>
		/// The presenter of the Projects tool window, created when first asked for.
		/// </summary>
		public ProjectsPresenter ProjectsPresenter
		{
			get { return projectsPresenter ?? (projectsPresenter = new ProjectsPresenter(this)); }
		}

		public event EventHandler ThemeChanged;

		public ProfilerApplicationViewModel ViewModel
		{
			get { return viewModel; }
		}

		/// <summary>
		/// Creates the view model; called once, by Init.
		/// </summary>
		protected virtual ProfilerApplicationViewModel CreateViewModel()
		{
			return new ProfilerApplicationViewModel();
		}

		/// <summary>
		/// Creates the view model with the application's commands.
		/// </summary>
		protected virtual void Init()
		{
			viewModel = CreateViewModel();
			viewModel.NewSessionCommand = new DelegateCommand(() => A.TaskObserver.Observe(CreateSessionPresenterAsync(CancellationToken.None), HandleException), () => CanCreateView);
			viewModel.ClearSessionCommand = new DelegateCommand(() => ((ProfilerMainPresenter)CurrentView).PrepareClose(false),
				() => CurrentView is ProfilerMainPresenter presenter && presenter.Session != null && !presenter.TaskScheduler.HasActiveTask);
			viewModel.ResetLayoutCommand = new DelegateCommand(ResetLayout, () => true);
			// The ignored issues and the options are edited in views of the analysis model and the
			// settings dialog, which this program does not have.
			viewModel.ShowIgnoredIssuesCommand = new DelegateCommand(() => { }, () => false);
			viewModel.OptionsCommand = new DelegateCommand(() => { }, () => false);
			viewModel.NewProjectCommand = new DelegateCommand(NewProject, () => true);
			viewModel.OpenProjectCommand = new DelegateCommand(() => OpenProject(DialogServices.ShowProjectFileDialog(false, null)), () => true);
			viewModel.SaveProjectCommand = new DelegateCommand(() => SaveProject(ActiveProject.ProjectFilePath ?? DialogServices.ShowProjectFileDialog(true, null)),
				() => ActiveProject != null);
			viewModel.SaveProjectAsCommand = new DelegateCommand(() => SaveProject(DialogServices.ShowProjectFileDialog(true, ActiveProject.ProjectFilePath)),
				() => ActiveProject != null);
			viewModel.ShowProjectsExplorer = new DelegateCommand(ShowProjectsWindow, () => true);
		}

		private GaltaVan.Profiler.IProcessStarterFactory processStarterFactory;

		/// <summary>
		/// Creates the process starters of the sessions started here.
		/// </summary>
		public GaltaVan.Profiler.IProcessStarterFactory ProcessStarterFactory
		{
			get { return processStarterFactory ?? (processStarterFactory = CreateProcessStarterFactory()); }
		}

		protected virtual GaltaVan.Profiler.IProcessStarterFactory CreateProcessStarterFactory()
		{
			return new GaltaVan.Profiler.StandardProcessStarterFactory();
		}

		public virtual event EventHandler CurrentViewChanged;

		/// <summary>
		/// The name of the theme the views are shown in.
		/// </summary>
		public virtual string Theme
		{
			get { return Preferences.Theme; }
		}

		protected void OnThemeChanged(EventArgs e)
		{
			ThemeChanged?.Invoke(this, e);
		}

		public ProfilerPreferences Preferences { get; } = new ProfilerPreferences();

		/// <summary>
		/// The view the main window shows; null where there is none.
		/// </summary>
		public abstract IProfilerMainPresenter PrimaryView { get; }

		public abstract IProfilerMainPresenter CreateView();

		public virtual bool CanCreateView
		{
			get { return false; }
		}

		public virtual bool CanShowSource
		{
			get { return false; }
		}

		public virtual bool IsVisualStudio
		{
			get { return false; }
		}

		public virtual GaltaVan.Profiler.Services.IDecompilerService DecompilerService
		{
			get { return null; }
		}

		public abstract void ShowSourceDocument(string documentName, int sourceLine);

		public abstract void ShowSource(string sourceCode, GaltaVan.Metadata.SyntaxLanguage language);

		/// <summary>
		/// The views here keep no layout of their own, so there is nothing to reset.
		/// </summary>
		public virtual void ResetLayout()
		{
		}

		public abstract void ShowProjectsWindow();

		public abstract void UpdateUI();

		protected virtual void BeginBlockingOperation()
		{
		}

		protected virtual void EndBlockingOperation()
		{
		}
	}
}
