using System;
using GaltaVan.Profiler.RealTime.Series;


namespace GaltaVan.Profiler.RealTime.PerfCounters
{
    /// <summary>
    /// A buffer of performance counter samples tied to one process and one counter instance.
    /// </summary>
    public interface IPerfCounterBuffer
    {
        /// <summary>
        /// Identifies the buffer among the buffers of the session.
        /// </summary>
        BufferId BufferId { get; }

        /// <summary>
        /// The profiled process whose counter is buffered.
        /// </summary>
        SessionProcessId ProcessId { get; }

        /// <summary>
        /// Name of the counter instance. It matters when the counter type is Named or Process.
        /// </summary>
        string InstanceName { get; }
    }

    /// <summary>
	/// Specifies the type of instance of a performance counter.
    /// </summary>
    public enum PerfCounterInstanceType
	{
		/// <summary>
		/// The instance type has not been determined.
		/// </summary>
		Unknown = 0,
		
		/// <summary>
		/// There's no instance, and the counter should only be shown as a single counter.
		/// </summary>
		Single,

		/// <summary>
		/// The counter has named instances.
		/// </summary>
		Named,

		/// <summary>
		/// The counter is a process counter, which means that the performance counter is likely to point
		/// to the instance of the profiled process.
		/// </summary>
		Process
	}
}
