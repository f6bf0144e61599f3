using System;
using System.ServiceModel;

using GaltaVan.Profiler;

namespace GaltaVan.Profiler.Remote.Services
{
    /// <summary>
    /// Service for retrieving lists of launchable Windows Store Apps on a remote machine.
	/// Requires that the Profiler Agent is running on the machine to identify the launchable apps.
    /// </summary>
    [ServiceContract]
    public interface IWinStoreAppPackageRetrieverService
    {
		/// <summary>
		/// Gets paged list with launchable Windows Store apps on the remote machine.
		///  </summary>
		/// <param name="collectionId">The collection id. If zero a new just-in-time collection is created, otherwise an existing collection is retrieved and updated.</param>
		/// <param name="firstAppIndex">The index of the first app to return. Method will return either none or a single page of app data.</param>
		/// <returns>The available Windows Store apps.</returns>
        [OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		WinStoreAppCollection GetLaunchableApps(Guid collectionId, int firstAppIndex);
    }

    /// <summary>
    /// Client interface for <see cref="IWinStoreAppPackageRetrieverService"/>.
    /// </summary>
    [ServiceContract(Name="IWinStoreAppPackageRetrieverService")]
    public interface IWinStoreAppPackageRetrieverServiceClient
    {
		/// <summary>
		/// Gets paged list with launchable Windows Store apps on the remote machine.
		///  </summary>
		/// <param name="collectionId">The collection id. If zero a new just-in-time collection is created, otherwise an existing collection is retrieved and updated.</param>
		/// <param name="firstAppIndex">The index of the first app to return. Method will return either none or a single page of app data.</param>
		/// <returns>The available Windows Store apps.</returns>
        [OperationContract()]
		[FaultContract(typeof(ProfilerFault))]
		WinStoreAppCollection GetLaunchableApps(Guid collectionId, int firstAppIndex);
	
        /// <summary>
        /// Async version of <see cref="GetLaunchableApps"/>.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetLaunchableApps(Guid collectionId, int firstAppIndex, AsyncCallback callback, object state);

        /// <summary>
        /// End method for <see cref="BeginGetLaunchableApps"/>.
        /// </summary>
        WinStoreAppCollection EndGetLaunchableApps(IAsyncResult res);
    }
}
