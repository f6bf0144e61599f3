namespace GaltaVan.Threading
{
	/// <summary>
	/// Represents a method that is called when cancel is requested.
	/// </summary>
	public delegate void CancelCallback();

	/// <summary>
	/// Specifies the behaviour when attempting to post to <see cref="AsyncOp"/> when another operation is active.
	/// </summary>
	public enum ConcurrencyBehaviour
	{
		/// <summary>
		/// Throws a <see cref="TaskActiveException"/>.
		/// </summary>
		ThrowException,

		/// <summary>
		/// Waits for the active operation to finish before executing the new operation.
		/// </summary>
		WaitForFinished,
	}

	/// <summary>
	/// Specifies a method that has no parameters and returns an object.
	/// </summary>
	public delegate object ObjectFunc();
}
