namespace GaltaVan.Threading
{
	/// <summary>
	/// Represents a method that has a single OpInfoToken argument and no return type.
	/// </summary>
	public delegate void OpInfoMethodInvoker(OpInfoToken opInfo);

	/// <summary>
	/// Represents a method that has a single OpInfoToken argument and a TResult return type.
	/// </summary>
	public delegate TResult OpInfoMethodInvoker<TResult>(OpInfoToken opInfo);

	/// <summary>
	/// Represents a method that has a single AsyncOp argument and no return type.
	/// </summary>
	public delegate void AsyncOpMethodInvoker(AsyncOp opInfo);

	/// <summary>
	/// Represents a method that has a single AsyncOp argument and a TResult return type.
	/// </summary>
	public delegate TResult AsyncOpMethodInvoker<TResult>(AsyncOp<TResult> opInfo);
}
