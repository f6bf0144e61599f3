/*
 * Runs the relay side of a profiling session. It builds WCF duplex and one-way client proxies from
 * the RelayServer held in threadResources, and builds a file upload client by loading a type by
 * name through reflection. Proxy creation reads threadResources under resouceSyncRoot and returns
 * null when it is not set. Each proxy gets fault and close handlers: a fault marks the session as
 * unable to reconnect and aborts the channel. The upload client is first tried from the
 * "AzureHelper4.0" assembly, then from "AzureHelper3.5", and an exception is thrown if neither
 * yields an instance.
 */
using System;
using System.Reflection;
using System.ServiceModel;

using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Services;

namespace App.Remoting.Tcp
{
    internal sealed partial class AzureRelaySessionHost : RelayServerServiceBase
    {
        static AzureRelaySessionHost()
        {
            Trace = TypeLoader.GetTrace("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
        }

        public AzureUploadSettings GetSessionContext()
        {
            // The cast throws InvalidCastException if Profiler is not an AzureUploadSettings, so
            // this host assumes it was set up with Azure upload settings.
            return (AzureUploadSettings)Profiler;
        }

        public override IProfilerSessionCallbackClient CreateSessionCallbackClient(IProfilerSessionService callbackHandler, Guid sessionToken)
        {
            RelayServer tr;
            // The field is copied to a local under the lock, and the local is then used outside
            // it. A concurrent reset that nulls threadResources cannot land between the null check
            // and the factory call, and the proxy is built without holding the lock.
            lock (resouceSyncRoot)
                tr = this.threadResources;
            if (tr != null)
            {
                IProfilerSessionCallbackClient proxy = tr.DuplexChannelFactory<IProfilerSessionCallbackClient>("RelayProfilerSessionCallback", callbackHandler);
                // The proxy is initialised with the session token and this host's relayToken
                // before fault handlers are attached.
                proxy.InitAgent(sessionToken, relayToken);
                SetFaultHandlers((IClientChannel)proxy);
                return proxy;
            }
            else
                return null;
        }

        public override ISessionSyncProducerServiceClient CreateSessionSyncProducerClient()
        {
            RelayServer tr;
            lock (resouceSyncRoot)
                tr = this.threadResources;
            if (tr != null)
            {
                ISessionSyncProducerServiceClient proxy = tr.ChannelFactory<ISessionSyncProducerServiceClient>("RelaySessionSyncProducerService");
                SetFaultHandlers((IClientChannel)proxy);
                return proxy;
            }
            else
                return null;
        }

        public override IFileUploadServiceClient CreateFileUploadClient()
        {
            // createFileUploadProxy logs any failure and returns null instead of throwing, which
            // is what lets this method fall back to the second assembly.
            var res = this.createFileUploadProxy("AzureHelper4.0");

            // First try to use .NET 4 implementation
            if (res != null)
                return res;

            // .NET 4 implementation wasn't successful; fall back to .NET 3.5
            res = this.createFileUploadProxy("AzureHelper3.5");
            if (res == null)
                throw new ProfilerException("Failed to create Azure file upload service.");

            return res;
        }

        /// <summary>
        /// Returns null when the type is not found, when it has no constructor taking three
        /// strings, or when any exception is thrown during lookup or construction; exceptions are
        /// logged first.
        /// </summary>
        private IFileUploadServiceClient createFileUploadProxy(string assembly)
        {
            AzureUploadSettings s = GetSessionContext();

            try
            {
                Type fileUploadServiceClientType = Type.GetType(string.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", assembly));
                if (fileUploadServiceClientType != null)
                {
                    ConstructorInfo ci = fileUploadServiceClientType.GetConstructor(new Type[]
                    {
                        typeof(String), typeof(String), typeof(String)
                    });
                    if (ci != null)
                    {
                        // The arguments go in as Name, Issuer, Password, so the loaded type's
                        // constructor must take them in that order.
                        var res = (IFileUploadServiceClient)ci.Invoke(new object[] {s.Name, s.Issuer, s.Password});
                        return res;
                    }
                }
            }
            catch (Exception x)
            {
                Trace.TraceError(string.Format("Failed to create file upload service using assembly {0}", assembly), x);
            }
            return null;
        }

        private void SetFaultHandlers(IClientChannel channel)
        {
            // Both handlers are declared before being assigned so that each delegate can refer to
            // the other and detach both from the channel.
            EventHandler faultedHandler = null;
            EventHandler closedHandler = null;
            faultedHandler = new EventHandler(delegate (object sender, EventArgs args)
            {
                IClientChannel faultedChannel = (IClientChannel)sender;
                faultedChannel.Faulted -= faultedHandler;
                faultedChannel.Closed -= closedHandler;
                // A faulted channel ends reconnection for the whole session, not just for this
                // proxy; the channel is then aborted and any exception from Abort is ignored.
                SetCanNotBeReconnected();
                try
                {
                    faultedChannel.Abort();
                }
                catch (System.Exception )
                {
                }
            });

            // On a normal close the handlers are only detached, so a later fault event cannot call
            // SetCanNotBeReconnected for a channel that closed cleanly.
            closedHandler = new EventHandler(delegate (object sender, EventArgs args)
            {
                IClientChannel closedChannel = (IClientChannel)sender;
                closedChannel.Faulted -= faultedHandler;
                closedChannel.Closed -= closedHandler;
            });

            channel.Faulted += faultedHandler;
            channel.Closed += closedHandler;
        }
    }
}
