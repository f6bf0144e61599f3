using System;
using System.ServiceModel;

using GaltaVan.Profiler;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// The agent side of a remote profiling session. The client creates a session from
	/// RemoteSessionCreateParams, starts it, collects snapshots and stops it; the agent reports
	/// each change of the session through the callback (SessionSyncDataGenerated) and the client
	/// reads the changes with GetSessionSyncData. A call for a session the agent does not hold is
	/// refused with a ProfilerFault.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IProfilerSessionCallbackClient))]
	public interface IProfilerSessionService : IRemoteAsyncService
	{
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		SessionId CreateSession(RemoteSessionCreateParams createParams);

		/// <summary>
		/// Returns when the first profiled process runs, or with a fault when the start fails.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void StartSession(SessionId sessionId);

		/// <summary>
		/// Returns the number of the collected snapshot.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		int CollectSnapshot(SessionId sessionId, SnapshotCollection collection);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void StopSession(SessionId sessionId);

		/// <summary>
		/// The parts of the session's sync data changed at or after fromChangeCount (0: all).
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		SessionSyncData GetSessionSyncData(SessionId sessionId, int fromChangeCount);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void CloseSession(SessionId sessionId);
	}

	/// <summary>
	/// Client view of <see cref="IProfilerSessionService"/>; the Begin/End pairs are the
	/// asynchronous forms of the operations that wait for the session.
	/// </summary>
	[ServiceContract(Name = "IProfilerSessionService", SessionMode = SessionMode.Required, CallbackContract = typeof(IProfilerSessionCallback))]
	public interface IProfilerSessionServiceClient : IRemoteAsyncServiceClient
	{
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		SessionId CreateSession(RemoteSessionCreateParams createParams);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void StartSession(SessionId sessionId);

		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginStartSession(SessionId sessionId, AsyncCallback callback, object asyncState);

		void EndStartSession(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		int CollectSnapshot(SessionId sessionId, SnapshotCollection collection);

		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginCollectSnapshot(SessionId sessionId, SnapshotCollection collection, AsyncCallback callback, object asyncState);

		int EndCollectSnapshot(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void StopSession(SessionId sessionId);

		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginStopSession(SessionId sessionId, AsyncCallback callback, object asyncState);

		void EndStopSession(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		SessionSyncData GetSessionSyncData(SessionId sessionId, int fromChangeCount);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		void CloseSession(SessionId sessionId);
	}
}
