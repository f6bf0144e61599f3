using System;
using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Argument checks that throw before an argument is used.
	/// </summary>
	internal static class ArgumentValidation
	{
		public static void AssertFileExists(string path, string paramName)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException(paramName);
			}
			if (!File.Exists(path))
			{
				throw new FileNotFoundException("The file \"" + path + "\" does not exist.", path);
			}
		}
	}
}
