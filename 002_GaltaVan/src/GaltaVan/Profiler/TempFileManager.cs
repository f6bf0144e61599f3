using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The session engine's temporary files and folders, tracked by <see cref="App.TempTracker"/>
	/// so that what a crashed session leaves behind is deleted on the next start.
	/// </summary>
	internal static class TempFileManager
	{
		/// <summary>
		/// Tracks a file before it is written, so a partial copy is still found and deleted.
		/// </summary>
		internal static void PrepareFile(string path)
		{
			App.TempTracker.TrackFileForDeletion(path);
		}

		internal static void DeleteFile(string path)
		{
			App.TempTracker.DeleteFileAndUntrack(path);
		}

		internal static string CreateFolder()
		{
			return App.TempTracker.CreateTrackedDirectory();
		}

		internal static void DeleteFolder(string path)
		{
			App.TempTracker.DeleteTrackedDirectory(path);
		}
	}
}
