using System;
using System.ServiceModel;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.Remote.Services
{
    /// <summary>
    /// Service for retrieving the Windows services
    /// </summary>
    [ServiceContract]
    public interface IServicesRetrieverService
    {
        /// <summary>
        /// The service side has no async variant. The client's BeginGetServices/EndGetServices map
        /// onto this same operation through the contract name, so the return type must stay
        /// WindowsServiceInfo[] on both interfaces.
        /// </summary>
        [OperationContract()]
        WindowsServiceInfo[] GetServices();
    }

    /// <summary>
    /// Client interface for <see cref="IServicesRetrieverService"/>.
    /// </summary>
    [ServiceContract(Name="IServicesRetrieverService")]
    public interface IServicesRetrieverServiceClient
    {
        /// <summary>
        /// Get services.
        /// </summary>
        [OperationContract()]
        WindowsServiceInfo[] GetServices();

        /// <summary>
        /// Async version of <see cref="IServicesRetrieverService.GetServices"/>
        /// </summary>
		[OperationContract(AsyncPattern = true)]
        System.IAsyncResult BeginGetServices(System.AsyncCallback callback, object state);

        /// <summary>
        /// End method for <see cref="BeginGetServices"/>.
        /// </summary>
        WindowsServiceInfo[] EndGetServices(System.IAsyncResult res);
    }
}
