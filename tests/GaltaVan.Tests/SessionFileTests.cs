using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GaltaVan.Profiler;
using Xunit;
using Serialized = GaltaVan.NetMemProfiler.Core.Serialization;

namespace GaltaVan.Tests
{
	public class SessionFileTests
	{
		/// <summary>
		/// AccumulatedRuntime is snapshotNo seconds, so snapshot 2 reads back with a
		/// RuntimeOnSnapshot of 2 s.
		/// </summary>
		private static Serialized.SnapshotHeader SerializedSnapshot(string name, int snapshotNo, Serialized.SnapshotCollection collection)
		{
			return new Serialized.SnapshotHeader
			{
				Name = name,
				Comment = "",
				SnapshotNo = snapshotNo,
				SnapshotCollection = collection,
				SnapshotTime = DateTime.UtcNow.ToString("u"),
				AccumulatedRuntime = TimeSpan.FromSeconds(snapshotNo).ToString()
			};
		}

		private static Serialized.SessionFileHeader SerializedHeader(string folder, params Serialized.SnapshotHeader[] snapshots)
		{
			return new Serialized.SessionFileHeader
			{
				Version = "4.6.44",
				InternalVersion = 1121,
				AbsolutePath = Path.Combine(folder, "Session.prfsession"),
				RelativePath = "Session.prfsession",
				SnapshotHeaders = snapshots
			};
		}

		[Fact]
		public void SessionFileIsWrittenAndReadBackWithItsSnapshotHeaders()
		{
			string folder = Path.Combine(Path.GetTempPath(), "GaltaVan.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// The header as a project holds it, with two snapshots; saved to its session file.
				SessionFileHeader file = new SessionFileHeader(null, SerializedHeader(folder,
					SerializedSnapshot("Before load", 1, Serialized.SnapshotCollection.FullGC),
					SerializedSnapshot("After load", 2, Serialized.SnapshotCollection.Gen0GC)), folder);
				file.Save();

				// Opened again from the path alone, as the session file tracker looks it up.
				SessionFileHeader reopened = new SessionFileHeader(null, file.FilePath);
				reopened.EnsureLoaded();
				SnapshotHeader[] snapshots = reopened.GetSnapshotHeaders();

				Assert.Equal(new[] { "Before load", "After load" }, Array.ConvertAll(snapshots, s => s.Name));
				Assert.Equal(new[] { 1, 2 }, Array.ConvertAll(snapshots, s => s.SnapshotNo));
				Assert.Equal(SnapshotCollection.Gen0GC, snapshots[1].Collection);
				Assert.Equal(TimeSpan.FromSeconds(2), snapshots[1].RuntimeOnSnapshot);
				// Each read-back header refers to the reopened file object, not to the one that
				// was saved.
				Assert.Same(reopened, snapshots[0].SessionFile);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void SessionsStartedAtOnceEachReserveTheirOwnSessionFile()
		{
			// Each profiling session takes the first free ActiveSessionN.prfsession in the temp folder.
			const int count = 8;
			// All eight tasks pass the barrier together, so they race for the same first free file
			// name.
			Barrier barrier = new Barrier(count);
			Task<SessionFileHeader>[] starts = new Task<SessionFileHeader>[count];
			for (int i = 0; i < count; i++)
			{
				// LongRunning gives each task its own thread. All eight can then block in the
				// barrier without waiting for the thread pool to grow.
				starts[i] = Task.Factory.StartNew(() =>
				{
					barrier.SignalAndWait();
					return new SessionFileHeader((ActiveSession)null, true, false);
				}, TaskCreationOptions.LongRunning);
			}
			try
			{
				Task.WaitAll(starts);
				string[] paths = Array.ConvertAll(starts, start => start.Result.FilePath);
				Assert.All(paths, path => Assert.True(File.Exists(path)));
				// Eight distinct paths means no two sessions reserved the same file.
				Assert.Equal(count, new HashSet<string>(paths).Count);
			}
			finally
			{
				foreach (Task<SessionFileHeader> start in starts)
				{
					// Only completed tasks have a Result. Reading one from a faulted task would
					// throw from the finally block and hide the first failure.
					if (start.Status == TaskStatus.RanToCompletion)
						File.Delete(start.Result.FilePath);
				}
			}
		}

		[Fact]
		public void InstanceTrackingAndProjectPathsKeepTheirMeaningThroughTheSerializedHeader()
		{
			// The serialized enum has Full = 0 and None = 2, the runtime one the other way round.
			string folder = Path.GetTempPath();
			Serialized.SessionFileHeader serialized = SerializedHeader(folder);
			serialized.InstanceTracking = Serialized.InstanceTracking.Full;
			serialized.AbsoluteProjectPath = Path.Combine(folder, "App.prfproj");
			serialized.RelativeProjectPath = "App.prfproj";

			SessionFileHeader file = new SessionFileHeader(null, serialized, folder);
			// The header is converted back to the serialized form, to check the enum mapping in
			// both directions.
			Serialized.SessionFileHeader saved = file.ToFileHeader(folder);

			Assert.Equal(InstanceTracking.Full, file.InstanceTracking);
			Assert.Equal(Serialized.InstanceTracking.Full, saved.InstanceTracking);
			// The project the session belongs to is saved again as it was read.
			Assert.Equal(serialized.AbsoluteProjectPath, saved.AbsoluteProjectPath);
			Assert.Equal("App.prfproj", saved.RelativeProjectPath);
		}
	}
}
