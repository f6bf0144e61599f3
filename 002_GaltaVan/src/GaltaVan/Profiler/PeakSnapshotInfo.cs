using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A new memory peak reported by the profiler of a process: the process, the memory in use
	/// at the peak and when it was reached.
	/// </summary>
	public sealed class PeakSnapshotInfo
	{
		private readonly SessionProcessId processId;
		private readonly long memoryUsage;
		private readonly DateTime time;

		internal PeakSnapshotInfo(SessionProcessId processId, long memoryUsage, DateTime time)
		{
			this.processId = processId;
			this.memoryUsage = memoryUsage;
			this.time = time;
		}

		public SessionProcessId ProcessId
		{
			get { return this.processId; }
		}

		public long MemoryUsage
		{
			get { return this.memoryUsage; }
		}

		public DateTime Time
		{
			get { return this.time; }
		}
	}
}
