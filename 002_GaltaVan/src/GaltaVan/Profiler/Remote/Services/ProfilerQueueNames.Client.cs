using System;
using System.ServiceModel;

using GaltaVan.Net;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Diagnostics.Downloads;
using GaltaVan.Serialization;
using GaltaVan.ServiceModel;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// Contract for the server to client side of the asynchronous operation duplex communication.
	/// </summary>	
	[ServiceContract(Name="IRemoteAsyncCallback", SessionMode=SessionMode.Required, CallbackContract=typeof(IRemoteAsyncService))]
	[ServiceKnownType(typeof(GaltaVan.Threading.AsyncResult<SessionSyncData>))]
	[ServiceKnownType(typeof(ProfilerException))]
	[ServiceKnownType(typeof(RemoteAsyncOp<SessionSyncData>))]
	public interface IRemoteAsyncCallbackClient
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

		/// <summary>
		/// Async version of <see cref="Completed"/>.
		/// </summary>
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		IAsyncResult BeginCompleted(RemoteAsyncOp op, RemoteAsyncResult result, AsyncCallback callback, object asyncState);

		/// <summary>
		/// End method for <see cref="BeginCompleted"/>.
		/// </summary>
		void EndCompleted(IAsyncResult asyncResult);
	}

	/// <summary>
	/// Contract for the client side of the asynchronous operation duplex communication.
	/// </summary>
	[ServiceContract(Name = "IRemoteAsyncService", CallbackContract = typeof(IRemoteAsyncCallback))]
	[ServiceKnownType(typeof(RemoteAsyncOp<SessionSyncData>))]
	[ServiceKnownType(typeof(ProfilerException))]
	public interface IRemoteAsyncServiceClient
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
		/// Async version of <see cref="ConnectToAgent"/>.
		/// </summary>
		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginConnectToAgent(Guid agentId, AsyncCallback callback, object asyncState);

		/// <summary>
		/// End method for <see cref="BeginConnectToAgent"/>.
		/// </summary>
		void EndConnectToAgent(IAsyncResult asyncResult);

		/// <summary>
		/// Cancel request sent by client
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void CancelRequested(RemoteAsyncOp asyncOp);

		/// <summary>
		/// Async version of <see cref="CancelRequested"/>.
		/// </summary>
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		IAsyncResult BeginCancelRequested(RemoteAsyncOp asyncOp, AsyncCallback callback, object asyncState);

		/// <summary>
		/// End method for <see cref="BeginCancelRequested"/>.
		/// </summary>
		void EndCancelRequested(IAsyncResult asyncResult);
	}
}
