using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Checks the folders that the profiler folders' settings name.
	/// </summary>
	internal static class FolderValidator
	{
		/// <summary>
		/// Whether the folder holds the debugger engine.
		/// </summary>
		internal static bool CheckDbgLocation(string folder, bool is64Bit)
		{
			return File.Exists(Path.Combine(folder, "dbgeng.dll"));
		}
	}
}
