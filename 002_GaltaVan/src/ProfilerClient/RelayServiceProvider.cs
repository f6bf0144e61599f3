/*
 * Creates the client objects used for relay-based remote profiling. Session callback and sync
 * producer clients come from the service host held in s. The file upload client is created by
 * reflection from whichever of two helper assemblies yields one. Each channel returned from s gets
 * handlers attached; on a fault they unhook themselves, call w on this provider and abort the
 * channel.
 */
namespace ProfilerClient
{
    using GaltaVan;
    using GaltaVan.Profiler;
    using GaltaVan.Profiler.Remote;
    using GaltaVan.Profiler.Remote.Server;
    using GaltaVan.Profiler.Remote.Services;
    using System;
    using System.Reflection;
    using System.ServiceModel;

    internal sealed partial class RelayServiceProvider : RelayServiceProviderBase
    {
		static RelayServiceProvider()
		{
			X = TypeRegistry.U("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
		}

		[System.Runtime.CompilerServices.SpecialName]
		public RelayConfiguration GetConfig()
		{
			return (RelayConfiguration)base.bp_;
		}

		public override IProfilerSessionCallbackClient CreateSessionCallbackClient(IProfilerSessionService session, Guid clientHandle)
        {
            global::ServiceHostBase serviceHost;
            // The host reference is read under a lock on a. When no host is set, null is returned,
            // so callers must handle a missing client.
            lock (this.a)
            {
                serviceHost = this.s;
            }
            if (serviceHost != null)
            {
                IProfilerSessionCallbackClient client = this.s.T<IProfilerSessionCallbackClient>("RelayProfilerSessionCallback", session);
                client.InitAgent(clientHandle, this.p);
                this.AttachChannelHandlers((IClientChannel) client);
                return client;
            }
            return null;
        }

		public override ISessionSyncProducerServiceClient CreateSyncProducerClient()
        {
            global::ServiceHostBase serviceHost;
            lock (this.a)
            {
                serviceHost = this.s;
            }
            if (serviceHost != null)
            {
                ISessionSyncProducerServiceClient client = this.s.Q<ISessionSyncProducerServiceClient>("RelaySessionSyncProducerService");
                this.AttachChannelHandlers((IClientChannel) client);
                return client;
            }
            return null;
        }

        public override IFileUploadServiceClient CreateFileUploadClient()
        {
            IFileUploadServiceClient client;
            // The 4.0 helper assembly is tried before the 3.5 one. ProfilerException is thrown
            // only when neither yields a client.
            client = this.TryCreateFileUploadClient("AzureHelper4.0");
            if (client != null)
            {
                return client;
            }
            client = this.TryCreateFileUploadClient("AzureHelper3.5");
            if (client == null)
            {
                throw new ProfilerException("Failed to create Azure file upload service.");
            }
            return client;
        }

        private IFileUploadServiceClient TryCreateFileUploadClient(string assemblyName)
        {
            RelayConfiguration info = this.GetConfig();
            try
            {
                Type type = Type.GetType(string.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", assemblyName));
                if (type != null)
                {
                    ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });
                    if (constructor != null)
                    {
                        IFileUploadServiceClient client = (IFileUploadServiceClient)constructor.Invoke(new object[] { info.Y, info.I, info.O });
                        return client;
                    }
                }
            }
            catch (Exception exception)
            {
                X.u(string.Format("Failed to create file upload service using assembly '{0}'.", assemblyName), exception);
            }
            return null;
        }

        private void AttachChannelHandlers(IClientChannel channel)
        {
			// Each channel gets its own handler object, which keeps the delegates it subscribed so
			// the handlers can detach those same instances later.
			ChannelEventHandlers handlers = new ChannelEventHandlers();
			handlers.N = this;
			handlers.s = new EventHandler(handlers.OnChannelFaulted);
			handlers.b = new EventHandler(handlers.OnChannelClosed);
			channel.Faulted += handlers.s;
			channel.Closed += handlers.b;
        }

		private sealed partial class ChannelEventHandlers
		{
			public void OnChannelFaulted(object sender, EventArgs e)
			{
				IClientChannel channel2 = (IClientChannel)sender;

				// Both handlers are removed first, so neither fires again for this channel. Any
				// exception from Abort is caught and ignored.
				channel2.Faulted -= s;
				channel2.Closed -= b;
				N.w();
				try
				{
					channel2.Abort();
				}
				catch (Exception)
				{
				}
			}

			public void OnChannelClosed(object sender, EventArgs e)
			{
				IClientChannel channel2 = (IClientChannel)sender;
				channel2.Faulted -= s;
				channel2.Closed -= b;
			}
		}
	}
}
