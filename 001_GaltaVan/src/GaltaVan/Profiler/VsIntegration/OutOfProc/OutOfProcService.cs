using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Contains the main out-of-proc service methods.
    /// </summary>
    /// <remarks>This class is marked with ServiceBehavior so that multiple concurrent calls are allowed. syncContext 
    /// is used to ensure that all calls to ICommandService are done through the main thread of the out-of-proc deployment.</remarks>
    [ServiceBehavior( UseSynchronizationContext = false,
                      IncludeExceptionDetailInFaults = true,
                      ConcurrencyMode = ConcurrencyMode.Multiple,
                      InstanceContextMode = InstanceContextMode.Single )]
    internal class OutOfProcService : IOutOfProcService
    {
        /// <summary>
        /// One instance serves all clients, and calls may run concurrently on any thread. Each
        /// method therefore goes through syncContext.
        /// </summary>
        readonly IProfilerOutOfProcVsContext context;
        readonly EltenorOutOfProcWindowHost.IOutOfProcWindowManager windowDeployment;
        readonly IReentrantSyncContext syncContext;

        internal OutOfProcService( IProfilerOutOfProcVsContext context, IReentrantSyncContext syncContext )
        {
            this.context = context;
            this.syncContext = syncContext;
            this.windowDeployment = context.WindowDeployment;
        }

        /// <summary>
        /// Connects to the out-of-proc process.
        /// </summary>
        /// <param name="hostProcId">The ID for the process hosting this service and from which this process originates.</param>
        /// <remarks><para>Handle commands before the rest of the handshake is finished, but on the main thread to avoid any concurrency issues.</para></remarks>
        public void Connect( int hostProcId )
        {
            // Blocks the caller until the host connection is set up on the main thread.
            this.syncContext.Invoke( ()=>this.context.ConnectToHostProcess( hostProcId ) );
        }

        /// <summary>
        /// Initializes the profiler service asynchronously.
        /// </summary>
        /// <returns>A Task that should contain a boolean value indicating whether the initialization was successful.</returns>
        public Task<bool> InitializeProfilerServiceAsync()
        {
            // The task completes with the context's connect result once it has run on the main
            // thread.
            return this.syncContext.InvokeAsync( this.ConnectToProfilerService );
        }

        public void ShutDown()
        {
            this.syncContext.Invoke( this.context.ShutDown );  // Avoid running Shutdown on any of the worker threads
        }

        bool ConnectToProfilerService()
        {
            return this.context.ConnectToProfilerService();
        }

    }
}
