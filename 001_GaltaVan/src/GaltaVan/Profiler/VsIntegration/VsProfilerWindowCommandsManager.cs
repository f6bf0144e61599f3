/*
 * Registers view-model commands under numeric command ids for the profiler tool window.
 * VsProfilerWindowCommandsManager gets its own root element, input redirection and window id,
 * which it passes to the shared out-of-process command-manager base. Unlike
 * VsProfilerCommandsManager, it passes null where that class passes an initialization callback.
 */
using System.Windows;
using System.Windows.Input;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;
using GaltaVan.Mvvm.Commands;
using GaltaVan.Util;
using GaltaVan.Threading;


namespace GaltaVan.Profiler.VsIntegration
{
    /* We use the split VS commands because we have a separate command manager for
     * the Tool Window that uses another Ribbon control that the main window.
     * */
    internal class VsProfilerWindowCommandsManager : OutOfProcProfilerCommandManager
    {
        /// <summary>
        /// The view model is used only during construction; nothing keeps a reference to it
        /// afterwards.
        /// </summary>
        public VsProfilerWindowCommandsManager(FrameworkElement rootElement,
            IInputElement inputRedirection, ProfilerMainViewModel vm,
            OutOfProcWindowId windowId, IOutOfProcWindowHostService outOfProcService)
            : base(EltenorRibbonTabs.Default, rootElement, inputRedirection, windowId,
                outOfProcService, null)
        {
            this.ConfigureCommands(vm);
        }

        /// <summary>
        /// Ids are int literals passed directly to the base method; ICommand instances and
        /// command-data objects are registered side by side.
        /// </summary>
        private void ConfigureCommands(ProfilerMainViewModel vm)
        {
            NewCommand(0x2090, vm.OnlyDetectTrivialDuplicatesCommandData);
            NewCommand(0x2094, vm.AutoDetectAllDuplicatesCommandData);
            NewCommand(0x2093, vm.NoAutoDetectTrivialDuplicatesCommandData);
            NewCommand(0x2092, vm.DetectDuplicatesCommand);
            NewCommand(0x2063, vm.StartProfilerCommandData);
            NewCommand(0x2005, vm.StopProfilerCommandData);
            NewCommand(0x2108, vm.ManageSnapshotsCommand);
            NewCommand(0x200A, vm.ShowMemLeakCommandData);
            // Back and forward use WPF's built-in NavigationCommands routed commands rather than
            // view-model commands.
            NewCommand(0x2061, NavigationCommands.BrowseBack);
            NewCommand(0x2062, NavigationCommands.BrowseForward);
            // VsProfilerCommandsManager also registers id 0x2081 with this same command, but each
            // manager keeps its own registration.
            NewCommand(0x2081, ProfilerCommands.CollectPeakSnapshot);
            NewCommand(0x2082, ProfilerCommands.ResetPeakSnapshot);
            NewCommand(0x2083, vm.TrackPeakSnapshotCommandData);
            NewCommand(0x207B, vm.IgnoreFrameworkIssuesCommandData);
            NewCommand(0x2095, vm.OnlyNewIssuesCommandData);
            NewCommand(0x2085, ProfilerCommands.ManageFilters);
            NewCommand(0x2089, vm.CancelAnalysisCommandData);
            NewCommand(0x200F, vm.ShowPercentCommandData);
            NewCommand(0x200E, vm.ShowPerSecCommandData);
            NewCommand(0x2096, vm.ShowConditionalFormattingCommandData);
            NewCommand(0x2097, vm.UseTotalsConditionalFormattingCommandData);
        }

    }
}
