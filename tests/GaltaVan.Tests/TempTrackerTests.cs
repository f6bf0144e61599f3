using System.IO;
using App;
using Microsoft.Win32;
using Xunit;

namespace GaltaVan.Tests
{
	public class TempTrackerTests
	{
		/// <summary>
		/// The tracker keeps its lists under this key, as the multi-string values TempFile and
		/// TempDirs.
		/// </summary>
		private const string RegKey = @"Software\GaltaVan\MemProfiler4";

		private static string[] Tracked(string valueName)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
			{
				// The value is absent once the last entry is removed, so an empty array is the
				// default.
				return (string[])key.GetValue(valueName, new string[0]);
			}
		}

		[Fact]
		public void TrackedFileIsDeletedByCleanupAndUntracked()
		{
			string file = Path.GetTempFileName();
			TempTracker.TrackFileForDeletion(file);
			Assert.Contains(file, Tracked("TempFile"));

			TempTracker.CleanupPendingItems();

			Assert.False(File.Exists(file));
			Assert.DoesNotContain(file, Tracked("TempFile"));
		}

		[Fact]
		public void TrackedDirectoryIsCreatedAndDeletedWithItsContent()
		{
			string dir = TempTracker.CreateTrackedDirectory(Path.GetTempPath());
			File.WriteAllText(Path.Combine(dir, "data.bin"), "x");
			Assert.Contains(dir, Tracked("TempDirs"));

			TempTracker.DeleteTrackedDirectory(dir);

			Assert.False(Directory.Exists(dir));
			Assert.DoesNotContain(dir, Tracked("TempDirs"));
		}

		[Fact]
		public void DeletingAFileUntracksOnlyThatFile()
		{
			string first = Path.GetTempFileName();
			string second = Path.GetTempFileName();
			TempTracker.TrackFileForDeletion(first);
			TempTracker.TrackFileForDeletion(second);

			TempTracker.DeleteFileAndUntrack(first);

			Assert.False(File.Exists(first));
			Assert.DoesNotContain(first, Tracked("TempFile"));
			Assert.Contains(second, Tracked("TempFile"));
			// Removed so it stays neither on disk nor in the tracked list.
			TempTracker.DeleteFileAndUntrack(second);
		}
	}
}
