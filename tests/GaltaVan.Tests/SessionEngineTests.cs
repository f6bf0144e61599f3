/*
 * Tests the profiling session engine end to end by launching real programs from a per-test
 * temporary folder. Each test builds an engine through CreateEngine and waits on its asynchronous
 * operations with a sixty-second bound. It then checks the engine's state, its stop reason, its
 * profiled processes and the snapshots handed to a recording snapshot manager. Child exit is
 * confirmed by polling the process table. xUnit creates a fresh instance for each test, so every
 * test gets its own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GaltaVan.Profiler;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests
{
	/// <summary>
	/// The session engine (ProfilerSessionImpl) driven as LocalActiveSession drives it, profiling
	/// real processes through the native profiler's stand-in.
	/// </summary>
	public class SessionEngineTests : IDisposable
	{
		/// <summary>
		/// Upper bound for every wait and exit poll, so a hung engine fails the test rather than
		/// blocking it indefinitely.
		/// </summary>
		private static readonly TimeSpan Long = TimeSpan.FromSeconds(60);

		private readonly string folder;

		public SessionEngineTests()
		{
			// The GUID in "N" format is 32 hex digits without dashes, which keeps the folders of
			// concurrent or repeated runs apart.
			this.folder = Path.Combine(Path.GetTempPath(), "SessionEngineTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(this.folder);
		}

		public void Dispose()
		{
			try
			{
				// Recursive delete; an IOException is ignored so that a leftover file cannot fail
				// a test that has already passed.
				Directory.Delete(this.folder, true);
			}
			catch (IOException)
			{
			}
		}


		/// <summary>
		/// Wraps a single application start info with default settings, so the session profiles
		/// exactly one program.
		/// </summary>
		private static ProfilerSessionImpl CreateEngine(string programPath, string arguments, RecordingSnapshotManager snapshots)
		{
			ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.Application, programPath);
			startInfo.ProgramArguments = arguments;
			return new ProfilerSessionImpl(new ProfileProcessStartInfo[] { startInfo }, new SessionSettings(), snapshots);
		}

		private static AsyncResult Wait(AsyncOp operation)
		{
			// Fails the test if the finished handle is not signaled within Long; only after that
			// is Result read.
			Assert.True(operation.FinishedHandle.WaitOne(Long));
			return operation.Result;
		}

		[Fact]
		public void StartRunsTheProgramUnderTheProfilerAndSnapshotsAreCollectedUntilTheStop()
		{
			RecordingSnapshotManager snapshots = new RecordingSnapshotManager();
			using (ProfilerSessionImpl engine = CreateEngine(SessionTests.CompileSleeper(this.folder), "30000", snapshots))
			{
				AsyncResult started = Wait(engine.StartAsync(Long));

				Assert.Null(started.Error);
				Assert.Equal(ActiveSessionState.Running, engine.State);
				ProfiledProcess process = Assert.Single(engine.GetProfiledProcesses());
				Assert.NotNull(process.Runtime);
				Assert.False(Process.GetProcessById(process.Info.Id).HasExited);

				// A second start is refused and leaves the running session alone.
				Assert.IsType<InvalidOperationException>(Wait(engine.StartAsync(Long)).Error);
				Assert.Equal(ActiveSessionState.Running, engine.State);

				// The collection result comes back as an AsyncResult<int> whose value is 1 here,
				// matching the single snapshot recorded under the name "#1".
				AsyncResult collected = Wait(engine.CollectSnapshotAsync(null, new SnapshotCollectOptions(SnapshotCollection.FullGC)));

				Assert.Equal(1, Assert.IsType<AsyncResult<int>>(collected).Result);
				SnapshotResult snapshot = Assert.Single(snapshots.Added);
				Assert.Equal("#1", snapshot.Name);
				Assert.True(snapshot.WorkingSet > 0);
				Assert.Contains(snapshot.Modules, module => Path.GetFileName(module.Path) == "mscorlib.dll");

				// With this flag set, the stop adds a peak snapshot named "#2 Peak" after the "#1"
				// collected above.
				engine.CollectPeakSnapshotOnExit = true;
				Assert.Null(Wait(engine.StopAsync()).Error);
				Assert.Equal(ActiveSessionState.Stopped, engine.State);
				Assert.Equal(ProfilerStopReason.Normal, engine.StopReason);
				Assert.Equal(new string[] { "#1", "#2 Peak" }, snapshots.Added.ConvertAll(added => added.Name).ToArray());
				// Exit is checked by polling rather than through HasExited, because the process
				// stays in the table until it is reaped.
				Assert.True(ExitsBefore(process.Info.Id, DateTime.UtcNow + Long));

				// A peak collection that comes after the close, when the process has no session
				// any more, collects nothing.
				engine.Close();
				engine.CollectPeakSnapshots(true, new ProfiledProcess[] { process }, TaskProgress.None);
				Assert.Equal(2, snapshots.Added.Count);
			}
		}

		[Fact]
		public void ProgramThatCannotBeStartedEndsTheSessionWithTheError()
		{
			string missing = Path.Combine(this.folder, "Missing.exe");
			using (ProfilerSessionImpl engine = CreateEngine(missing, "", new RecordingSnapshotManager()))
			{
				AsyncResult started = Wait(engine.StartAsync(Long));

				FileNotFoundException error = Assert.IsType<FileNotFoundException>(started.Error);
				Assert.Equal(missing, error.FileName);
				Assert.Equal(ActiveSessionState.Stopped, engine.State);
				Assert.Empty(engine.GetProfiledProcesses());
			}
		}

		[Fact]
		public void CancellingAPendingStartStopsTheSession()
		{
			// A native program never loads the .NET runtime, so the start keeps waiting for it.
			using (ProfilerSessionImpl engine = CreateEngine("/bin/sleep", "30", new RecordingSnapshotManager()))
			{
				// Minus one millisecond is the usual infinite timeout, so this start can end only
				// through the cancel below.
				ProfilerTask start = engine.StartAsync(TimeSpan.FromMilliseconds(-1));
				DateTime deadline = DateTime.UtcNow + Long;
				// The start is still pending, so poll until the engine reports its launched
				// process before cancelling.
				while (engine.GetProfiledProcesses().Length == 0 && DateTime.UtcNow < deadline)
				{
					Thread.Sleep(50);
				}
				ProfiledProcess process = Assert.Single(engine.GetProfiledProcesses());

				start.Cancel();

				Assert.IsType<OperationCanceledException>(Wait(start).Error);
				deadline = DateTime.UtcNow + Long;
				// The stop that follows cancellation can finish after the start's result arrives,
				// so the state is polled too.
				while (engine.State != ActiveSessionState.Stopped && DateTime.UtcNow < deadline)
				{
					Thread.Sleep(50);
				}
				Assert.Equal(ActiveSessionState.Stopped, engine.State);
				Assert.Equal(ProfilerStopReason.StartCanceled, engine.StopReason);
				Assert.True(ExitsBefore(process.Info.Id, DateTime.UtcNow + Long));
			}
		}

		/// <summary>
		/// A killed child is gone from the process table only once it has been reaped.
		/// </summary>
		private static bool ExitsBefore(int processId, DateTime deadline)
		{
			while (DateTime.UtcNow < deadline)
			{
				try
				{
					// GetProcessById throws ArgumentException once no process with that id exists;
					// while it still succeeds, the handle is disposed and the poll retries after
					// 50 ms.
					Process.GetProcessById(processId).Dispose();
				}
				catch (ArgumentException)
				{
					return true;
				}
				Thread.Sleep(50);
			}
			return false;
		}

		/// <summary>
		/// Records every added snapshot in arrival order; Reset empties the list and Update does
		/// nothing.
		/// </summary>
		private sealed class RecordingSnapshotManager : ISessionSnapshotManager
		{
			internal readonly List<SnapshotResult> Added = new List<SnapshotResult>();

			public void Reset()
			{
				this.Added.Clear();
			}

			public void Add(SnapshotResult snapshot, TaskProgress progress)
			{
				this.Added.Add(snapshot);
			}

			public void Update(SnapshotReference snapshot, SnapshotReference baseSnapshot, TaskProgress progress)
			{
			}
		}
	}
}
