using System;
using System.Runtime.ExceptionServices;

using GaltaVan.Diagnostics;

namespace A
{
	/// <summary>
	/// The exception handler of the application object: exceptions are logged and handled as the
	/// action says; fatal exceptions are never handled.
	/// </summary>
	internal class LoggingExceptionHandler : IExceptionHandler
	{
		private readonly ILogger logger;

		internal LoggingExceptionHandler(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Returns false for a fatal exception, which the caller lets pass. ThrowIfUserMode throws
		/// the exception on (with its stack), as this process always serves a user; LogWarning
		/// logs a warning; Default and Continue log an error. All three then count as handled.
		/// </summary>
		public virtual bool HandleException(Exception e, UnexpectedExceptionAction unexpectedExceptionAction)
		{
			if (ExceptionManager.IsFatalException(e))
				return false;

			switch (unexpectedExceptionAction)
			{
				case UnexpectedExceptionAction.ThrowIfUserMode:
					logger.Error("Exception passed on to the user.", e);
					ExceptionDispatchInfo.Capture(e).Throw();
					break;
				case UnexpectedExceptionAction.LogWarning:
					logger.Warn(e.Message, e);
					break;
				default:
					logger.Error("Exception handled.", e);
					break;
			}
			return true;
		}

		public void UnhandledException(Exception e)
		{
			logger.Error("Unhandled exception.", e);
		}
	}
}
