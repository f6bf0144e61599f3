using System;
using System.ServiceModel;

using GaltaVan.Diagnostics;
using GaltaVan.Diagnostics.Downloads;
using GaltaVan.Mef;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// Contract for the client to server side of the asynchronous operation duplex communication.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.Required,
		CallbackContract = typeof(IRemoteAsyncCallbackClient))]
	[ServiceKnownType(typeof(ProfilerException))]
	[ServiceKnownType(typeof(RemoteAsyncOp<SessionSyncData>))]
	public interface IRemoteAsyncService
	{
		/// <summary>
		/// Connect to a specific agent, prior to sending any requests and admin commands.
		/// This method is only invoked if the connection was initiated from the agent.
		/// <seealso cref="IRemoteAsyncCallback.InitAgent"/>
		/// </summary>
		/// <param name="agentId">The agent id that was sent in <see cref="IRemoteAsyncCallback.InitAgent(Guid, string)"/>. Should be ignored if the connection wasn't initiated from the agent.</param>
		[OperationContract]
		void ConnectToAgent(Guid agentId);

		/// <summary>
		/// Cancel request sent by client
		/// </summary>
		[OperationContract(IsOneWay=true)]
		void CancelRequested(RemoteAsyncOp asyncOp);
	}

	/// <summary>
	/// Contract for the server to client side of the asynchronous operation duplex communication.
	/// </summary>
	[ServiceContract(SessionMode=SessionMode.Required, CallbackContract=typeof(IRemoteAsyncServiceClient))]
	[ServiceKnownType(typeof(RemoteAsyncOp<SessionSyncData>))]
	[ServiceKnownType(typeof(GaltaVan.Threading.AsyncResult<SessionSyncData>))]
	[ServiceKnownType(typeof(ProfilerException))]
	public interface IRemoteAsyncCallback
	{
		/// <summary>
		/// Will be the first operation performed on the callback channel if the connection was initiated from the server.
		/// </summary>
		[OperationContract()]
		void InitAgent(Guid agentId, string accessKey);

		/// <summary>
		/// Notifies the client of progress on a remote async operation.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ProgressChanged(RemoteAsyncOp op, OpProgress progressState);

		/// <summary>
		/// Notifies the client of the completion of a remote async operation.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Completed(RemoteAsyncOp op, RemoteAsyncResult result);
	}  
}
