/*
 * Creates the Azure file upload client by reflection. It tries the "AzureHelper4.0" assembly first
 * and falls back to "AzureHelper3.5". CreateClient looks for a three-string constructor and passes
 * it the connection string, container and account name from the settings. Any failure is logged
 * and returns null, and GetFileUploadService throws ProfilerException only when both attempts
 * return null. ConfigureClientChannel attaches close and fault handlers that detach themselves. On
 * a fault, they also call HandleChannelFault and abort the channel.
 */
using System;
using System.ServiceModel;
using System.Reflection;
using System.ServiceModel.Channels;

namespace Profiler {
    internal sealed partial class AzureUploadServiceProvider : ServiceProviderBase {
        /// <summary>
        /// Creates a file upload service.
        /// </summary>
        public override GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient GetFileUploadService() {
            // A null result means the type, the constructor or the call failed, so the fallback
            // assembly is tried next.
            var client = CreateClient("AzureHelper4.0");
            if (client != null)
                return client;

            client = CreateClient("AzureHelper3.5");

            if (client == null)
                throw new GaltaVan.Profiler.ProfilerException("Failed to create Azure file upload service.");
            else
                return client;
        }

        private GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient CreateClient(string assemblyName) {
            var settings = GetSettings();
            try {
                // Type.GetType returns null here instead of throwing when the assembly or type
                // can't be found.
                var azureHelperType = Type.GetType(String.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", assemblyName));
                if (azureHelperType != null) {
                    // The constructor must match exactly three String parameters, or the result is
                    // null and no client is built.
                    var constructor = azureHelperType.GetConstructor(new Type[] { typeof(String), typeof(String), typeof(String) });
                    if (constructor != null) {
                        GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient client = (GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient)constructor.Invoke(
                            new Object[] {
                            settings.AzureFileStorageConnectionString,
                            settings.AzureFileContainer,
                            settings.AzureFileStorageAccountName });
                        return client;
                    }
                }
            } catch(Exception ex) {
                // Exceptions thrown inside the constructor reach here wrapped in
                // TargetInvocationException.
                log.Error(String.Format("Failed to create file upload service using assembly {0}", assemblyName), ex);
            }

            return null;
        }

        private void ConfigureClientChannel(IClientChannel channel) {
            // Both handlers are declared null first so that each delegate body can unsubscribe the
            // other.
            EventHandler closedHandler = null;
            EventHandler faultHandler = null;
            closedHandler = delegate (Object sender, EventArgs args) {
                IClientChannel c2 = (IClientChannel)sender;
                c2.Faulted -= faultHandler;
                c2.Closed -= closedHandler;
            };

            faultHandler = delegate(Object sender, EventArgs args) {
                IClientChannel c2 = (IClientChannel)sender;
                c2.Faulted -= faultHandler;
                c2.Closed -= closedHandler;
                // The fault is reported before the abort, and any exception from Abort is
                // swallowed.
                HandleChannelFault();
                try {
                    c2.Abort();
                } catch {
                    
                }
            };
            channel.Faulted += faultHandler;
            channel.Closed += closedHandler;
        }

        static AzureUploadServiceProvider() {
            // The logger is obtained once per type, before any instance method can use log.
            log = TypeLoader.GetLogger("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
        }
    }
}
