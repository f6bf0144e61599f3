using System;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The connection to the profiler inside one profiled process.
	/// </summary>
	internal abstract class ProfilerChannel : IDisposable
	{
		public abstract int ProcessId
		{
			get;
		}

		/// <summary>
		/// The exit code, once the process has exited; else null.
		/// </summary>
		public abstract int? ExitCode
		{
			get;
		}

		/// <summary>
		/// Fills the snapshot with what the profiler reads of the process now.
		/// </summary>
		public abstract void CollectSnapshot(SnapshotResult result, TaskProgress progress);

		/// <summary>
		/// Fills the snapshot with what the profiler read at the memory peak of the process;
		/// false when it has no peak.
		/// </summary>
		public abstract bool CollectPeakSnapshot(SnapshotResult result);

		/// <summary>
		/// Lets a process the profiler holds (e.g. after reporting memory leaks) run on.
		/// </summary>
		public abstract void Resume();

		/// <summary>
		/// Ends the profiled process, if it still runs.
		/// </summary>
		public abstract void Terminate();

		/// <summary>
		/// False when the process still runs after the timeout.
		/// </summary>
		public abstract bool WaitForExit(TimeSpan timeout);

		public abstract void Dispose();
	}
}
