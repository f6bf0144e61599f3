/*
 * Supplies a file upload service client by loading a service type from a helper assembly through
 * reflection, preferring one assembly name and falling back to another. A failed attempt returns
 * null instead of throwing, so the caller gets a ProfilerException only after both attempts come
 * back null.
 */
using System;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Services;

namespace ProfilerProjects {

    internal sealed partial class AzureFileUploadProvider : fO
    {
        public override IFileUploadServiceClient CreateFileUploadClient()
        {
            // AzureHelper3.5 is tried only when AzureHelper4.0 yields no client.
            IFileUploadServiceClient client = TryCreateFileUploadServiceClient("AzureHelper4.0");
            if (client != null)
                return client;

            client = TryCreateFileUploadServiceClient("AzureHelper3.5");
            if (client == null)
                throw new ProfilerException("Failed to create Azure file upload service.");

            return client;
        }

        private IFileUploadServiceClient TryCreateFileUploadServiceClient(string helperName)
        {
            fn info = this.v();

            try
            {
                // Type.GetType returns null rather than throwing when the type cannot be resolved,
                // which leads to the null result below.
                Type helperType = Type.GetType(string.Format("GaltaVan.Profiler.Remote.Server.AzureFileUploadService, {0}", helperName));

                if (helperType != null)
                {
                    System.Reflection.ConstructorInfo constr = helperType.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });

                    if (constr != null)
                    {
                        IFileUploadServiceClient client = (IFileUploadServiceClient)constr.Invoke(new object[] { info.T, info.p, info.Y });

                        return client;
                    }
                }
            }
            catch (System.Exception exp)
            {
                // Failures while resolving, constructing or casting are not rethrown, and
                // returning null lets CreateFileUploadClient move on to the next assembly.
                a.O(string.Format("Failed to create file upload service using assembly {0}",
                    helperName), exp);
            }

            return null;
        }

        static AzureFileUploadProvider()
        {
            a = PP.J("GaltaVan.Profiler.Remote.Server.AzureRelayServerServiceProvider");
        }
    }
}
