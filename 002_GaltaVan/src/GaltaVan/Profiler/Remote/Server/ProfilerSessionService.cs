using System;
using System.Collections.Generic;
using System.ServiceModel;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.Security;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// The agent's session service: runs the sessions that remote clients create, each on its own
	/// RemoteSessionImpl, and tells the client that created a session of each package of session
	/// changes through its callback. A call for a session the agent does not hold, and any
	/// failure of a session operation, is refused with a ProfilerFault.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	internal sealed class ProfilerSessionService : IProfilerSessionService
	{
		private static readonly ILogger logger = LoggerManager.GetLogger("GaltaVan.Profiler.Remote.Server.ProfilerSessionService");

		/// <summary>
		/// How long StartSession waits for the first process to run.
		/// </summary>
		private static readonly TimeSpan startTimeout = TimeSpan.FromMinutes(1);

		private readonly Dictionary<SessionId, RemoteSessionImpl> sessions = new Dictionary<SessionId, RemoteSessionImpl>();
		private readonly RightsManager rightsManager = RightsManager.Instance;

		/// <summary>
		/// Raised when a session is created or closed.
		/// </summary>
		internal event EventHandler SessionsChanged;

		internal int SessionCount
		{
			get
			{
				lock (this.sessions)
				{
					return this.sessions.Count;
				}
			}
		}

		public SessionId CreateSession(RemoteSessionCreateParams createParams)
		{
			this.rightsManager.DemandProfile(null);
			if (createParams == null || createParams.StartInfos == null || createParams.StartInfos.Length == 0)
			{
				throw CreateFault("The session has nothing to profile.");
			}

			ProfileProcessStartInfo[] startInfos = new ProfileProcessStartInfo[createParams.StartInfos.Length];
			for (int i = 0; i < startInfos.Length; i++)
			{
				startInfos[i] = new ProfileProcessStartInfo(createParams.StartInfos[i]);
			}
			SessionSettings settings = createParams.SessionSettings != null ? new SessionSettings(createParams.SessionSettings) : new SessionSettings();

			SessionId sessionId = SessionId.NewId();
			RemoteSessionImpl session = new RemoteSessionImpl(sessionId, startInfos, settings);
			OperationContext context = OperationContext.Current;
			IProfilerSessionCallbackClient callback = context != null ? context.GetCallbackChannel<IProfilerSessionCallbackClient>() : null;
			if (callback != null)
			{
				session.SyncDataGenerated += delegate(object sender, SessionSyncDataEventArgs e)
				{
					NotifySyncDataGenerated(callback, e.SyncData);
				};
			}

			lock (this.sessions)
			{
				this.sessions.Add(sessionId, session);
			}
			logger.Info("Remote session " + sessionId + " created.");
			this.OnSessionsChanged();
			return sessionId;
		}

		public void StartSession(SessionId sessionId)
		{
			this.rightsManager.DemandProfile(null);
			RemoteSessionImpl session = this.GetSession(sessionId);
			Wait(session.StartAsync(startTimeout));
		}

		public int CollectSnapshot(SessionId sessionId, SnapshotCollection collection)
		{
			this.rightsManager.DemandProfile(null);
			RemoteSessionImpl session = this.GetSession(sessionId);
			ProfilerTask<int> task = session.CollectSnapshotAsync(null, new SnapshotCollectOptions(collection));
			return ((AsyncResult<int>)Wait(task)).Result;
		}

		public void StopSession(SessionId sessionId)
		{
			this.rightsManager.DemandProfile(null);
			RemoteSessionImpl session = this.GetSession(sessionId);
			Wait(session.StopAsync());
		}

		public SessionSyncData GetSessionSyncData(SessionId sessionId, int fromChangeCount)
		{
			this.rightsManager.DemandView(null);
			return this.GetSession(sessionId).CreateSyncData(fromChangeCount);
		}

		public void CloseSession(SessionId sessionId)
		{
			this.rightsManager.DemandProfile(null);
			RemoteSessionImpl session = this.GetSession(sessionId);
			lock (this.sessions)
			{
				this.sessions.Remove(sessionId);
			}
			session.Close();
			logger.Info("Remote session " + sessionId + " closed.");
			this.OnSessionsChanged();
		}

		/// <summary>
		/// The agent is reached directly, not through a relay that an agent connected to first, so
		/// there is no agent id to check.
		/// </summary>
		public void ConnectToAgent(Guid agentId)
		{
		}

		/// <summary>
		/// The session operations run to their end within the call, so there is no pending
		/// operation to cancel.
		/// </summary>
		public void CancelRequested(RemoteAsyncOp asyncOp)
		{
		}

		/// <summary>
		/// Closes every session (the agent stops).
		/// </summary>
		internal void CloseAll()
		{
			List<RemoteSessionImpl> closing;
			lock (this.sessions)
			{
				closing = new List<RemoteSessionImpl>(this.sessions.Values);
				this.sessions.Clear();
			}
			foreach (RemoteSessionImpl session in closing)
			{
				session.Close();
			}
			if (closing.Count > 0)
			{
				this.OnSessionsChanged();
			}
		}

		private RemoteSessionImpl GetSession(SessionId sessionId)
		{
			lock (this.sessions)
			{
				RemoteSessionImpl session;
				if (this.sessions.TryGetValue(sessionId, out session))
				{
					return session;
				}
			}
			throw CreateFault("Unknown session " + sessionId + ".");
		}

		/// <summary>
		/// Waits until the engine's task has ended; a task that failed is refused with a fault
		/// carrying its error.
		/// </summary>
		private static AsyncResult Wait(AsyncOp task)
		{
			task.FinishedHandle.WaitOne();
			AsyncResult result = task.Result;
			if (result.Error != null)
			{
				logger.Warn("Remote session operation failed.", result.Error);
				throw new FaultException<ProfilerFault>(new ProfilerFault(result.Error), result.Error.Message);
			}
			return result;
		}

		private static FaultException<ProfilerFault> CreateFault(string message)
		{
			return new FaultException<ProfilerFault>(new ProfilerFault(message), message);
		}

		/// <summary>
		/// A client that has gone away is not told; the session runs on until it is closed.
		/// </summary>
		private static void NotifySyncDataGenerated(IProfilerSessionCallbackClient callback, SessionSyncData syncData)
		{
			int streamsChangeCount = syncData.StreamsInfo != null ? syncData.StreamsInfo.SyncChangeCount : 0;
			try
			{
				callback.SessionSyncDataGenerated(syncData.SessionId, syncData.SyncChangeCount, streamsChangeCount);
			}
			catch (CommunicationException x)
			{
				logger.Warn("Failed to notify the client of session changes.", x);
			}
			catch (TimeoutException x)
			{
				logger.Warn("Failed to notify the client of session changes.", x);
			}
			catch (ObjectDisposedException x)
			{
				logger.Warn("Failed to notify the client of session changes.", x);
			}
		}

		private void OnSessionsChanged()
		{
			EventHandler handler = this.SessionsChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
