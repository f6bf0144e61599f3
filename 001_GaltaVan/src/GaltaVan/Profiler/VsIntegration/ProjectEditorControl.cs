using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// The content of a profiler project document (its DataContext is the settings editor's view
    /// model): the caption above the settings view, which takes the keyboard input the commands of
    /// the document are redirected to.
    /// </summary>
    public class ProjectEditorControl : UserControl
    {
        private readonly ContentControl settingsView = new ContentControl { Focusable = true, IsTabStop = false };

        public ProjectEditorControl()
        {
            var caption = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(4) };
            caption.SetBinding(TextBlock.TextProperty, new Binding("Caption"));
            DockPanel.SetDock(caption, Dock.Top);

            var panel = new DockPanel();
            panel.Children.Add(caption);
            panel.Children.Add(this.settingsView);
            this.Content = panel;
        }

        internal ContentControl SettingsView
        {
            get { return this.settingsView; }
        }
    }
}
