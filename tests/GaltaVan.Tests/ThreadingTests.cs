using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests
{
	public class ThreadingTests
	{
		/// <summary>
		/// Bounds every wait, so a lost callback fails the test instead of hanging it.
		/// </summary>
		private static readonly TimeSpan Long = TimeSpan.FromSeconds(10);

		private static AsyncResult WaitForResult(AsyncOp operation)
		{
			AsyncResult received = null;
			using (var done = new ManualResetEvent(false))
			{
				// The callback may run on another thread. received is read only after the event is
				// set.
				operation.GetResult(result => { received = result; done.Set(); });
				Assert.True(done.WaitOne(Long));
			}
			return received;
		}

		[Fact]
		public void OperationRunsOffTheCallersThreadAndHandsOverItsResult()
		{
			int callerThread = Thread.CurrentThread.ManagedThreadId;
			// Starts equal to the caller's id, so work that never ran fails the NotEqual below.
			int workThread = callerThread;
			ProfilerTask<int> task = ProfilerTask.FromFunc(progress =>
			{
				workThread = Thread.CurrentThread.ManagedThreadId;
				return 42;
			});

			AsyncResult result = WaitForResult(task);

			Assert.Equal(42, Assert.IsType<AsyncResult<int>>(result).Result);
			Assert.Null(result.Error);
			Assert.True(task.HasResult);
			Assert.NotEqual(callerThread, workThread);
		}

		[Fact]
		public void FailingOperationHandsOverItsException()
		{
			var thrown = new InvalidOperationException("boom");
			ProfilerTask task = ProfilerTask.FromAction(progress => { throw thrown; });

			Assert.Same(thrown, WaitForResult(task).Error);
			Assert.False(task.HasResult);
		}

		[Fact]
		public void CancelEndsAPendingOperation()
		{
			using (var release = new ManualResetEvent(false))
			{
				ProfilerTask task = ProfilerTask.FromAction(progress => release.WaitOne(Long));

				// Cancelled while the work is still blocked. The result is the cancellation even
				// though the work has not returned.
				task.Cancel();

				Assert.IsType<OperationCanceledException>(WaitForResult(task).Error);
				Assert.False(task.HasResult);
				// Set releases the blocked work, so it does not hold a thread for the full 10 s.
				release.Set();
			}
		}

		[Fact]
		public void ProgressEventsArriveInOrder()
		{
			var reports = new List<string>();
			using (var start = new ManualResetEvent(false))
			{
				// The work waits for the start signal, so ProgressChanged is subscribed before the
				// first report.
				ProfilerTask task = ProfilerTask.FromAction(progress =>
				{
					start.WaitOne(Long);
					progress.BeginOperation("Starting", ProgressType.Indeterminate, false);
					TaskProgress step = progress.CreateSubOperation("Waiting", ProgressType.Indeterminate, false);
					step.Complete();
					progress.BeginOperation("Collecting", ProgressType.Indeterminate, false);
				});
				task.ProgressChanged += (sender, e) => reports.Add(
					e.Progress.ChildProgress != null ? e.Progress.Message + "/" + e.Progress.ChildProgress.Message : e.Progress.Message);
				start.Set();
				WaitForResult(task);
			}

			// Completing the sub-operation reports the parent alone again, hence the second
			// "Starting".
			Assert.Equal(new[] { "Starting", "Starting/Waiting", "Starting", "Collecting" }, reports);
		}

		[Fact]
		public void ConsoleWaiterWaitsForTheOperation()
		{
			var waiter = new ConsoleAsyncOpWaiter(LoggerManager.NullLogger);
			ProfilerTask<int> task = ProfilerTask.FromFunc(progress => { Thread.Sleep(200); return 1; });

			waiter.WaitForOperations(new AsyncOp[] { task }, WaitBehavior.Default, Long, null);

			Assert.True(task.HasResult);
		}

		[Fact]
		public void ConsoleWaiterGivesUpAtItsTimeOut()
		{
			var waiter = new ConsoleAsyncOpWaiter(LoggerManager.NullLogger);
			using (var release = new ManualResetEvent(false))
			{
				ProfilerTask task = ProfilerTask.FromAction(progress => release.WaitOne(Long));
				Stopwatch watch = Stopwatch.StartNew();

				waiter.WaitForOperations(new AsyncOp[] { task }, WaitBehavior.Default, TimeSpan.FromMilliseconds(300), null);

				// 250 allows timer slack under the 300 ms timeout. 5000 is far below the 10 s the
				// work blocks, so the waiter did not wait for it.
				Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
				Assert.False(task.HasResult);
				release.Set();
			}
		}
	}
}
