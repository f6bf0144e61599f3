using System;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;

namespace A
{
	/// <summary>
	/// Observes tasks that nobody awaits, so their failures are not lost.
	/// </summary>
	internal static class SM
	{
		private static readonly ILogger log = LoggerManager.GetLogger("A.SM");

		/// <summary>
		/// A failure of the task is handed to the handler (the first inner exception).
		/// </summary>
		internal static void I(Task task, Action<Exception> exceptionHandler)
		{
			task.ContinueWith(t => exceptionHandler(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
		}

		/// <summary>
		/// A failure of the task is logged.
		/// </summary>
		internal static void I(Task task)
		{
			I(task, e => log.Error("Unobserved task failed.", e));
		}
	}
}
