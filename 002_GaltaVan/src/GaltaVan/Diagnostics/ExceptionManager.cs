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
	}
}
