using System;
using System.IO;

namespace GaltaVan.Profiler
{
	internal static class FileUtils
	{
		/// <summary>
		/// Deletes the file if it exists; a file that can't be deleted is left as it is.
		/// </summary>
		public static void MaybeDeleteFile(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
