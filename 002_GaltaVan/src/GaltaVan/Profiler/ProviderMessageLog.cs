using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The messages a session reports about its processes (e.g. "Process 'x' connected."), in the
	/// order they came.
	/// </summary>
	public sealed class ProviderMessageLog
	{
		private readonly List<string> messages = new List<string>();

		/// <summary>
		/// Raised on the thread that adds the message.
		/// </summary>
		public event EventHandler MessageAdded;

		public void AddMessage(string message)
		{
			lock (this.messages)
			{
				this.messages.Add(message);
			}
			EventHandler handler = this.MessageAdded;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public string[] GetMessages()
		{
			lock (this.messages)
			{
				return this.messages.ToArray();
			}
		}
	}
}
