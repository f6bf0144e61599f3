using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Raised by <see cref="ActiveSession.StateChanged"/>: the state the session is in now.
	/// </summary>
	public class SessionStateEventArgs : EventArgs
	{
		private readonly ActiveSessionState state;

		public SessionStateEventArgs(ActiveSessionState state)
		{
			this.state = state;
		}

		public ActiveSessionState State
		{
			get { return this.state; }
		}
	}
}
