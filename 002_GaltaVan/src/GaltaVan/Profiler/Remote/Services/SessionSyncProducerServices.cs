/*
 * Declares the service contract for reporting sync data, uploaded streams and removed sessions,
 * each call tagged with an access key and agent id, and a client twin that adds Begin/End pairs
 * for asynchronous calls.
 */
using System;
using System.ServiceModel;

using GaltaVan.Net;
using GaltaVan.Profiler;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// SessionMode.Allowed lets this contract run over bindings with or without a session.
	/// </summary>
	[ServiceContract(SessionMode=SessionMode.Allowed)]
	public interface ISessionSyncProducerService
	{ 
		[OperationContract()]
		void SessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData);

		[OperationContract()]
		void StreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId);

		[OperationContract()]
		void SessionRemoved(string accessKey, Guid agentId, SessionId sessionId);
	}

	/// <summary>
	/// The Name matches the service contract, so each sync method and its Begin/End pair map onto
	/// the same wire operation.
	/// </summary>
	[ServiceContract(Name="ISessionSyncProducerService")]
	public interface ISessionSyncProducerServiceClient
	{
		[OperationContract()]
		void SessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData);

		/// <summary>
		/// With AsyncPattern, WCF pairs this with EndSessionSyncDataGenerated, which must get the
		/// returned IAsyncResult to finish the call.
		/// </summary>
		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginSessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData, AsyncCallback callback, object asyncState);
        
		void EndSessionSyncDataGenerated(IAsyncResult res);

        [OperationContract()]
        void StreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginStreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId, AsyncCallback callback, object asyncState);

        void EndStreamUploaded(IAsyncResult res);

        [OperationContract()]
        void SessionRemoved(string accessKey, Guid agentId, SessionId sessionId);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSessionRemoved(string accessKey, Guid agentId, SessionId sessionId, AsyncCallback callback, object asyncState);

        void EndSessionRemoved(IAsyncResult res);
    }
}
