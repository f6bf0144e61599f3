using System;
using System.Windows.Input;

using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;

namespace GaltaVan.Mvvm.Commands
{
    /// <summary>
    /// The profiler's commands that the host's menus and toolbars name. The snapshot commands act
    /// on the application object and its current session view; the view commands (copy, column
    /// chooser, filters, peak reset) are routed to the focused element of a session view, which
    /// handles them through a CommandBinding of <see cref="ViewCommand.RoutedCommand"/>.
    /// </summary>
    public static class ProfilerCommands
    {
        public static readonly ICommand CollectSnapshot = new ApplicationCommand(
            app => app.CollectSnapshotAsync( app.CurrentView, null, null, SnapshotCollection.FullGC ) );

        public static readonly ICommand CollectGen0Snapshot = new ApplicationCommand(
            app => app.CollectSnapshotAsync( app.CurrentView, null, null, SnapshotCollection.Gen0GC ) );

        public static readonly ICommand CollectPeakSnapshot = new ApplicationCommand(
            app => app.CollectPeakSnapshot( app.CurrentView ) );

        public static readonly ICommand ResetPeakSnapshot = new ViewCommand( "ResetPeakSnapshot" );

        public static readonly ICommand CopyAll = new ViewCommand( "CopyAll" );

        public static readonly ICommand ColumnChooser = new ViewCommand( "ColumnChooser" );

        public static readonly ICommand ManageFilters = new ViewCommand( "ManageFilters" );

        /// <summary>
        /// Runs on ProfilerApplication.Current; it can execute while the current view's session
        /// is an active session that runs.
        /// </summary>
        private sealed class ApplicationCommand : ICommand
        {
            private readonly Action<ProfilerApplication> execute;

            internal ApplicationCommand( Action<ProfilerApplication> execute )
            {
                this.execute = execute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute( object parameter )
            {
                ProfilerApplication app = ProfilerApplication.Current;
                IProfilerMainPresenter presenter = app?.CurrentView;
                var session = presenter?.Session as ActiveSession;
                return session != null && session.State == ActiveSessionState.Running;
            }

            public void Execute( object parameter )
            {
                ProfilerApplication app = ProfilerApplication.Current;
                if( app != null )
                    this.execute( app );
            }
        }

        /// <summary>
        /// A command of a session view. Without a handling element in the focused view it can't
        /// execute.
        /// </summary>
        public sealed class ViewCommand : ICommand
        {
            private readonly string name;
            private object routedCommand;

            internal ViewCommand( string name )
            {
                this.name = name;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            /// <summary>
            /// The WPF routed command the view binds; made on first use.
            /// </summary>
            public RoutedCommand RoutedCommand
            {
                get
                {
                    if( this.routedCommand == null )
                        this.routedCommand = new RoutedUICommand( this.name, this.name, typeof( ProfilerCommands ) );

                    return (RoutedCommand)this.routedCommand;
                }
            }

            public bool CanExecute( object parameter )
            {
                return this.RoutedCommand.CanExecute( parameter, null );
            }

            public void Execute( object parameter )
            {
                this.RoutedCommand.Execute( parameter, null );
            }
        }
    }
}
