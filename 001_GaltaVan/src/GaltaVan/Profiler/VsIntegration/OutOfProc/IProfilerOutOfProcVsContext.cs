using System;

using EltenorOutOfProcWindowHost;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The host object the out-of-process services are built on: this process's windows, its
    /// main thread, the main command handler, the connection to Visual Studio and the shutdown.
    /// </summary>
    internal interface IProfilerOutOfProcVsContext
    {
        IOutOfProcWindowManager WindowDeployment { get; }

        IReentrantSyncContext SyncContext { get; }

        OutOfProcCommandHandler DefaultCommandHandler { get; }

        /// <summary>
        /// Null until the services have been opened.
        /// </summary>
        IOutOfProcVsService VisualStudioService { get; }

        /// <summary>
        /// The id of the Visual Studio process this process was started from; 0 until it has
        /// connected.
        /// </summary>
        int ProcessHostId { get; }

        IntPtr MainWindowHandle { get; }

        void ConnectToHostProcess( int hostProcId );

        bool ConnectToProfilerService();

        void ShutDown();
    }
}
