/*
 * Builds relay-backed client proxies for a profiler session. The callback and sync-producer
 * clients both read the shared factory field under the base lock and return null when it is unset.
 * Otherwise the new proxy gets fault and close handlers, so a faulted channel is unsubscribed and
 * aborted. The file upload client is loaded by reflection instead, trying the 4.0 assembly name
 * first and the 3.5 name second, with constructor values taken from the session context.
 */
using System;
using System.Reflection;
using System.ServiceModel;

namespace Profiling
{
	internal sealed class RelayServiceProvider : SessionServiceBase
	{
		private static readonly Logger logger;

		static RelayServiceProvider()
		{
			logger = LoggerFactory.J("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
		}

		/// <summary>
		/// A direct cast: an object of another type throws InvalidCastException here, while null
		/// passes through and only fails later when its members are read.
		/// </summary>
		public AzureStorageSettings GetSessionContext()
		{
			return (AzureStorageSettings)this.O;
		}

		public override GaltaVan.Profiler.Remote.Services.IProfilerSessionCallbackClient CreateCallbackClient(GaltaVan.Profiler.Remote.Services.IProfilerSessionService sessionService, Guid agentId)
		{
			ServiceFactoryBase channels;
			// The factory is copied under the base lock so the null test below sees a consistent
			// value.
			lock (base.V)
			{
				channels = this.M;
			}

			if (channels != null)
			{
				GaltaVan.Profiler.Remote.Services.IProfilerSessionCallbackClient relayClient = this.M.V<GaltaVan.Profiler.Remote.Services.IProfilerSessionCallbackClient>("RelayProfilerSessionCallback", sessionService);
				relayClient.InitAgent(agentId, base.y);

				// The proxy must also implement IClientChannel, or this cast throws
				// InvalidCastException.
				this.AttachChannelHandlers((System.ServiceModel.IClientChannel)relayClient);
				
				return relayClient;
			}

			// With no factory yet, callers get null rather than an exception.
			return null;
		}

		public override GaltaVan.Profiler.Remote.Services.ISessionSyncProducerServiceClient CreateSyncProducerClient()
		{
			ServiceFactoryBase channels;
			lock (base.V)
			{
				channels = this.M;
			}

			if (channels != null)
			{
				GaltaVan.Profiler.Remote.Services.ISessionSyncProducerServiceClient relayClient = this.M.Y<GaltaVan.Profiler.Remote.Services.ISessionSyncProducerServiceClient>("RelaySessionSyncProducerService");

				this.AttachChannelHandlers((System.ServiceModel.IClientChannel)relayClient);
				
				return relayClient;
			}

			return null;
		}

		/// <summary>
		/// Only when both assembly names yield null is ProfilerException thrown; a result from the
		/// 4.0 attempt means the 3.5 one is never tried.
		/// </summary>
		public override GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient CreateFileUploadClient()
		{
			GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient webService = this.CreateFileUploadService("AzureHelper4.0");
			if (webService != null)
			{
				return webService;
			}

			webService = this.CreateFileUploadService("AzureHelper3.5");
			if (webService == null)
			{
				throw new GaltaVan.Profiler.ProfilerException("Failed to create Azure file upload service.");
			}

			return webService;
		}

		/// <summary>
		/// Returns null when the type isn't found, has no (string, string, string) constructor, or
		/// loading or construction throws; the exception goes to the logger and is not rethrown.
		/// </summary>
		private GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient CreateFileUploadService(string assemblyName)
		{
			// This runs outside the try, so a failing cast propagates to the caller instead of
			// falling back to the next assembly.
			AzureStorageSettings creds = this.GetSessionContext();

			try
			{
				// GetType returns null for an unknown assembly-qualified name, but load errors can
				// still throw and are caught below.
				Type qsType = Type.GetType($"GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {assemblyName}");
				if (qsType != null)
				{
					ConstructorInfo qsConstructor = qsType.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });

					if (qsConstructor != null)
					{
						GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient webService = (GaltaVan.Profiler.Remote.Services.IFileUploadServiceClient)qsConstructor.Invoke(new object[] { creds.x, creds.Y, creds.c });
						return webService;
					}
				}
			}
			catch (Exception ex)
			{
				logger.U($"Failed to create file upload service using assembly {assemblyName}", ex);
			}

			return null;
		}

		private void AttachChannelHandlers(System.ServiceModel.IClientChannel channel)
		{
			// Both delegates are declared null first so each lambda can unsubscribe the other.
			EventHandler faultedHandler = null;
			EventHandler closedHandler = null;

			// On fault, the handler detaches both handlers before calling Y and aborting; any
			// exception from Abort is swallowed.
			faultedHandler = (sender, e) =>
			{
				System.ServiceModel.IClientChannel theChannel = (System.ServiceModel.IClientChannel)sender;
				theChannel.Faulted -= faultedHandler;
				theChannel.Closed -= closedHandler;

				this.Y();
				try
				{
					theChannel.Abort();
				}
				catch (Exception)
				{ }
			};

			// On a normal close the handler only detaches, so the channel holds no further
			// references to this provider.
			closedHandler = (sender, e) =>
			{
				System.ServiceModel.IClientChannel theChannel = (System.ServiceModel.IClientChannel)sender;
				theChannel.Faulted -= faultedHandler;
				theChannel.Closed -= closedHandler;
			};

			channel.Faulted += faultedHandler;
			channel.Closed += closedHandler;
		}

	}
}
