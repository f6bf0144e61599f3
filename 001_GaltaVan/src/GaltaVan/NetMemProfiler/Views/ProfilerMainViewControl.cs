using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler.Views
{
    /// <summary>
    /// The session view of a session window (its DataContext is the presenter's view model): the
    /// session file and state, the progress of the running operation, and the session's snapshots.
    /// Session and file events may come from other threads, so the view refreshes on its dispatcher.
    /// </summary>
    public class ProfilerMainViewControl : UserControl
    {
        private readonly TextBlock sessionText = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(4, 4, 4, 0) };
        private readonly TextBlock stateText = new TextBlock { Margin = new Thickness(4, 0, 4, 0) };
        private readonly TextBlock progressText = new TextBlock { Margin = new Thickness(4, 0, 4, 4) };
        private readonly ListView snapshotList = new ListView();

        private ProfilerMainViewModel viewModel;
        private ActiveSession activeSession;
        private SessionFileHeader sessionFile;

        public ProfilerMainViewControl()
        {
            // These paths bind against the DataContext, so they follow whichever view model is set
            // without any code here.
            this.progressText.SetBinding(TextBlock.TextProperty, new Binding("MainProgress.Message"));
            this.progressText.SetBinding(UIElement.VisibilityProperty, new Binding("MainProgress.IsActive") { Converter = new BooleanToVisibilityConverter() });

            var columns = new GridView();
            columns.Columns.Add(new GridViewColumn { Header = "#", DisplayMemberBinding = new Binding("SnapshotNo") });
            columns.Columns.Add(new GridViewColumn { Header = "Snapshot", DisplayMemberBinding = new Binding("Name") });
            columns.Columns.Add(new GridViewColumn { Header = "Time", DisplayMemberBinding = new Binding("SnapshotTime") });
            columns.Columns.Add(new GridViewColumn { Header = "Runtime", DisplayMemberBinding = new Binding("RuntimeOnSnapshot") });
            this.snapshotList.View = columns;

            var header = new StackPanel();
            header.Children.Add(this.sessionText);
            header.Children.Add(this.stateText);
            header.Children.Add(this.progressText);
            DockPanel.SetDock(header, Dock.Top);

            var panel = new DockPanel();
            panel.Children.Add(header);
            panel.Children.Add(this.snapshotList);
            this.Content = panel;

            this.DataContextChanged += this.OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unhooked first, so a replaced one no longer drives this view.
            if (this.viewModel != null)
            {
                this.viewModel.PropertyChanged -= this.OnViewModelPropertyChanged;
            }
            this.viewModel = e.NewValue as ProfilerMainViewModel;
            if (this.viewModel != null)
            {
                this.viewModel.PropertyChanged += this.OnViewModelPropertyChanged;
            }
            this.ShowSession();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty name means all properties changed, and that includes Session.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Session")
            {
                // ShowSession touches controls, so it is queued on the view's dispatcher.
                this.Dispatcher.BeginInvoke(new Action(this.ShowSession));
            }
        }

        /// <summary>
        /// Follows the view model's current session: its state changes and its snapshot list.
        /// </summary>
        private void ShowSession()
        {
            ProfilerSession session = this.viewModel?.Session;
            // The old handlers are removed before the new session is taken, so the view never
            // listens to two sessions. A session that is not an ActiveSession has only its file
            // watched.
            if (this.activeSession != null)
            {
                this.activeSession.StateChanged -= this.OnSessionChanged;
            }
            if (this.sessionFile != null)
            {
                this.sessionFile.SnapshotsChanged -= this.OnSessionChanged;
            }
            this.activeSession = session as ActiveSession;
            this.sessionFile = session?.SessionFile;
            if (this.activeSession != null)
            {
                this.activeSession.StateChanged += this.OnSessionChanged;
            }
            if (this.sessionFile != null)
            {
                this.sessionFile.SnapshotsChanged += this.OnSessionChanged;
            }
            this.Refresh();
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            // StateChanged and SnapshotsChanged share this handler, and both lead to a full
            // refresh.
            this.Dispatcher.BeginInvoke(new Action(this.Refresh));
        }

        private void Refresh()
        {
            // With no session every field is cleared, because each value is read through a
            // null-conditional.
            this.sessionText.Text = this.sessionFile?.DisplayName;
            this.sessionText.ToolTip = this.sessionFile?.FilePath;
            this.stateText.Text = this.activeSession?.State.ToString();
            this.snapshotList.ItemsSource = this.sessionFile?.GetSnapshots(false);
        }
    }
}
