/*
 * Keeps a registry of OutOfProcWindow instances by id and builds the WPF content and presenters
 * that fill them. CreateWindow registers an empty window, and CreateWindowContent later fills it
 * according to a type name. The Find methods look windows up either by id or by the presenter
 * stored as window data. Activation and deactivation are raised as events and passed on to
 * ScreenPresenter window data, while closing raises events only. Caption, dirty-state and status
 * bar changes from presenters are pushed to the host service. The dictionary is guarded by
 * syncRoot, but events and host calls are made outside the lock.
 */
using GaltaVan.ComponentModel;
using GaltaVan.NetMemProfiler;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Threading;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EltenorOutOfProcWindowHost
{
    internal class OutOfProcWindowManager : IOutOfProcWindowManager, IDisposable
    {

        private static readonly GaltaVan.Diagnostics.ILogger Log = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(OutOfProcWindowManager).FullName);
        /// <summary>
        /// Keyed by the id generated in CreateWindow; entries are removed only through CloseWindow.
        /// </summary>
        private readonly Dictionary<OutOfProcWindowId, OutOfProcWindow> windows = new Dictionary<OutOfProcWindowId, OutOfProcWindow>();
        private object syncRoot = new object();

        private ProfilerApplicationImpl application;
        private IOutOfProcWindowHostService hostService;
        private OutOfProcServiceInvoker serviceInvoker;

        public OutOfProcWindowManager(ProfilerApplicationImpl application, IOutOfProcWindowHostService hostService, OutOfProcServiceInvoker serviceInvoker)
        {
            this.application = application;
            this.hostService = hostService;
            this.serviceInvoker = serviceInvoker;
        }

        public event OutOfProcWindowEventHandler WindowActivated;

        public event OutOfProcWindowEventHandler WindowClosed;

        public event OutOfProcWindowEventHandler WindowDeactivated;

        public event OutOfProcWindowCancelEventHandler WindowClosing;

        /// <summary>
        /// Compares window data by reference. The loop does not stop at a match, so the last
        /// matching window wins. Passing null can match windows whose content has not been set yet,
        /// because their WindowData is null. Nothing happens when no window matches.
        /// </summary>
        public void ActivateWindow(object windowData)
        {
            OutOfProcWindow window = null;
            lock (this.syncRoot)
            {
                foreach (KeyValuePair<OutOfProcWindowId, OutOfProcWindow> item in this.windows)
                {
                    if (item.Value.WindowData == windowData)
                    {
                        window = item.Value;
                    }
                }
            }
            if (window != null)
            {
                // Called after the lock is released, so the host call does not hold syncRoot.
                this.serviceInvoker.TryExecute(this.hostService, service => service.ActivateWindow(window.Id));
            }
        }

        public OutOfProcWindow CreateWindow()
        {
            lock (this.syncRoot)
            {
                // Each window gets a fresh id and starts without content, so GetHandleAsync on it
                // waits until SetContent runs, for example through CreateWindowContent.
                OutOfProcWindowId outOfProcWindowId = OutOfProcWindowId.NewId();
                OutOfProcWindow outOfProcWindow = new OutOfProcWindow(outOfProcWindowId, this.hostService, this.serviceInvoker);
                this.windows.Add(outOfProcWindowId, outOfProcWindow);
                return outOfProcWindow;
            }
        }

        public OutOfProcWindow FindWindow(OutOfProcWindowId id)
        {
            lock (this.syncRoot)
            {
                OutOfProcWindow outOfProcWindow = null;
                this.windows.TryGetValue(id, out outOfProcWindow);
                return outOfProcWindow;
            }
        }

        public OutOfProcWindow FindWindowByData(object windowData)
        {
            lock (this.syncRoot)
            {
                // Returns the first window whose data is the same object, or null. Unlike
                // ActivateWindow, this takes the first match.
                return this.windows.Values.FirstOrDefault(_ => _.WindowData == windowData);
            }
        }

        /// <summary>
        /// Returns the presenter, which also becomes the window's WindowData. An unknown windowType
        /// throws ArgumentException before anything is created.
        /// </summary>
        public object CreateWindowContent(OutOfProcWindow window, string windowType)
        {
            switch (windowType)
            {
                case "ProfilerSession":
                    {
                        GaltaVan.Profiler.VsIntegration.EditorWpfControl editorWpfControl = new GaltaVan.Profiler.VsIntegration.EditorWpfControl();


                        GaltaVan.Profiler.Memory.ProfilerComparison comparison = ((GaltaVan.Profiler.ProfilerApplicationCore)this.application).CreateComparison();
                        // The scheduler is created before the presenter. Its AsyncWaiter is
                        // attached later because the waiter needs the presenter's progress view
                        // model.
                        var profilerTaskScheduler = new ProfilerTaskScheduler(comparison.EventInvoker, null, false);
                        var presenter = new ProfilerMainPresenter(this.application, comparison, profilerTaskScheduler, this.application.DialogServices);

                        var asyncWaiterService = new GaltaVan.Mvvm.AsyncWaiterService(editorWpfControl);
                        asyncWaiterService.DialogServices = this.application.DialogServices;
                        asyncWaiterService.ProgressViewModel = presenter.ViewModel.MainProgress;

                        profilerTaskScheduler.AsyncWaiter = asyncWaiterService;

                        editorWpfControl.DataContext = presenter.ViewModel;
                        GaltaVan.Profiler.VsIntegration.VsProfilerWindowCommandsManager sessionCommandHandler = new GaltaVan.Profiler.VsIntegration.VsProfilerWindowCommandsManager(editorWpfControl, editorWpfControl.MainViewControl, presenter.ViewModel, window.Id, this.hostService);
                        window.SetContent(editorWpfControl, sessionCommandHandler, presenter);
                        // A window that was activated before its content existed had no presenter
                        // to activate, so the activation is replayed now.
                        if (window.IsActive)
                        {
                            this.OnWindowActivated(window);
                        }

                        // Status bar refresh requests are fire-and-forget; host failures are
                        // swallowed so they cannot break the presenter's event.
                        presenter.ActiveStatusMessageChanged += (s, e) =>
                        {
                            try
                            {
                                this.hostService.UpdateUI(window.Id, "StatusBar");
                            }
                            catch (Exception)
                            {
                            }
                        };

                        presenter.DocumentModel.PropertyChanged += (s, e) =>
                        {
                            if (e.IsPropertyChanged("Caption"))
                            {
                                var session = presenter.DocumentModel.SessionPresenter.Session;
                                var sessionFile = session?.SessionFile;

                                // A saved, non-temporary session file shows its path as a
                                // file-path caption. A new or temporary session shows the document
                                // model's caption text.
                                if (sessionFile != null && !sessionFile.IsTemporaryFile)
                                {
                                    window.SetCaption(sessionFile.FilePath, true);
                                }
                                else
                                {
                                    window.SetCaption(presenter.DocumentModel.Caption, false);
                                }
                            }
                        };

                        return presenter;
                    }
                case "ProfilerProject":
                    {
                        GaltaVan.Profiler.VsIntegration.ProjectEditorControl projectEditorControl = new GaltaVan.Profiler.VsIntegration.ProjectEditorControl();

                        GaltaVan.Profiler.Settings.SettingsEditorPresenter presenter = new GaltaVan.Profiler.Settings.SettingsEditorPresenter(((GaltaVan.Profiler.ProfilerApplicationCore)this.application).SessionFileManager, ((GaltaVan.Profiler.ProfilerApplicationCore)this.application).RemoteProfilingManager, this.application.RealTimeSeriesFactoryManager);

                        // The id is copied so that the dirty-state handler does not have to
                        // capture the window.
                        OutOfProcWindowId id = window.Id;
                        ProjectCommandHandler projectCommandHandler = new ProjectCommandHandler(projectEditorControl, projectEditorControl.SettingsView, presenter.ViewModel, id, this.hostService);
                        projectEditorControl.DataContext = presenter.ViewModel;
                        window.SetContent(projectEditorControl, projectCommandHandler, presenter);
                        if (window.IsActive)
                        {
                            this.OnWindowActivated(window);
                        }

                        presenter.ModifiedChanged += (s, e) =>
                        {
                            // Each change of modified state is forwarded to the host as the
                            // document's dirty flag.
                            this.hostService.NotifyDocumentDirty(id, presenter.IsModified);
                        };

                        presenter.ViewModel.PropertyChanged += (s, e) =>
                        {
                            if (e.IsPropertyChanged("Caption"))
                            {
                                this.updateProjectCaption(window, presenter);
                            }
                        };

                        // Called once now, so the caption reflects the project before any Caption
                        // change arrives.
                        this.updateProjectCaption(window, presenter);
                        return presenter;
                    }
                case "ProjectsToolWindow":
                    {
                        var projectsToolWindow = new GaltaVan.Profiler.VsIntegration.ProjectsToolWindowControl();

                        // Uses the application's existing projects presenter rather than creating
                        // a new one. No command handler is attached, and no activation replay
                        // happens here.
                        var presenter = this.application.ProjectsPresenter;

                        projectsToolWindow.DataContext = presenter.ViewModel;
                        
                        window.SetContent(projectsToolWindow, null, presenter);
                        return presenter;
                    }
                default:
                    throw new ArgumentException("Unknown window type '" + windowType + "'.", "windowType");
            }
        }

        /// <summary>
        /// Only a non-empty project file path updates the caption. With no project or an empty
        /// path, the caption is left unchanged, and the view model's Caption value itself is never
        /// used.
        /// </summary>
        private void updateProjectCaption(OutOfProcWindow window, GaltaVan.Profiler.Settings.SettingsEditorPresenter presenter)
        {
            if (!string.IsNullOrEmpty(presenter.Project?.ProjectFilePath))
            {
                window.SetCaption(presenter.Project.ProjectFilePath, true);
            }
        }

        /// <summary>
        /// Handlers run before the presenter is activated; window data that is not a
        /// ScreenPresenter only raises the event.
        /// </summary>
        public void OnWindowActivated(OutOfProcWindow window)
        {
            this.WindowActivated?.Invoke(this, new OutOfProcWindowEventArgs(window));
            
            if (window.WindowData is ScreenPresenter screenPresenter)
            {
                screenPresenter.Activate();
            }
        }

        /// <summary>
        /// WindowClosed is raised only when the window was still registered, so closing twice
        /// raises it once. Close still runs every time, and on a second run it skips its disposal.
        /// </summary>
        public void CloseWindow(OutOfProcWindow window)
        {
            bool removed;
            lock (this.syncRoot)
            {
                removed = this.windows.Remove(window.Id);
            }
            if (removed)
            {
                this.WindowClosed?.Invoke(this, new OutOfProcWindowEventArgs(window));
            }
            window.Close();
        }

        /// <summary>
        /// Mirrors OnWindowActivated: the event is raised first, then ScreenPresenter.Deactivate is
        /// called.
        /// </summary>
        public void OnWindowDeactivated(OutOfProcWindow window)
        {
            this.WindowDeactivated?.Invoke(this, new OutOfProcWindowEventArgs(window));
            if (window.WindowData is ScreenPresenter screenPresenter)
            {
                screenPresenter.Deactivate();
            }
        }

        /// <summary>
        /// With no WindowClosing handlers, Cancel stays false and the window may close; any handler
        /// that sets Cancel vetoes the close. Nothing is removed here; CloseWindow does that.
        /// </summary>
        public bool CanCloseWindow(OutOfProcWindow window)
        {
            OutOfProcWindowCancelEventArgs closingEventArgs = new OutOfProcWindowCancelEventArgs(window);
            this.WindowClosing?.Invoke(this, closingEventArgs);
            return !closingEventArgs.Cancel;
        }

        public void Dispose()
        {
            // A snapshot is taken because CloseWindow removes entries from the dictionary while
            // the loop runs.
            OutOfProcWindow[] array = this.windows.Values.ToArray();
            foreach (OutOfProcWindow window in array)
            {
                try
                {
                    this.CloseWindow(window);
                }
                catch (Exception ex)
                {
                    // A window that fails to close is logged and skipped, so the remaining windows
                    // are still closed.
                    Log.Error("Failed to force window close in OutOfProcWindowManager.Dispose", ex);
                }
            }
        }
    }
}
