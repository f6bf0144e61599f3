/*
 * Declares a WCF contract that returns a WinStoreAppCollection for a collection id, starting at a
 * given app index, plus a client twin that adds a Begin/End variant.
 */
using System;
using System.ServiceModel;
using GaltaVan.EltenorCore.Services.Data.WinStore;

namespace GaltaVan.Profiler.Remote.Services {
	[ServiceContract]
	public interface IWinStoreAppPackageRetrieverService {
		/// <summary>
		/// Failures can come back as a typed ProfilerFault fault instead of a generic one.
		/// </summary>
		[FaultContract( typeof( ProfilerFault ) )]
		[OperationContract]
		WinStoreAppCollection GetLaunchableApps(Guid collectionId, int firstAppIndex);
	}

	[ServiceContract( Name = "IWinStoreAppPackageRetrieverService" )]
	public interface IWinStoreAppPackageRetrieverServiceClient {
		[FaultContract( typeof( ProfilerFault ) )]
		[OperationContract]
		WinStoreAppCollection GetLaunchableApps(Guid collectionId, int firstAppIndex);

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginGetLaunchableApps(Guid collectionId, int firstAppIndex, AsyncCallback callback, object state);
		WinStoreAppCollection EndGetLaunchableApps( IAsyncResult res );
	}
}
