using System;
using System.IO;

using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Presenters;

namespace GaltaVan.Profiler.Settings
{
    /// <summary>
    /// The presenter of a profiler project document: the project whose settings it edits (with the
    /// session files, remote profiling and real-time series of the application at hand), and whether
    /// the project has unsaved changes.
    /// </summary>
    public class SettingsEditorPresenter : ScreenPresenter
    {
        private readonly ISessionFileManager sessionFileManager;
        private readonly GaltaVan.Profiler.Remote.Client.RemoteProfilingManager remoteProfilingManager;
        private readonly GaltaVan.Profiler.RealTime.RealTimeSeriesFactoryManager seriesFactoryManager;
        private readonly SettingsEditorViewModel viewModel = new SettingsEditorViewModel();
        private ProfilerProject project;

        public SettingsEditorPresenter(ISessionFileManager sessionFileManager, GaltaVan.Profiler.Remote.Client.RemoteProfilingManager remoteProfilingManager, GaltaVan.Profiler.RealTime.RealTimeSeriesFactoryManager seriesFactoryManager)
        {
            this.sessionFileManager = sessionFileManager;
            this.remoteProfilingManager = remoteProfilingManager;
            this.seriesFactoryManager = seriesFactoryManager;
        }

        /// <summary>
        /// Raised when the project becomes dirty.
        /// </summary>
        public event EventHandler ModifiedChanged;

        public SettingsEditorViewModel ViewModel
        {
            get { return this.viewModel; }
        }

        /// <summary>
        /// The project edited; null while none is.
        /// </summary>
        public ProfilerProject Project
        {
            get { return this.project; }
        }

        public bool IsModified
        {
            get { return this.project != null && this.project.IsDirty; }
        }
    }

    /// <summary>
    /// What a project document shows: its caption.
    /// </summary>
    public class SettingsEditorViewModel : ViewModelBase
    {
        private string caption;

        public string Caption
        {
            get { return this.caption; }
            set { this.SetProperty(ref this.caption, value); }
        }
    }
}
