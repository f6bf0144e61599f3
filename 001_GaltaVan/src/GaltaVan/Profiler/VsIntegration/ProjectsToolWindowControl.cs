using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// The content of the Projects tool window (its DataContext is the projects view model): the
    /// active project's file and session name.
    /// </summary>
    public class ProjectsToolWindowControl : UserControl
    {
        public ProjectsToolWindowControl()
        {
            var projectFile = new TextBlock { Margin = new Thickness(4) };
            projectFile.SetBinding(TextBlock.TextProperty, new Binding("ActiveProject.ProjectFilePath"));
            var sessionName = new TextBlock { Margin = new Thickness(4, 0, 4, 4) };
            sessionName.SetBinding(TextBlock.TextProperty, new Binding("ActiveProject.SessionName"));

            var panel = new StackPanel();
            panel.Children.Add(projectFile);
            panel.Children.Add(sessionName);
            this.Content = panel;
        }
    }
}
