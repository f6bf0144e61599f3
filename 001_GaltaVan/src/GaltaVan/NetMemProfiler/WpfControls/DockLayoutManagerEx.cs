using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

using DevExpress.Xpf.Docking;

namespace GaltaVan.NetMemProfiler.WpfControls
{
    /// <summary>
    /// A dock layout manager that keeps its layout: a named one restores it from the profiler's
    /// local folder when it is loaded, and <see cref="SaveAllLayouts"/> saves the layouts of all that
    /// are loaded (file &lt;Name&gt;.DockLayout.xml).
    /// </summary>
    public class DockLayoutManagerEx : DockLayoutManager
    {
        private static readonly GaltaVan.Diagnostics.ILogger Log = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(DockLayoutManagerEx).FullName);
        private static readonly List<DockLayoutManagerEx> LoadedManagers = new List<DockLayoutManagerEx>();

        public DockLayoutManagerEx()
        {
            this.Loaded += this.OnLoaded;
            this.Unloaded += (s, e) => LoadedManagers.Remove(this);
        }

        public static void SaveAllLayouts()
        {
            // The loop runs over a copy. A failure on one manager is logged, and the others are
            // still saved.
            foreach (DockLayoutManagerEx manager in LoadedManagers.ToArray())
            {
                try
                {
                    string path = manager.LayoutPath;
                    if (path != null)
                    {
                        // The local folder may not exist yet on the first save.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        manager.SaveLayoutToXml(path);
                    }
                }
                catch (Exception ex) when (!GaltaVan.Diagnostics.ExceptionManager.IsFatalException(ex))
                {
                    Log.Warn("Failed to save the dock layout of " + manager.Name, ex);
                }
            }
        }

        private string LayoutPath
        {
            get
            {
                // A manager with no name has no path, so its layout is neither saved nor restored.
                return string.IsNullOrEmpty(this.Name) ? null : Path.Combine(GaltaVan.Profiler.ProfilerFolders.LocalProfilerFolder, this.Name + ".DockLayout.xml");
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded may fire again while the manager is still in the list. This check keeps one
            // entry per manager and stops the layout from being restored twice.
            if (LoadedManagers.Contains(this))
            {
                return;
            }
            LoadedManagers.Add(this);
            try
            {
                string path = this.LayoutPath;
                if (path != null && File.Exists(path))
                {
                    this.RestoreLayoutFromXml(path);
                }
            }
            catch (Exception ex) when (!GaltaVan.Diagnostics.ExceptionManager.IsFatalException(ex))
            {
                Log.Warn("Failed to restore the dock layout of " + this.Name, ex);
            }
        }
    }
}
