using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A status message of the session, for the window or log that shows the session's progress.
	/// </summary>
	public class StatusMessageEventArgs : EventArgs
	{
		private readonly string message;

		public StatusMessageEventArgs(string message)
		{
			this.message = message;
		}

		public string Message
		{
			get { return this.message; }
		}
	}
}
