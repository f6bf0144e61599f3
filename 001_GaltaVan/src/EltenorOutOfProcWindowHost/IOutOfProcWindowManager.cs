using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace EltenorOutOfProcWindowHost
{
    /// <summary>
    /// The window lookup of <see cref="OutOfProcWindowManager"/> that the out-of-process services use.
    /// </summary>
    internal interface IOutOfProcWindowManager
    {
        /// <summary>
        /// Returns null when no window has this id.
        /// </summary>
        OutOfProcWindow FindWindow(OutOfProcWindowId id);
    }
}
