using System;
using System.Threading;

namespace GaltaVan.Threading
{
	/// <summary>
	/// An operation that runs off the caller's thread. It reports its progress through
	/// ProgressChanged and ends once: with a result, with the exception it threw, or cancelled (an
	/// OperationCanceledException as its error).
	/// </summary>
	public class AsyncOp
	{
		private readonly object syncRoot = new object();
		private readonly ManualResetEvent finishedEvent = new ManualResetEvent(false);
		private AsyncResult result;
		private Action<AsyncResult> resultCallbacks;
		private volatile bool cancelRequested;

		/// <summary>
		/// Raised on the thread that reports the progress; not raised once the operation has ended.
		/// </summary>
		public event OpProgressChangedEventHandler ProgressChanged;

		internal AsyncOp()
		{
		}

		/// <summary>
		/// True once the operation has ended without an error (and was not cancelled).
		/// </summary>
		public bool HasResult
		{
			get
			{
				AsyncResult finalResult = this.result;
				return finalResult != null && finalResult.Error == null;
			}
		}

		/// <summary>
		/// Hands the result to the callback when the operation ends, on the thread that ends it; if it
		/// has already ended, the callback is called at once on the calling thread.
		/// </summary>
		public void GetResult(Action<AsyncResult> callback)
		{
			lock (this.syncRoot)
			{
				if (this.result == null)
				{
					this.resultCallbacks += callback;
					return;
				}
			}
			callback(this.result);
		}

		/// <summary>
		/// Ends a pending operation at once as cancelled. The work itself is told through its
		/// TaskProgress, which throws an OperationCanceledException at its next report. An operation
		/// that has already ended is left as it is.
		/// </summary>
		public void Cancel()
		{
			if (this.result == null)
			{
				this.cancelRequested = true;
				this.Finish(new AsyncResult(new OperationCanceledException()));
			}
		}

		internal bool IsCancelRequested
		{
			get { return this.cancelRequested; }
		}

		/// <summary>
		/// The final result, or null while the operation is pending.
		/// </summary>
		internal AsyncResult Result
		{
			get { return this.result; }
		}

		/// <summary>
		/// Set once the operation has ended and its result callbacks have been called.
		/// </summary>
		internal WaitHandle FinishedHandle
		{
			get { return this.finishedEvent; }
		}

		internal void OnProgressChanged(OpProgress progress)
		{
			OpProgressChangedEventHandler handler = this.ProgressChanged;
			if (handler != null && this.result == null)
			{
				handler(this, new OpProgressChangedEventArgs(progress));
			}
		}

		/// <summary>
		/// The first result wins; later ones (e.g. the work ending after a cancel) are dropped.
		/// </summary>
		internal void Finish(AsyncResult finalResult)
		{
			Action<AsyncResult> callbacks;
			lock (this.syncRoot)
			{
				if (this.result != null)
				{
					return;
				}
				this.result = finalResult;
				callbacks = this.resultCallbacks;
				this.resultCallbacks = null;
			}
			try
			{
				if (callbacks != null)
				{
					callbacks(finalResult);
				}
			}
			finally
			{
				this.finishedEvent.Set();
			}
		}

		/// <summary>
		/// Runs the work on a thread-pool thread and ends the operation with what it returns or throws.
		/// </summary>
		internal void Start(Func<AsyncResult> work)
		{
			ThreadPool.QueueUserWorkItem(delegate(object state)
			{
				AsyncResult workResult;
				try
				{
					workResult = work();
				}
				catch (Exception ex)
				{
					workResult = new AsyncResult(ex);
				}
				this.Finish(workResult);
			});
		}
	}

	/// <summary>
	/// An operation that ends with a result of type T, handed over as an <see cref="AsyncResult{T}"/>.
	/// </summary>
	public class AsyncOp<T> : AsyncOp
	{
		internal AsyncOp()
		{
		}
	}
}
