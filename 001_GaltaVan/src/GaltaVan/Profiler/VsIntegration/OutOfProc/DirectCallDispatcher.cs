using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Makes calls to the window host service of a host process from the main thread. The call runs on
    /// a worker thread while the main thread keeps serving the host's calls back into this process, so
    /// a host that calls back while answering does not deadlock. A host that is not connected, or
    /// that can't be reached, gives no result; the failure is logged.
    /// </summary>
    internal abstract class DirectCallDispatcher : SynchronizationContext
    {
        private static readonly GaltaVan.Diagnostics.ILogger Log = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(DirectCallDispatcher).FullName);

        private readonly Dictionary<int, IOutOfProcWindowHostService> hostServices = new Dictionary<int, IOutOfProcWindowHostService>();
        private readonly object syncRoot = new object();

        /// <summary>
        /// Sets the window host service of the host process with this id once it is connected; null
        /// removes it.
        /// </summary>
        internal void SetHostService(int processHostId, IOutOfProcWindowHostService hostService)
        {
            lock (this.syncRoot)
            {
                if (hostService != null)
                {
                    this.hostServices[processHostId] = hostService;
                }
                else
                {
                    this.hostServices.Remove(processHostId);
                }
            }
        }

        /// <summary>
        /// Runs the action on a worker thread and returns when it has ended, rethrowing its exception.
        /// </summary>
        internal abstract void InvokeOnWorkerThread(Action action);

        internal void TryActionCallWithHost(int processHostId, Action<IOutOfProcWindowHostService> call)
        {
            this.TryCallWithHost(processHostId, call);
        }

        internal TResult TryFuncCallWithHost<TResult>(int processHostId, Func<IOutOfProcWindowHostService, TResult> call)
            where TResult : class
        {
            TResult result = null;
            this.TryCallWithHost(processHostId, host => result = call(host));
            return result;
        }

        internal TResult? TryValueFuncCallWithHost<TResult>(int processHostId, Func<IOutOfProcWindowHostService, TResult> call)
            where TResult : struct
        {
            TResult? result = null;
            this.TryCallWithHost(processHostId, host => result = call(host));
            return result;
        }

        private void TryCallWithHost(int processHostId, Action<IOutOfProcWindowHostService> call)
        {
            IOutOfProcWindowHostService hostService;
            lock (this.syncRoot)
            {
                this.hostServices.TryGetValue(processHostId, out hostService);
            }
            if (hostService == null)
            {
                Log.Warn("No window host service for host process " + processHostId);
                return;
            }
            try
            {
                this.InvokeOnWorkerThread(() => call(hostService));
            }
            catch (CommunicationException ex)
            {
                Log.Warn("Call to the window host service failed", ex);
            }
            catch (TimeoutException ex)
            {
                Log.Warn("Call to the window host service timed out", ex);
            }
        }
    }
}
