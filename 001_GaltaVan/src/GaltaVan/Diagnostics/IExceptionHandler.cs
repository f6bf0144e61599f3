using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// What a handler does with an exception nobody expected.
	/// </summary>
	public enum UnexpectedExceptionAction
	{
		/// <summary>
		/// As the handler decides.
		/// </summary>
		Default,

		/// <summary>
		/// Reported, and the program goes on.
		/// </summary>
		Continue,

		/// <summary>
		/// Thrown on to the caller when a user is served.
		/// </summary>
		ThrowIfUserMode,

		/// <summary>
		/// Only logged as a warning.
		/// </summary>
		LogWarning
	}

	/// <summary>
	/// Handles the exceptions caught where no caller can take them.
	/// </summary>
	public interface IExceptionHandler
	{
		/// <summary>
		/// Returns true when the exception has been handled; false when the caller must let it
		/// pass.
		/// </summary>
		bool HandleException(Exception e, UnexpectedExceptionAction unexpectedExceptionAction);

		/// <summary>
		/// Reports an exception that no handler took.
		/// </summary>
		void UnhandledException(Exception e);
	}
}
