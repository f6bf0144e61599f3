/*
 * Declares the WCF contract for reporting session sync events, each tagged with an access key and
 * agent id: generated sync data, an uploaded stream and a removed session. A client twin reuses
 * the service's contract name so that a proxy built from it binds to the same endpoint, and it
 * adds Begin/End pairs for asynchronous calls.
 */
using System;

using GaltaVan.Threading;
using System.ServiceModel;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// SessionMode.Allowed lets this contract run over bindings with or without sessions.
	/// </summary>
	[ServiceContract( SessionMode = SessionMode.Allowed )]
	public interface ISessionSyncProducerService
	{
		[OperationContract]
		void SessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData);

		[OperationContract]
		void StreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId);

		[OperationContract]
		void SessionRemoved(string accessKey, Guid agentId, SessionId sessionId);
	}

	[ServiceContract( Name = "ISessionSyncProducerService" )]
	public interface ISessionSyncProducerServiceClient
	{
		[OperationContract]
		void SessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData);

		/// <summary>
		/// With AsyncPattern, WCF maps this Begin method and the unattributed End method below onto
		/// the same wire operation as the synchronous method, and End must be passed the
		/// IAsyncResult to finish the call.
		/// </summary>
		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginSessionSyncDataGenerated(string accessKey, Guid agentId, SessionSyncData syncData, AsyncCallback callback, object asyncState);
		void EndSessionSyncDataGenerated( IAsyncResult res );

		[OperationContract]
		void StreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId);

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginStreamUploaded(string accessKey, Guid agentId, SessionId sessionId, Guid streamId, AsyncCallback callback, object asyncState);
		void EndStreamUploaded( IAsyncResult res );

		[OperationContract]
		void SessionRemoved(string accessKey, Guid agentId, SessionId sessionId);

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginSessionRemoved(string accessKey, Guid agentId, SessionId sessionId, AsyncCallback callback, object asyncState);
		void EndSessionRemoved( IAsyncResult res );
	}
}
