using System;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;

namespace A
{
	/// <summary>
	/// Observes tasks that nobody awaits, so their failures are not lost.
	/// </summary>
	internal static class TaskObserver
	{
		private static readonly ILogger log = LoggerManager.GetLogger("A.TaskObserver");

		/// <summary>
		/// A failure of the task is handed to the handler (the first inner exception).
		/// </summary>
		internal static void Observe(Task task, Action<Exception> exceptionHandler)
		{
			task.ContinueWith(t => exceptionHandler(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
		}

		/// <summary>
		/// A failure of the task is logged.
		/// </summary>
		internal static void Observe(Task task)
		{
			Observe(task, e => log.Error("Unobserved task failed.", e));
		}
	}
}
