using GaltaVan.Threading;

using TypeInstanceId = Graph.InstanceId;

namespace GaltaVan.Profiler.Memory
{
	/// <summary>
	/// What one session window shows and shares with its session: the session context its
	/// session attaches to, the lock that guards changes of that session, and the invoker its
	/// events are raised through.
	/// </summary>
	public class ProfilerComparison : SessionContext
	{
		private readonly SessionModifyLock modifyLock;

		public ProfilerComparison(EventInvoker eventInvoker)
		{
			this.modifyLock = new SessionModifyLock(ConcurrencyBehaviour.ThrowException, eventInvoker);
		}

		public SessionModifyLock ModifyLock
		{
			get { return modifyLock; }
		}

		public EventInvoker EventInvoker
		{
			get { return modifyLock.EventInvoker; }
		}

		/// <summary>
		/// The session shown, the first one attached; null while there is none.
		/// </summary>
		public ActiveSession PrimarySession
		{
			get
			{
				ActiveSession[] sessions = GetSessions();
				return sessions.Length > 0 ? sessions[0] : null;
			}
		}

		/// <summary>
		/// The snapshot the comparison shows: the latest snapshot of the primary session; null
		/// while there is none.
		/// </summary>
		public SnapshotHeader PrimarySnapshot
		{
			get
			{
				ActiveSession session = PrimarySession;
				if (session == null || session.SessionFile == null || session.SessionFile.LastSnapshot.IsEmpty)
					return null;
				return session.SessionFile.LastSnapshot;
			}
		}

		/// <summary>
		/// The instance of the primary snapshot with the id; null when the snapshot has no such
		/// instance. The snapshots' instances are held by the analysis model, which is not built,
		/// so no instance is ever found.
		/// </summary>
		public object GetTypeInstance(TypeInstanceId instanceId)
		{
			return null;
		}

		/// <summary>
		/// True while the session is being changed (started, stopped, collected).
		/// </summary>
		public bool IsModifying
		{
			get { return modifyLock.IsLocked; }
		}
	}
}
