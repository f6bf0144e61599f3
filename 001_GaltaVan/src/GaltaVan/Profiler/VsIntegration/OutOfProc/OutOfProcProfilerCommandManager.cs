using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using GaltaVan.Mvvm;
using GaltaVan.Util;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Maps Visual Studio command ids to the profiler's commands. Visual Studio sends this process
    /// only the command set of its package, so the id alone picks the command. A handler of a
    /// window routes WPF routed commands to that window's input element; the main handler (no
    /// window) executes its commands directly. Before a command executes, the initialization
    /// callback, when there is one, must succeed.
    /// </summary>
    /// <remarks>The window elements are typed object so that the main handler, which has none,
    /// loads where WPF's PresentationCore is missing.</remarks>
    public class OutOfProcProfilerCommandManager : OutOfProcCommandHandler
    {
        private readonly Dictionary<int, ICommand> commands = new Dictionary<int, ICommand>();
        private readonly EltenorRibbonTabs ribbonTabs;
        private readonly object rootElement;
        private readonly object inputRedirection;
        private readonly OutOfProcWindowId windowId;
        private readonly IOutOfProcWindowHostService hostService;
        private readonly Func<bool> initialize;

        public OutOfProcProfilerCommandManager( EltenorRibbonTabs ribbonTabs, object rootElement, object inputRedirection,
            OutOfProcWindowId windowId, IOutOfProcWindowHostService hostService, Func<bool> initialize )
        {
            this.ribbonTabs = ribbonTabs;
            this.rootElement = rootElement;
            this.inputRedirection = inputRedirection;
            this.windowId = windowId;
            this.hostService = hostService;
            this.initialize = initialize;
        }

        /// <summary>
        /// A command of a command-data object also gives the host its text, visibility and
        /// checked state. An id mapped again takes the new command.
        /// </summary>
        protected void NewCommand( int commandId, ICommand command )
        {
            this.commands[commandId] = command;
        }

        public override bool IsCommandEnabled( CommandID commandId )
        {
            return this.commands.ContainsKey( commandId.ID );
        }

        /// <summary>
        /// A refused initialization (e.g. the licence check) leaves the command unexecuted.
        /// </summary>
        public override Task ExecuteCommandAsync( CommandID commandId )
        {
            ICommand command;
            if( this.commands.TryGetValue( commandId.ID, out command ) )
            {
                if( this.initialize == null || this.initialize() )
                {
                    if( this.CommandTarget != null )
                    {
                        ExecuteRouted( command, this.CommandTarget );
                    }
                    else if( command.CanExecute( null ) )
                    {
                        command.Execute( null );
                    }
                }
            }

            return Task.FromResult( true );
        }

        public override bool? TryGetNewCommandData( CommandID commandId, out NewCommandData commandData )
        {
            commandData = null;
            ICommand command;
            if( !this.commands.TryGetValue( commandId.ID, out command ) )
                return null;

            commandData = command as NewCommandData;
            if( this.CommandTarget != null )
                return CanExecuteRouted( command, this.CommandTarget );

            return command.CanExecute( null );
        }

        /// <summary>
        /// The element routed commands go to: the input redirection, else the root element.
        /// </summary>
        private object CommandTarget
        {
            get { return this.inputRedirection ?? this.rootElement; }
        }

        private static RoutedCommand GetRoutedCommand( ICommand command )
        {
            var viewCommand = command as GaltaVan.Mvvm.Commands.ProfilerCommands.ViewCommand;
            return viewCommand != null ? viewCommand.RoutedCommand : command as RoutedCommand;
        }

        private static bool CanExecuteRouted( ICommand command, object target )
        {
            RoutedCommand routedCommand = GetRoutedCommand( command );
            if( routedCommand != null )
                return routedCommand.CanExecute( null, (IInputElement)target );

            return command.CanExecute( null );
        }

        private static void ExecuteRouted( ICommand command, object target )
        {
            RoutedCommand routedCommand = GetRoutedCommand( command );
            if( routedCommand != null )
            {
                if( routedCommand.CanExecute( null, (IInputElement)target ) )
                    routedCommand.Execute( null, (IInputElement)target );
            }
            else if( command.CanExecute( null ) )
            {
                command.Execute( null );
            }
        }
    }
}
