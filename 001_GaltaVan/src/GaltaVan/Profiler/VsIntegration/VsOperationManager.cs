/*
 * Binds Visual Studio command ids to profiler commands and starts profiling sessions for Visual
 * Studio projects through an out-of-process VS service. VsProfilerCommandsManager registers
 * commands from the application view model and from ProfilerCommands by numeric id.
 * VsProfileProcessStarterFactory hands out VsProfileProcessStarter only for
 * EltenorProcessStartInfo. That starter asks the service to start the project and treats listed
 * native host processes as ordinary processes. It reports each connected process, with the
 * debugger launch action stored on its VsStartedProcess, to the custom starter when that starter
 * is an A.VsProcessStarter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

using GaltaVan.Diagnostics;
using GaltaVan.Mvvm;
using GaltaVan.Mvvm.Commands;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Utility;
using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Profiler.VsIntegration.OutOfProc.Server;
using GaltaVan.Threading;
using GaltaVan.Util;

namespace GaltaVan.Profiler.VsIntegration
{
    internal class VsProfilerCommandsManager : OutOfProcProfilerCommandManager
    {
        /// <summary>
        /// Set once in the constructor; ConfigureCommands reads all its view-model commands through
        /// this field's ViewModel.
        /// </summary>
        private readonly A.OutOfProcProfilerApplication profilerViewModel;

        /// <summary>
        /// The base call gets no root element or input redirection and an empty window id, and
        /// receives vm.DoInitialize as its final argument.
        /// </summary>
        public VsProfilerCommandsManager( A.OutOfProcProfilerApplication vm,
            IOutOfProcWindowHostService outOfProcService )
            : base( EltenorRibbonTabs.Default, null, null, OutOfProcWindowId.Empty,
                outOfProcService, vm.DoInitialize )
        {
            // Must be assigned before ConfigureCommands runs, because ConfigureCommands
            // dereferences this field.
            profilerViewModel = vm;
            ConfigureCommands();
        }

        private void ConfigureCommands()
        {
            // ViewModel is read once here and reused for every registration below.
            VsProfilerApplicationViewModel vm = profilerViewModel.ViewModel;

            // The uint entries go through the private overload and take ICommand objects; the
            // base.NewCommand entries pass int ids with the view model's command-data objects.
            NewCommand( 0x2006u, ProfilerCommands.CollectSnapshot );
            NewCommand( 0x2007u, ProfilerCommands.CollectGen0Snapshot );
            NewCommand( 0x2081u, ProfilerCommands.CollectPeakSnapshot );
            NewCommand( 0x2084u, vm.NewSessionCommand );
            NewCommand( 0x2201u, vm.ClearSessionCommand );

            base.NewCommand( 0x2000, vm.StartVsProjectCommandData );
            base.NewCommand( 0x2086, vm.DebugVsProjectCommandData );

            base.NewCommand( 0x2100, vm.StartSelectedVsProjectCommandData );
            base.NewCommand( 0x2087, vm.DebugSelectedVsProjectCommandData );

            base.NewCommand( 0x2101, vm.StartSelectedVsWebProjectCommandData );
            base.NewCommand( 0x2088, vm.DebugSelectedVsWebProjectCommandData );

            base.NewCommand( 0x2071, vm.StartProjectActiveCommandData );


            NewCommand( 0x2050u, ProfilerCommands.CopyAll );
            NewCommand( 0x2077u, ProfilerCommands.ColumnChooser );
            NewCommand( 0x2075u, vm.ResetLayoutCommand );
            NewCommand( 0x207Au, vm.ShowIgnoredIssuesCommand );
            NewCommand( 0x2099u, vm.OptionsCommand );
            NewCommand( 0x2002u, vm.StartExeCommand );
            NewCommand( 0x2003u, vm.StartAspNetCommand );
            NewCommand( 0x2004u, vm.StartServiceCommand );
            NewCommand( 0x2076u, vm.StartWpfAppCommand );
            base.NewCommand( 0x2200, vm.ProfileTestsCommandData );
            NewCommand( 0x2080u, vm.StartSilverlightCommand );
            NewCommand( 0x2091u, vm.StartWinStoreCommand );
            base.NewCommand( 0x2069, vm.AttachCommandData );
            base.NewCommand( 0x2074, vm.ImportDumpCommandData );
            NewCommand( 0x2066u, vm.OpenProjectCommand );
            NewCommand( 0x2065u, vm.NewProjectCommand );
            NewCommand( 0x2067u, vm.SaveProjectCommand );
            NewCommand( 0x2068u, vm.SaveProjectAsCommand );
            NewCommand( 0x2064u, vm.ShowProjectsExplorer );
        }

        /// <summary>
        /// Casts the unsigned id to the int the base method takes; every id registered here is far
        /// below int.MaxValue, so the value is kept, e.g. 0x2006u becomes 8198.
        /// </summary>
        private void NewCommand( uint commandId, ICommand command )
        {
            base.NewCommand( (int)commandId, command );
        }
    }

    /// <summary>
    /// Only EltenorProcessStartInfo gets the VS-aware starter. Every other start info falls back to the
    /// standard factory.
    /// </summary>
    class VsProfileProcessStarterFactory : StandardProcessStarterFactory
    {
        private A.OutOfProcApp hostRuntimeNetworkService;
        private IExceptionHandler exceptionHandler;

        internal VsProfileProcessStarterFactory(A.OutOfProcApp hostRuntimeNetworkService,
            IExceptionHandler exceptionHandler)
        {
            this.hostRuntimeNetworkService = hostRuntimeNetworkService;
            this.exceptionHandler = exceptionHandler;
        }

        /// <summary>
        /// The `as` cast yields null for any other start-info type and for a null startInfo, and
        /// both cases go to base.Create.
        /// </summary>
        public override ProcessStarter Create(ActiveSession session, ProfileProcessStartInfo startInfo)
        {
            var eltenorStartInfo = startInfo as EltenorProcessStartInfo;
            if(eltenorStartInfo!=null)
                return new VsProfileProcessStarter(session, hostRuntimeNetworkService, exceptionHandler, eltenorStartInfo);

            return base.Create(session, startInfo);
        }
    }

    class VsProfileProcessStarter : ProcessStarter
    {
        private static readonly ILogger Logger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.VsProfileProcessStarter");
        /// <summary>
        /// Names in both arrays are compared ordinal and case-insensitive with the process name;
        /// IsDotNetCore chooses which array applies.
        /// </summary>
        private static readonly string[] ExcludedDotNetCoreHostProcesses = new string[] { "iisexpresstray.exe" };
        private static readonly string[] OldExcludedDotNetCoreHostProcesses = new string[] { "iisexpresstray.exe" };

        private ActiveSession session;
        private A.OutOfProcApp hostRuntimeNetworkService;
        private IExceptionHandler exceptionHandler;
        private EltenorProcessStartInfo eltenorStartInfo;

        public VsProfileProcessStarter(ActiveSession session, 
            A.OutOfProcApp hostRuntimeNetworkService,
            IExceptionHandler exceptionHandler,
            EltenorProcessStartInfo eltenorStartInfo)
            :base(eltenorStartInfo)
        {
            this.session = session;
            this.hostRuntimeNetworkService = hostRuntimeNetworkService;
            this.eltenorStartInfo = eltenorStartInfo;
            this.exceptionHandler = exceptionHandler;
        }

        /// <summary>
        /// Only a NativeHostProcess result can change. A process named "IISExpressTray.exe" matches
        /// "iisexpresstray.exe" and becomes OtherProcess, while every other classification is
        /// returned as the base computed it.
        /// </summary>
        protected override ProcessClassification GetProcessClassification(GaltaVan.Diagnostics.ProcessInfo processInfo, GaltaVan.Diagnostics.ProcessInfo startedProcessInfo)
        {
            ProcessClassification classification = base.GetProcessClassification(processInfo, startedProcessInfo);
            if (classification == ProcessClassification.NativeHostProcess)
            {
                string process = processInfo.Name;

                string[] nativeHosts = this.eltenorStartInfo.IsDotNetCore ?
                    ExcludedDotNetCoreHostProcesses : OldExcludedDotNetCoreHostProcesses;

                foreach (string nh in nativeHosts)
                {
                    if (String.Equals(nh, process, StringComparison.OrdinalIgnoreCase))
                    {
                        return ProcessClassification.OtherProcess;
                    }
                }
            }

            return classification;
        }


        /// <summary>
        /// A missing app or VsService throws before the try block, so that error reaches the
        /// caller. Errors from StartProjectAsync are instead logged as warnings and swallowed, so
        /// the task still completes normally.
        /// </summary>
        protected override async Task StartProcessAsync(bool resourceTrackerEnabled, GaltaVan.Threading.OpInfoToken opInfo)
        {
            IOutOfProcVsService service = this.hostRuntimeNetworkService?.VsService;
            if (service == null)
                throw new InvalidOperationException("VsService not available (not connected or disconnected).");

            try
            {
                // There's normally no reason to wait for the operation to be completed, so we use ConfigureAwait(false) here.
                await service.StartProjectAsync(this.session.Id.ToString(), this.eltenorStartInfo.Project,
                    this.CustomStarter is A.VsProcessStarter, resourceTrackerEnabled).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                this.exceptionHandler.HandleException(x, UnexpectedExceptionAction.LogWarning);
            }
        }

        /// <summary>
        /// The base notification runs first. A started process that is not a VsStartedProcess is
        /// reported with DbgLaunchAction.None.
        /// </summary>
        protected override void NotifyProcessConnected(ProcessStarter.StartedProcess startedProcess, GaltaVan.Diagnostics.ProcessInfo process)
        {
            base.NotifyProcessConnected(startedProcess, process);

            if (this.CustomStarter is A.VsProcessStarter delayedStarter)
            {
                var vsStartedProcess = startedProcess as VsStartedProcess;
                delayedStarter.AddStartedProcess(new StartedProcessInfo()
                {
                    LaunchAction = vsStartedProcess?.DbgLaunchAction ?? DbgLaunchAction.None,
                    ProcessInfo = process.ToAppProcessInfo()
                });
            }

        }

        /// <summary>
        /// Forwards an already built StartedProcessInfo; it does nothing when the custom starter is
        /// not an A.VsProcessStarter.
        /// </summary>
        internal void NotifyProcessConnected(StartedProcessInfo connectedProcess)
        {
            if (this.CustomStarter is A.VsProcessStarter delayedStarter)
            {
                delayedStarter.AddStartedProcess(connectedProcess);
            }
        }

        /// <summary>
        /// The cast holds only because CreateStartedProcess returns a VsStartedProcess. The launch
        /// action is stored on the context's started process so the NotifyProcessConnected override
        /// can read it later.
        /// </summary>
        public StartProcessContext BeginStartProcess(bool delayed, DbgLaunchAction launchAction)
        {
            StartProcessContext context = this.BeginStartProcess(delayed);
            ((VsStartedProcess)context.StartedProcess).DbgLaunchAction = launchAction;
            return context;
        }

        /// <summary>
        /// Every started process this starter creates is a VsStartedProcess, which the cast in
        /// BeginStartProcess depends on.
        /// </summary>
        protected override StartedProcess CreateStartedProcess(bool expectProcessInfo)
        {
            return new VsStartedProcess(this, expectProcessInfo);
        }

        /// <summary>
        /// Adds a settable debugger launch action to the base started-process record.
        /// </summary>
        protected class VsStartedProcess : StartedProcess
        {
            private DbgLaunchAction dbgLaunchAction;

            protected internal VsStartedProcess(ProcessStarter starter, bool expectProcessInfo)
                : base(starter, expectProcessInfo)
            {
            }

            internal DbgLaunchAction DbgLaunchAction
            {
                get => this.dbgLaunchAction;
                set => this.dbgLaunchAction = value;
            }
        }
    }
}
