/*
 * Declares a WCF contract that returns an array of WindowsServiceInfo entries, with a client twin
 * of the same contract name that adds a Begin/End asynchronous version of the call.
 */
using System;
using System.ServiceModel;
using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.Remote.Services {
    [ServiceContract]
    public interface IServicesRetrieverService {
        [OperationContract]
        WindowsServiceInfo[] GetServices();
    }

    [ServiceContract( Name = "IServicesRetrieverService" )]
    public interface IServicesRetrieverServiceClient {
        [OperationContract]
        WindowsServiceInfo[] GetServices();

        [OperationContract(AsyncPattern=true)]
        IAsyncResult BeginGetServices( AsyncCallback callback, object state );
        WindowsServiceInfo[] EndGetServices( IAsyncResult res );
    }
}
