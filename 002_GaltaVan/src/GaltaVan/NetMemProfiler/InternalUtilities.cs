using System;
using System.IO;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// Folder and file name helpers of the profiler's settings and project classes.
	/// </summary>
	internal static class InternalUtilities
	{
		/// <summary>
		/// Gets the path of a special folder of the current user, or an empty string when the
		/// system has none for it.
		/// </summary>
		internal static string GetSpecialFolder(Environment.SpecialFolder folder)
		{
			return Environment.GetFolderPath(folder);
		}

		/// <summary>
		/// Tells whether <paramref name="name"/> can name a file inside a folder: not empty, no
		/// invalid file name characters, no folder separators and not "." or "..".
		/// </summary>
		internal static bool IsValidChildFileName(string name)
		{
			if (string.IsNullOrEmpty(name) || name.Trim().Length == 0)
				return false;

			if (name == "." || name == "..")
				return false;

			if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				return false;

			// Both separators are checked, since GetInvalidFileNameChars does not list the
			// backslash on every platform.
			return name.IndexOf('\\') < 0 && name.IndexOf('/') < 0;
		}
	}
}
