using GaltaVan.Mvvm;

namespace GaltaVan.NetMemProfiler.Presenters
{
    /// <summary>
    /// The presenter of the Projects tool window: it shows the application's active project, taken
    /// again each time the window becomes active.
    /// </summary>
    public class ProjectsPresenter : ScreenPresenter
    {
        private readonly ProfilerApplication application;
        private readonly ProjectsViewModel viewModel = new ProjectsViewModel();

        public ProjectsPresenter(ProfilerApplication application)
        {
            this.application = application;
            this.viewModel.ActiveProject = application.ActiveProject;
        }

        public ProjectsViewModel ViewModel
        {
            get { return this.viewModel; }
        }

        public override void Activate()
        {
            base.Activate();
            this.viewModel.ActiveProject = this.application.ActiveProject;
        }
    }

    /// <summary>
    /// What the Projects tool window shows: the active project.
    /// </summary>
    public class ProjectsViewModel : ViewModelBase
    {
        private ProfilerProject activeProject;

        public ProfilerProject ActiveProject
        {
            get { return this.activeProject; }
            set { this.SetProperty(ref this.activeProject, value); }
        }
    }
}
