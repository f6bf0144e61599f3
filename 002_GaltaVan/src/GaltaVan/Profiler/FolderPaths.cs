using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Paths of the system's special folders; empty when the folder does not exist here.
	/// </summary>
	internal static class FolderPaths
	{
		public static string GetFolderPath(Environment.SpecialFolder folder)
		{
			return Environment.GetFolderPath(folder);
		}
	}
}
