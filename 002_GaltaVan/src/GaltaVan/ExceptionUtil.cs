using System;

namespace GaltaVan
{
	/// <summary>
	/// Tells the exceptions a catch-all handler must let pass from those it may handle.
	/// </summary>
	public static class ExceptionUtil
	{
		/// <summary>
		/// True for exceptions that must never be swallowed (out of memory, stack overflow, thread
		/// abort, access violation), as <see cref="global::Metadata.ExceptionHelper.IsCritical"/>
		/// decides.
		/// </summary>
		public static bool IsFatal(this Exception exception)
		{
			return global::Metadata.ExceptionHelper.IsCritical(exception);
		}
	}
}
