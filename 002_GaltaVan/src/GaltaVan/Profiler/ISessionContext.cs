using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// What the sessions of one host or window share: the sessions attached to it are the ones it
	/// keeps data for. Disposed by the session that owns it.
	/// </summary>
	public interface ISessionContext : IDisposable
	{
		void Attach(ActiveSession session);

		void Detach(ActiveSession session);

		ActiveSession[] GetSessions();
	}
}
