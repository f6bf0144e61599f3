using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The plain session context: a list of the sessions attached to it.
	/// </summary>
	public class SessionContext : ISessionContext
	{
		private readonly List<ActiveSession> sessions = new List<ActiveSession>();
		private bool disposed;

		public void Attach(ActiveSession session)
		{
			lock (this.sessions)
			{
				// Attaching after Dispose throws. Detach and GetSessions still work afterwards and
				// see an empty list.
				if (this.disposed)
				{
					throw new ObjectDisposedException("SessionContext");
				}
				// A session that is already attached is not added a second time.
				if (!this.sessions.Contains(session))
				{
					this.sessions.Add(session);
				}
			}
		}

		public void Detach(ActiveSession session)
		{
			lock (this.sessions)
			{
				this.sessions.Remove(session);
			}
		}

		public ActiveSession[] GetSessions()
		{
			lock (this.sessions)
			{
				// Returns a copy, so callers can iterate while sessions are attached or detached.
				return this.sessions.ToArray();
			}
		}

		public void Dispose()
		{
			lock (this.sessions)
			{
				this.disposed = true;
				this.sessions.Clear();
			}
		}
	}
}
