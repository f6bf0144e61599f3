using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Waits for operations without a user interface: their progress messages and errors go to the
	/// logger. There is no cancel to offer, so the wait behaviour is not used.
	/// </summary>
	public class ConsoleAsyncOpWaiter : IAsyncOpWaiter
	{
		private readonly ILogger logger;

		public ConsoleAsyncOpWaiter(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Blocks until every operation has ended, the continue event (when given) is set, or the
		/// time-out has passed; a negative time-out waits without a limit. On time-out the wait
		/// gives up and returns with the operations still pending.
		/// </summary>
		public virtual void WaitForOperations(IEnumerable<AsyncOp> operations, WaitBehavior cancelBehavior, TimeSpan timeout, ManualResetEvent continueEvent)
		{
			List<AsyncOp> pending = new List<AsyncOp>(operations);
			OpProgressChangedEventHandler progressHandler = new OpProgressChangedEventHandler(this.OnProgressChanged);
			foreach (AsyncOp operation in pending)
			{
				operation.ProgressChanged += progressHandler;
			}
			try
			{
				Stopwatch elapsed = Stopwatch.StartNew();
				foreach (AsyncOp operation in pending)
				{
					WaitHandle[] handles = continueEvent != null
						? new WaitHandle[] { operation.FinishedHandle, continueEvent }
						: new WaitHandle[] { operation.FinishedHandle };
					int index = WaitHandle.WaitAny(handles, GetRemainingMilliseconds(timeout, elapsed));
					if (index == WaitHandle.WaitTimeout)
					{
						this.logger.Warn(string.Format("Gave up waiting for the operation after {0}.", timeout));
						return;
					}
					if (index == 1)
					{
						return;
					}
				}
			}
			finally
			{
				foreach (AsyncOp operation in pending)
				{
					operation.ProgressChanged -= progressHandler;
				}
			}
		}

		public void ShowOperationError(Exception error)
		{
			this.logger.Error(error.Message, error);
		}

		private void OnProgressChanged(object sender, OpProgressChangedEventArgs e)
		{
			OpProgress child = e.Progress.ChildProgress;
			this.logger.Info(child != null ? e.Progress.Message + ": " + child.Message : e.Progress.Message);
		}

		private static int GetRemainingMilliseconds(TimeSpan timeout, Stopwatch elapsed)
		{
			if (timeout < TimeSpan.Zero || timeout.TotalMilliseconds >= int.MaxValue)
			{
				return Timeout.Infinite;
			}
			return (int)Math.Max(0, (timeout - elapsed.Elapsed).TotalMilliseconds);
		}
	}
}
