using System.Windows;
using System.Windows.Input;

using GaltaVan.Profiler.Settings;
using GaltaVan.Util;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The command handler of a profiler project document, bound to the document's root element, the
    /// settings view its input is redirected to, and its window id. The project document maps no
    /// commands of its own.
    /// </summary>
    internal class ProjectCommandHandler : OutOfProcProfilerCommandManager
    {
        public ProjectCommandHandler(FrameworkElement rootElement, IInputElement inputRedirection, SettingsEditorViewModel vm,
            OutOfProcWindowId windowId, IOutOfProcWindowHostService outOfProcService)
            : base(EltenorRibbonTabs.Default, rootElement, inputRedirection, windowId, outOfProcService, null)
        {
        }
    }
}
