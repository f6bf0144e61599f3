using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// How an <see cref="AsyncOp"/> ended: Error is null on success, the exception the work threw
	/// on failure, or an OperationCanceledException when the operation was cancelled.
	/// </summary>
	[Serializable]
	public class AsyncResult
	{
		private Exception error;

		internal AsyncResult(Exception error)
		{
			this.error = error;
		}

		public Exception Error
		{
			get { return this.error; }
		}
	}

	/// <summary>
	/// The result of an <see cref="AsyncOp{T}"/> that ended without an error.
	/// </summary>
	[Serializable]
	public class AsyncResult<T> : AsyncResult
	{
		private T result;

		internal AsyncResult(T result) : base(null)
		{
			this.result = result;
		}

		public T Result
		{
			get { return this.result; }
		}
	}
}
