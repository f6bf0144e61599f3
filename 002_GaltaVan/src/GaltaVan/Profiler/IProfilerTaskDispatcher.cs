using System.Threading;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Runs a session's tasks where its owner wants them run (e.g. the UI thread).
	/// </summary>
	internal interface IProfilerTaskDispatcher
	{
		/// <summary>
		/// Has the task run and sets doneEvent once it has finished.
		/// </summary>
		void Post(ProfilerTask task, ManualResetEvent doneEvent);
	}
}
