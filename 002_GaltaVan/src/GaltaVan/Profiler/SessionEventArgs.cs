using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Event data that names the session the event is about.
	/// </summary>
	public class SessionEventArgs : EventArgs
	{
		private readonly ActiveSession session;

		public SessionEventArgs(ActiveSession session)
		{
			this.session = session;
		}

		public ActiveSession Session
		{
			get { return this.session; }
		}
	}
}
