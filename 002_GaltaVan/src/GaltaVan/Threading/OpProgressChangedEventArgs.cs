using System;

namespace GaltaVan.Threading
{
	public class OpProgressChangedEventArgs : EventArgs
	{
		private readonly OpProgress progress;

		/// <summary>
		/// Internal, so only this assembly creates progress events.
		/// </summary>
		internal OpProgressChangedEventArgs(OpProgress progress)
		{
			this.progress = progress;
		}

		public OpProgress Progress
		{
			get { return this.progress; }
		}
	}
}
