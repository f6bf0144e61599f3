/*
 * Creates the file upload client by late binding. It looks up an Azure upload service type by
 * assembly-qualified name, first in "AzureHelper4.0" and then in "AzureHelper3.5". It builds the
 * client from the account name, key and container that GetAccountInfo returns. A failed lookup
 * only logs and yields null, so ProfilerException is thrown only when both assemblies fail.
 */
using System;
using System.Reflection;

using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Services;

namespace App.Profiling {
	internal sealed class AzureUploadServiceProvider : UploadServiceBase {
		public override IFileUploadServiceClient CreateUploadService() {
			IFileUploadServiceClient service = CreateUploadService("AzureHelper4.0");
			if (service != null) {
				return service;
			}

			service = CreateUploadService("AzureHelper3.5");
			if (service == null) {
				throw new ProfilerException("Failed to create Azure file upload service.");
			}

			return service;
		}

		/// <summary>
		/// Returns null when the type cannot be resolved, when it has no (string, string, string)
		/// constructor, or when loading or construction throws. GetAccountInfo runs before the try,
		/// so its exceptions reach the caller instead.
		/// </summary>
		private IFileUploadServiceClient CreateUploadService(string assemblyName) {
			AzureAccountInfo accountInfo = GetAccountInfo();
			try {
				Type serviceType = Type.GetType(string.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", assemblyName));
				if (serviceType != null) {
					ConstructorInfo constructor = serviceType.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });
					if (constructor != null) {
						IFileUploadServiceClient service = (IFileUploadServiceClient)constructor.Invoke(
							new object[] { accountInfo.AccountName, accountInfo.AccountKey, accountInfo.ContainerName });
						return service;
					}
				}
			} catch (Exception e) {
				trace.Error(string.Format("Failed to create file upload service using assembly {0}.", assemblyName), e);
			}

			return null;
		}

		private static readonly Log trace = LogFactory.Create("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
	}
}
