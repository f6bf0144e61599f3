using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace GaltaVan.NetMemProfiler.WpfControls
{
    /// <summary>
    /// A data grid that keeps its column layout (order, width, visibility, by header): a named one
    /// restores it from the profiler's local folder when it is loaded, and <see cref="SaveAllLayouts"/>
    /// saves the layouts of all that are loaded (file &lt;Name&gt;.GridLayout.xml).
    /// </summary>
    public class GridControlEx : DataGrid
    {
        private static readonly GaltaVan.Diagnostics.ILogger Log = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(GridControlEx).FullName);
        private static readonly List<GridControlEx> LoadedGrids = new List<GridControlEx>();

        public GridControlEx()
        {
            this.Loaded += this.OnLoaded;
            this.Unloaded += (s, e) => LoadedGrids.Remove(this);
        }

        public static void SaveAllLayouts()
        {
            foreach (GridControlEx grid in LoadedGrids.ToArray())
            {
                try
                {
                    string path = grid.LayoutPath;
                    if (path != null)
                    {
                        // Columns are keyed by their header text. On restore, every saved entry
                        // with a given header applies to the first column that has that header.
                        var layout = new XElement("GridLayout",
                            grid.Columns.Select(c => new XElement("Column",
                                new XAttribute("Header", Convert.ToString(c.Header)),
                                new XAttribute("DisplayIndex", c.DisplayIndex),
                                new XAttribute("Width", new DataGridLengthConverter().ConvertToInvariantString(c.Width)),
                                new XAttribute("Visibility", c.Visibility))));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        layout.Save(path);
                    }
                }
                catch (Exception ex) when (!GaltaVan.Diagnostics.ExceptionManager.IsFatalException(ex))
                {
                    Log.Warn("Failed to save the grid layout of " + grid.Name, ex);
                }
            }
        }

        private string LayoutPath
        {
            get
            {
                return string.IsNullOrEmpty(this.Name) ? null : Path.Combine(GaltaVan.Profiler.ProfilerFolders.LocalProfilerFolder, this.Name + ".GridLayout.xml");
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (LoadedGrids.Contains(this))
            {
                return;
            }
            LoadedGrids.Add(this);
            try
            {
                string path = this.LayoutPath;
                if (path == null || !File.Exists(path))
                {
                    return;
                }
                foreach (XElement saved in XElement.Load(path).Elements("Column"))
                {
                    // Saved entries with no matching column are skipped. Columns missing from the
                    // file keep their defaults.
                    DataGridColumn column = this.Columns.FirstOrDefault(c => Convert.ToString(c.Header) == (string)saved.Attribute("Header"));
                    if (column != null)
                    {
                        // A missing attribute or a bad value throws. That stops the restore of the
                        // remaining columns, and the failure is logged below.
                        column.Width = (DataGridLength)new DataGridLengthConverter().ConvertFromInvariantString((string)saved.Attribute("Width"));
                        column.Visibility = (Visibility)Enum.Parse(typeof(Visibility), (string)saved.Attribute("Visibility"));
                        int displayIndex = (int)saved.Attribute("DisplayIndex");
                        // An out-of-range index is ignored, for example 5 in a grid of 4 columns,
                        // because DisplayIndex must lie within 0 to Count-1.
                        if (displayIndex >= 0 && displayIndex < this.Columns.Count)
                        {
                            column.DisplayIndex = displayIndex;
                        }
                    }
                }
            }
            catch (Exception ex) when (!GaltaVan.Diagnostics.ExceptionManager.IsFatalException(ex))
            {
                Log.Warn("Failed to restore the grid layout of " + this.Name, ex);
            }
        }
    }
}
