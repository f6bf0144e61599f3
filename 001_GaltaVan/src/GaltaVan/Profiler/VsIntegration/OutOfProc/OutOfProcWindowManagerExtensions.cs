using EltenorOutOfProcWindowHost;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Extension methods for the out-of-process window manager.
    /// </summary>
    public static class OutOfProcWindowManagerExtensions
    {
        /// <summary>
        /// Returns null when no window has this id or its content has not been set.
        /// </summary>
        internal static object GetWindowData(this IOutOfProcWindowManager manager, OutOfProcWindowId id)
        {
            return manager.FindWindow(id)?.WindowData;
        }
    }
}
