using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Raised when the program to profile allows a single instance only and an instance of it is
	/// already running; a handler sets Cancel to give up the start.
	/// </summary>
	public class SingleProcessApplicationRunningEventArgs : EventArgs
	{
		private readonly GaltaVan.Diagnostics.ProcessInfo runningProcess;

		public SingleProcessApplicationRunningEventArgs(GaltaVan.Diagnostics.ProcessInfo runningProcess)
		{
			this.runningProcess = runningProcess;
		}

		public GaltaVan.Diagnostics.ProcessInfo RunningProcess
		{
			get { return this.runningProcess; }
		}

		public bool Cancel { get; set; }
	}
}
