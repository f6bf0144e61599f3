using System;
using System.Runtime.ExceptionServices;
using System.Threading;

using GaltaVan.NetMemProfiler;

namespace GaltaVan.Threading
{
	/// <summary>
	/// A task begun with <see cref="ProfilerTaskScheduler.BeginTask"/>; disposing it ends the task.
	/// </summary>
	public sealed class ProfilerAsyncTask : IDisposable
	{
		private readonly ProfilerTaskScheduler scheduler;
		private bool disposed;

		internal ProfilerAsyncTask(ProfilerTaskScheduler scheduler)
		{
			this.scheduler = scheduler;
		}

		/// <summary>
		/// Waits with the scheduler's waiter until the operation ends, then deals with its error as
		/// errorAction says: shown by the waiter, thrown here, or ignored. A cancelled operation
		/// has no error to deal with.
		/// </summary>
		public void WaitForFinished(AsyncOp operation, ErrorAction errorAction)
		{
			IAsyncOpWaiter waiter = this.scheduler.AsyncWaiter;
			waiter.WaitForOperations(new AsyncOp[] { operation }, this.scheduler.SynchronousWait ? WaitBehavior.SynchronousWait : WaitBehavior.Default, Timeout.InfiniteTimeSpan, null);
			AsyncResult result = operation.Result;
			if (result == null || result.Error == null || result.Error is OperationCanceledException)
			{
				return;
			}
			if (errorAction == ErrorAction.ShowMessage)
			{
				waiter.ShowOperationError(result.Error);
			}
			else if (errorAction == ErrorAction.Throw)
			{
				ExceptionDispatchInfo.Capture(result.Error).Throw();
			}
		}

		public void Dispose()
		{
			if (!this.disposed)
			{
				this.disposed = true;
				this.scheduler.EndTask();
			}
		}
	}
}
