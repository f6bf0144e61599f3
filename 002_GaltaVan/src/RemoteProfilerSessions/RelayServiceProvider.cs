/*
 * Supplies relay-based service clients: a session sync producer proxy built from the relay port
 * factory, and a file upload client loaded by reflection from a helper assembly. The sync proxy is
 * created only when the factory, read under relayLock, is non-null; otherwise null is returned.
 * Upload creation tries two helper assemblies in turn and throws only when neither yields a
 * service. When a created proxy's channel faults, the provider disposes itself and aborts that
 * channel, while a normal close only detaches the handlers.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using GaltaVan.Threading;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Server;
using GaltaVan.Profiler.Remote.Server.Instrumentation;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Server.Memory;
using GaltaVan.Profiler.Remote.Server.Timeline;
using GaltaVan.Profiler.Remote.SqlPersistence;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.Fileformat;
using GaltaVan.Profiler.Remote.Collaboration;

namespace RemoteProfilerSessions {
    internal sealed class RelayServiceProvider : RelayServerServiceProvider
    {
        private static readonly ILog log;

        static RelayServiceProvider()
        {
            log = LogManager.GetLogger("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
        }

        public override ISessionSyncProducerServiceClient GetSessionSyncProducerService()
        {
            object relayFactory;
            // The factory reference is read under relayLock, and a proxy is built only if a
            // factory was present at that moment.
            lock (relayLock)
            {
                relayFactory = RelayPortFactory;
            }

            if (relayFactory != null)
            {

                ISessionSyncProducerServiceClient proxy = RelayPortFactory.CreatePortProxy<ISessionSyncProducerServiceClient>("RelaySessionSyncProducerService");
                // The channel's Faulted and Closed events are hooked before the proxy is returned,
                // so a later fault tears down this provider.
                initProxyChannel((IClientChannel)(object)proxy);

                return proxy;
            }

            return null;
        }

        public override IFileUploadServiceClient GetFileUploadService()
        {
            var azureService = createAzureUploadService("AzureHelper4.0");
            if (azureService != null)
                return azureService;

            azureService = createAzureUploadService("AzureHelper3.5");
            if (azureService == null)
                throw new ProfilerException("Failed to create Azure file upload service.");

            return azureService;
        }

        

        /// <summary>
        /// Resolves the upload service type by assembly-qualified name and invokes its three-string
        /// constructor with the relay namespace, issuer and password, in that order. It returns
        /// null if the type or constructor is absent or if anything throws; only thrown errors are
        /// logged.
        /// </summary>
        private IFileUploadServiceClient createAzureUploadService(string assemblyName)
        {
            ProfileRemoteServiceProvider.RelaySettings relaySettings = GetRelaySettings();
            try
            {
                // If the type cannot be resolved, serviceType is null and the method returns null
                // without logging.
                Type? serviceType = Type.GetType($"GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {assemblyName}");

                if (serviceType != null)
                {
                    var ctor = serviceType.GetConstructor(new[] { typeof(string), typeof(string), typeof(string) });
                    if (ctor != null)
                    {
                        IFileUploadServiceClient service = (IFileUploadServiceClient)ctor.Invoke(new object[]
                            { relaySettings.Namespace, relaySettings.Issuer, relaySettings.Password });

                        return service;
                    }
                }


            }
            catch (Exception ex)
            {
                log.Error($"Failed to create file upload service using assembly {assemblyName}", ex);
            }

            return null;
        }

        

        private void initProxyChannel(IClientChannel relayProducerProxy)
        {
            // Both handlers are declared before being assigned so that each lambda can unsubscribe
            // the other as well as itself.
            EventHandler channelFaulted = null;
            EventHandler channelClosed = null;

            channelFaulted = new EventHandler((sender, args) =>
            {
                IClientChannel ch = (IClientChannel)sender;
                ch.Faulted -= channelFaulted;
                ch.Closed -= channelClosed;
                // On a fault, both handlers are removed, this provider is disposed and the channel
                // is aborted; any exception from Abort is swallowed.
                Dispose();
                try
                {
                    ch.Abort();
                }
                catch (Exception) { };
            });

            // A normal close only removes both handlers and leaves the provider alive.
            channelClosed = new EventHandler((sender, args) =>
            {
                 IClientChannel ch = (IClientChannel)sender;
                 ch.Faulted -= channelFaulted;
                 ch.Closed -= channelClosed;
            });

            relayProducerProxy.Faulted += channelFaulted;
            relayProducerProxy.Closed += channelClosed;
        }

        
        
    }
}
