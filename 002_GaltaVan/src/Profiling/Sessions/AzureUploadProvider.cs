/*
 * Builds the Azure file-upload client by reflection, loading the service type from the
 * "AzureHelper4.0" assembly first and falling back to "AzureHelper3.5". The constructor gets the
 * account name, key and container from the provider's settings, which are cast to AzureSettings. A
 * failed attempt is logged and yields null, so the caller sees an exception only when both
 * attempts fail. A separate helper hooks a WCF client channel: a fault disposes this provider and
 * aborts the channel, while a normal close only removes the handlers.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Services;

namespace Profiling.Sessions
{        
    internal sealed partial class AzureUploadProvider : UploadProviderBase
    {
        /// <summary>
        /// The logger is set once per type, before any instance can use it, under the relay server
        /// provider's logger name.
        /// </summary>
        static AzureUploadProvider()
        {
            log = LogManager.GetLogger("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
        }

        public AzureSettings GetRuntimeSettings()
        {
            // Throws InvalidCastException if Settings holds a different settings type, and every
            // client creation goes through this cast.
            return (AzureSettings)this.Settings;
        }

        public override IFileUploadServiceClient CreateUploadClient()
        {
            IFileUploadServiceClient client = CreateClient("AzureHelper4.0");
            if (client != null)
            {
                return client;
            }
            // Reached only when the first attempt gave null, which covers a missing type, a
            // missing constructor or any exception thrown while constructing.
            client = CreateClient("AzureHelper3.5");
            if (client == null)
            {
                throw new ProfilerException("Failed to create Azure file upload service.");
            }
            return client;
        }

        private IFileUploadServiceClient CreateClient(string assemblyName)
        {
            AzureSettings settings = GetRuntimeSettings();
            try
            {
                // Type.GetType with an assembly-qualified name returns null instead of throwing
                // when the assembly or type cannot be found, so null here means that helper
                // assembly is not available.
                Type serviceType = Type.GetType(string.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", assemblyName));
                if (serviceType != null)
                {
                    // The constructor must take exactly three strings, which are passed below as
                    // account name, key and container in that order.
                    ConstructorInfo constructor = serviceType.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });
                    if (constructor != null)
                    {
                        IFileUploadServiceClient client = (IFileUploadServiceClient)constructor.Invoke(new object[] { settings.AccountName, settings.AccountKey, settings.ContainerName });
                        return client;
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error(string.Format("Failed to create file upload service using assembly {0}", assemblyName), exception);
            }
            return null;
        }

        private void AttachChannelHandlers(IClientChannel channel)
        {
            EventHandler faultedHandler = null;
            EventHandler closedHandler = null;
            // Both handlers are declared as null first so that each lambda can refer to the other.
            // Whichever event fires first, Faulted or Closed, removes both handlers, so nothing
            // stays attached to the channel afterwards.
            faultedHandler = (sender, e) =>
            {
                IClientChannel clientChannel = (IClientChannel)sender;
                clientChannel.Faulted -= faultedHandler;
                clientChannel.Closed -= closedHandler;

                // The provider is disposed before the channel is aborted. Abort failures are
                // ignored because the channel has already faulted.
                Dispose();

                try
                {
                    clientChannel.Abort();
                }
                catch (Exception)
                {
                    // Ignore exception.
                }
            };
            closedHandler = (sender, e) =>
            {
                IClientChannel clientChannel = (IClientChannel)sender;
                clientChannel.Faulted -= faultedHandler;
                clientChannel.Closed -= closedHandler;
            };
            channel.Faulted += faultedHandler;
            channel.Closed += closedHandler;
        }
    }
}
