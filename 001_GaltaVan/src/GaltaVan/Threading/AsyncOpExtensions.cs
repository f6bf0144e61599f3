using System.Threading.Tasks;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Awaits the session's operations.
	/// </summary>
	public static class AsyncOpExtensions
	{
		/// <summary>
		/// A task that ends when the operation does: with its error, cancelled, or done.
		/// </summary>
		public static Task AsTask(this AsyncOp operation)
		{
			TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
			operation.GetResult(result =>
			{
				if (result.Error is System.OperationCanceledException)
					completion.TrySetCanceled();
				else if (result.Error != null)
					completion.TrySetException(result.Error);
				else
					completion.TrySetResult(true);
			});
			return completion.Task;
		}
	}
}
