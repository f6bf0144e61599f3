using System.ComponentModel.Design;
using System.Threading.Tasks;

using GaltaVan.Mvvm;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Handles the Visual Studio commands of one window of this process (or, for the main
    /// handler, of no window). The command service calls it on the main thread.
    /// </summary>
    public abstract class OutOfProcCommandHandler
    {
        /// <summary>
        /// True when this handler has the command; the command service refuses the others.
        /// </summary>
        public abstract bool IsCommandEnabled( CommandID commandId );

        /// <summary>
        /// Executes the command if it can execute.
        /// </summary>
        public abstract Task ExecuteCommandAsync( CommandID commandId );

        /// <summary>
        /// Whether the command can execute, or null when this handler can't tell. commandData is
        /// the command's data (text, visibility, checked state) when it has any, otherwise null.
        /// </summary>
        public abstract bool? TryGetNewCommandData( CommandID commandId, out NewCommandData commandData );
    }
}
