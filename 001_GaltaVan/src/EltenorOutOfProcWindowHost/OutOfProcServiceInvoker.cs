using System;
using System.ServiceModel;

namespace EltenorOutOfProcWindowHost
{
    /// <summary>
    /// Calls a service of the host process where the host may have gone away: a missing service or a
    /// failed connection (CommunicationException, TimeoutException) is logged and gives no result
    /// instead of an exception. Any other exception reaches the caller.
    /// </summary>
    internal class OutOfProcServiceInvoker
    {
        private static readonly GaltaVan.Diagnostics.ILogger Log = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(OutOfProcServiceInvoker).FullName);

        /// <summary>
        /// Returns the call's result, or null when the service is null or the call failed to reach it.
        /// </summary>
        public TResult? TryInvoke<TService, TResult>(TService service, Func<TService, TResult> call)
            where TService : class
            where TResult : struct
        {
            if (service == null)
            {
                return null;
            }
            try
            {
                return call(service);
            }
            catch (CommunicationException ex)
            {
                Log.Warn("Call to the host service failed", ex);
            }
            catch (TimeoutException ex)
            {
                Log.Warn("Call to the host service timed out", ex);
            }
            return null;
        }

        /// <summary>
        /// Runs the call unless the service is null; a call that fails to reach the service is only logged.
        /// </summary>
        public void TryExecute<TService>(TService service, Action<TService> call)
            where TService : class
        {
            this.TryInvoke(service, s =>
            {
                call(s);
                return true;
            });
        }
    }
}
