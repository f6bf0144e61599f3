/*
 * Defines two mirrored duplex WCF contract pairs for running asynchronous profiler operations
 * across processes. IRemoteAsyncService takes agent connection and cancel requests and calls back
 * through IRemoteAsyncCallbackClient, whose contract name is IRemoteAsyncCallback.
 * IRemoteAsyncCallback takes agent init, progress and completion and calls back through
 * IRemoteAsyncServiceClient, whose contract name is IRemoteAsyncService. Either side can therefore
 * host either contract while using the same wire operations, and the client twins add Begin/End
 * variants.
 */
using System;


using GaltaVan.Threading;
using System.ServiceModel;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// SessionMode.Required gives the duplex callback channel the session it needs, and the
	/// ServiceKnownType entries let the serializer accept these derived types where a base type
	/// such as RemoteAsyncOp is declared.
	/// </summary>
	[ServiceContract( SessionMode = SessionMode.Required,
		CallbackContract = typeof( IRemoteAsyncServiceClient ) )]
	[System.ServiceModel.ServiceKnownType( typeof( ProfilerException ) )]
	[System.ServiceModel.ServiceKnownType( typeof( AsyncResult<SessionSyncData> ) )]
	[System.ServiceModel.ServiceKnownType( typeof( RemoteAsyncOp<SessionSyncData> ) )]	
	public interface IRemoteAsyncCallback
	{
		[OperationContract]
		void InitAgent(Guid agentId, string accessKey);

		/// <summary>
		/// One-way: the sender does not wait for the receiver to process the call, and it gets no
		/// fault back if handling fails.
		/// </summary>
		[OperationContract( IsOneWay = true )]
		void ProgressChanged( RemoteAsyncOp op, OpProgress progressState );

		[OperationContract( IsOneWay = true )]
		void Completed( RemoteAsyncOp op, RemoteAsyncResult result );
	};

	[ServiceContract( SessionMode = SessionMode.Required, CallbackContract = typeof( IRemoteAsyncCallbackClient ) )]
	[System.ServiceModel.ServiceKnownType( typeof( ProfilerException ) )]
	[System.ServiceModel.ServiceKnownType( typeof( RemoteAsyncOp<SessionSyncData> ) )]	
	public interface IRemoteAsyncService
	{
		[OperationContract]
		void ConnectToAgent(Guid agentId);

		[OperationContract( IsOneWay = true )]
		void CancelRequested( RemoteAsyncOp asyncOp );
	}

	[ServiceContract( CallbackContract = typeof( IRemoteAsyncCallback ), Name = "IRemoteAsyncService" )]
	[System.ServiceModel.ServiceKnownType( typeof( ProfilerException ) )]
	[System.ServiceModel.ServiceKnownType( typeof( RemoteAsyncOp<SessionSyncData> ) )]	
	public interface IRemoteAsyncServiceClient
	{
		[OperationContract]
		void ConnectToAgent(Guid agentId);

		[OperationContract( AsyncPattern = true )]
		IAsyncResult BeginConnectToAgent(Guid agentId, AsyncCallback callback, object asyncState);
		void EndConnectToAgent(IAsyncResult asyncResult);

		[OperationContract( IsOneWay = true )]
		void CancelRequested( RemoteAsyncOp asyncOp );

		/// <summary>
		/// For a one-way operation End only completes the local send, since no reply comes back.
		/// </summary>
		[OperationContract( AsyncPattern = true, IsOneWay = true )]
		IAsyncResult BeginCancelRequested( RemoteAsyncOp asyncOp, AsyncCallback callback, object asyncState );
		void EndCancelRequested( IAsyncResult asyncResult );
	};

	[ServiceContract( SessionMode = SessionMode.Required, Name = "IRemoteAsyncCallback",
		CallbackContract = typeof( IRemoteAsyncService ) )]
	[System.ServiceModel.ServiceKnownType( typeof( AsyncResult<SessionSyncData> ) )]
	[System.ServiceModel.ServiceKnownType( typeof( ProfilerException ) )]
	[System.ServiceModel.ServiceKnownType( typeof( RemoteAsyncOp<SessionSyncData> ) )]	
	public interface IRemoteAsyncCallbackClient
	{
		[OperationContract]
		void InitAgent(Guid agentId, string accessKey);

		[OperationContract( IsOneWay = true )]
		void ProgressChanged( RemoteAsyncOp op, OpProgress progressState );

		[OperationContract( IsOneWay = true )]
		void Completed( RemoteAsyncOp op, RemoteAsyncResult result );

		[OperationContract( AsyncPattern = true, IsOneWay = true )]
		IAsyncResult BeginCompleted( RemoteAsyncOp op, RemoteAsyncResult result, AsyncCallback callback, object asyncState );
		void EndCompleted( IAsyncResult asyncResult );
	};

}
