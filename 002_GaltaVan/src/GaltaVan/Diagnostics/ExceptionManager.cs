using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Tells the exceptions a catch-all handler must let pass (see Metadata.ExceptionHelper).
	/// </summary>
	public static class ExceptionManager
	{
		public static bool IsFatalException(Exception exception)
		{
			return global::Metadata.ExceptionHelper.IsCritical(exception);
		}

		/// <summary>
		/// Reports an exception no handler expected: it is logged as an error.
		/// </summary>
		public static void UnexpectedException(Exception exception)
		{
			LoggerManager.GetLogger(typeof(ExceptionManager).FullName).Error("Unexpected exception.", exception);
		}
	}
}
