/*
 * Hosts the profiler main view inside a dock layout and keeps its theme in step with the
 * application theme. The saved dock layout is restored on the first Loaded event and saved again
 * when Disconnect is called. Dispose detaches the control from the static theme-changed event.
 */
using GaltaVan.Diagnostics;
using GaltaVan.IO;
using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Windows;

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Interaction logic for EditorWpfControl.xaml
    /// </summary>
    public partial class EditorWpfControl : UserControl, IDisposable
    {
        public EditorWpfControl()
        {
            InitializeComponent();
            // The theme is applied now and reapplied on each application theme change; this
            // subscription is to a static event and is removed in Dispose.
            DevExpress.Xpf.Core.ThemeManager.ApplicationThemeChanged += ThemeManager_ApplicationThemeChanged;
            DevExpress.Xpf.Core.ThemeManager.SetThemeName(this,
                DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName);
            Loaded += EditorWpfControl_Loaded;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        private void ThemeManager_ApplicationThemeChanged(DependencyObject sender, DevExpress.Xpf.Core.ThemeChangedRoutedEventArgs e)
        {
            DevExpress.Xpf.Core.ThemeManager.SetThemeName(this,
                DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName);
        }

        private void EditorWpfControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the layout restore only on the first Loaded, since WPF raises
            // Loaded again whenever the control is reattached to the tree.
            Loaded -= EditorWpfControl_Loaded;
            LoadDockLayout();
        }

        internal void Disconnect()
        {
            SaveDockLayout();
        }

        internal GaltaVan.NetMemProfiler.Views.ProfilerMainViewControl MainViewControl => this.mainViewControl1;

        /// <summary>
        /// Uses the first search folder that holds the layout file. After restoring, the config
        /// panel is fixed in place with no caption or padding, and the log panel cannot be dragged,
        /// floated, maximized, minimized or renamed. A non-fatal error moves on to the next folder,
        /// and when no file is found the XAML layout stays.
        /// </summary>
        private void LoadDockLayout()
        {
            var dirs = ProfilerFolders.LocalSearchPaths;
            foreach (var dir in dirs)
            {
                try
                {
                    var layoutPath = Path.Combine(dir, "DevEnvDockWindowsLayout2.xml");
                    if (File.Exists(layoutPath))
                    {
                        this.dockManager.RestoreLayoutFromXml(layoutPath);
                        this.configLayoutPanel.AllowDrag = false;
                        this.configLayoutPanel.AllowFloat = false;
                        this.configLayoutPanel.AllowMaximize = false;
                        this.configLayoutPanel.AllowMinimize = false;
                        this.configLayoutPanel.AllowRename = false;
                        this.configLayoutPanel.AllowHide = false;
                        this.configLayoutPanel.ShowCaption = false;
                        this.configLayoutPanel.Padding = new Thickness(0);
                        this.logLayoutPanel.AllowDrag = false;
                        this.logLayoutPanel.AllowFloat = false;
                        this.logLayoutPanel.AllowMaximize = false;
                        this.logLayoutPanel.AllowMinimize = false;
                        this.logLayoutPanel.AllowRename = false;
                        this.logLayoutPanel.Padding = new Thickness(0);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                    {
                        throw;
                    }

                    // Ignore and try the next folder
                }
            }
        }

        /// <summary>
        /// Saves only to the local profiler folder and skips the dock layout when path validation
        /// returns empty or saving fails; the grid and dock layout managers' own layouts are saved
        /// in every case.
        /// </summary>
        private void SaveDockLayout()
        {
            var layoutPath = Path.Combine(ProfilerFolders.LocalProfilerFolder,
                "DevEnvDockWindowsLayout2.xml");
            layoutPath = FileUtilities.ValidateFilePath(layoutPath, true);
            if (!string.IsNullOrEmpty(layoutPath))
            {
                try
                {
                    this.dockManager.SaveLayoutToXml(layoutPath);
                }
                catch (Exception)
                {
                    // Ignore layout save errors
                }
            }

            GaltaVan.NetMemProfiler.WpfControls.GridControlEx.SaveAllLayouts();
            GaltaVan.NetMemProfiler.WpfControls.DockLayoutManagerEx.SaveAllLayouts();
        }

        /// <summary>
        /// Without this, the static theme event keeps a reference to the control after it is no
        /// longer used.
        /// </summary>
        public void Dispose()
        {
            DevExpress.Xpf.Core.ThemeManager.ApplicationThemeChanged -= ThemeManager_ApplicationThemeChanged;
        }
    }
}
