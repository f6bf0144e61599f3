namespace GaltaVan.Profiler
{
	/// <summary>
	/// A process the session starts: its start info, its launcher and how far the start has
	/// come. Connecting processes are matched against these.
	/// </summary>
	internal sealed class PendingProcess
	{
		private readonly ProfileProcessStartInfo startInfo;
		private readonly ProfilerLauncher launcher;

		internal PendingProcess(ProfileProcessStartInfo startInfo, ProfilerLauncher launcher)
		{
			this.startInfo = startInfo;
			this.launcher = launcher;
		}

		internal ProfileProcessStartInfo StartInfo
		{
			get { return this.startInfo; }
		}

		internal ProfilerLauncher Launcher
		{
			get { return this.launcher; }
		}

		internal PendingProcessState State { get; set; }

		/// <summary>
		/// The id of the started process; 0 until it has started.
		/// </summary>
		internal int ProcessId { get; set; }
	}

	internal enum PendingProcessState
	{
		Starting = 0,
		Started = 1,
		Failed = 2
	}
}
