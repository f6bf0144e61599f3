/*
 * Declares a WCF contract that reports whether Silverlight is installed and returns package info
 * for a given path, plus a client twin that adds Begin/End asynchronous variants.
 */
using System;
using System.ServiceModel;
using GaltaVan.EltenorCore.Services.Data.Silverlight;

namespace GaltaVan.Profiler.Remote.Services {
	[ServiceContract]
	public interface ISilverlightProviderService {
		[OperationContract]
		bool GetIsSilverlightInstalled();

		[OperationContract]
		SilverlightPackageInfo GetSilverlightPackageInfo( string packagePath );
	}

	/// <summary>
	/// Name matches the server contract so the client proxy targets the same operations, and each
	/// End method returns what the matching synchronous call would.
	/// </summary>
	[ServiceContract( Name = "ISilverlightProviderService" )]
	public interface ISilverlightProviderServiceClient {
		[OperationContract]
		bool GetIsSilverlightInstalled();

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginGetIsSilverlightInstalled( AsyncCallback callback, object state );
		bool EndGetIsSilverlightInstalled( IAsyncResult res );

		[OperationContract]
		SilverlightPackageInfo GetSilverlightPackageInfo( string packagePath );

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginGetSilverlightPackageInfo( string packagePath, AsyncCallback callback, object state );
		SilverlightPackageInfo EndGetSilverlightPackageInfo( IAsyncResult res );
	}
}
