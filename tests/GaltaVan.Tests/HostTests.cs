using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using App;
using EltenorCore;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler;
using Xunit;

namespace GaltaVan.Tests
{
	/// <summary>
	/// The session host as nmpcore runs it: ProfilerSessionHost.Run on a window thread with logging
	/// configured by ConfigureLogging, driven through the buttons of its main window.
	/// </summary>
	public class HostTests : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

		/// <summary>
		/// Mono's Windows Forms posts every synchronization-context call to the first thread that
		/// made a window, so the hosts of all tests run one after another on one window thread, as
		/// nmpcore's host runs on its main thread.
		/// </summary>
		private static readonly BlockingCollection<ThreadStart> windowThreadWork = StartWindowThread();
		private readonly string folder = Path.Combine(Path.GetTempPath(), "GaltaVan.Tests", Guid.NewGuid().ToString("N"));
		private readonly string sleeper;
		private readonly Form[] formsBefore;
		private readonly ManualResetEvent hostEnded = new ManualResetEvent(false);
		private ProfilerSessionHost host;
		private MainForm form;
		private string sessionFilePath;

		public HostTests()
		{
			Directory.CreateDirectory(this.folder);
			this.sleeper = SessionTests.CompileSleeper(this.folder);
			this.formsBefore = Application.OpenForms.Cast<Form>().ToArray();
		}

		public void Dispose()
		{
			// Stopped from the window, the session ends inside Run's message loop, so nothing it
			// posts to the window thread is left for the next test's host.
			if (!this.hostEnded.WaitOne(0) && this.form != null)
			{
				this.Click("Stop");
				this.hostEnded.WaitOne(Timeout);
			}
			LoggerManager.Init();
			if (this.sessionFilePath != null)
			{
				File.Delete(this.sessionFilePath);
			}
			Directory.Delete(this.folder, true);
		}

		private static BlockingCollection<ThreadStart> StartWindowThread()
		{
			BlockingCollection<ThreadStart> work = new BlockingCollection<ThreadStart>();
			Thread thread = new Thread(delegate()
			{
				foreach (ThreadStart item in work.GetConsumingEnumerable())
				{
					item();
				}
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return work;
		}

		/// <summary>
		/// Runs a host for the sleeper (sleeping the milliseconds given) on the window thread.
		/// </summary>
		private void StartHost(string sleepMilliseconds, params SettingKeys[] flags)
		{
			HostOptions options = new HostOptions();
			options.SetOption(SettingKeys.ProgramPath, this.sleeper);
			options.SetOption(SettingKeys.ProgramArguments, sleepMilliseconds);
			foreach (SettingKeys flag in flags)
			{
				options.SetOption(flag, true);
			}
			windowThreadWork.Add(delegate()
			{
				try
				{
					// Mono leaves a plain synchronization context on a thread whose message loop has
					// ended; the host starts, as in nmpcore, on a thread without one.
					SynchronizationContext.SetSynchronizationContext(null);
					this.host = new ProfilerSessionHost(options, false, LoggerManager.GetLogger("nmpcore"));
					this.host.Run();
				}
				finally
				{
					this.hostEnded.Set();
				}
			});
		}

		/// <summary>
		/// The main window, once the session runs: its thread handles messages only in Run's
		/// message loop, which starts when the session has started; the second answer comes after
		/// the window changes the start posted.
		/// </summary>
		private MainForm WaitForRunningSession()
		{
			Assert.True(SpinWait.SpinUntil(delegate
			{
				this.form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !this.formsBefore.Contains(f) && f.IsHandleCreated);
				return this.form != null;
			}, Timeout), "No main window");
			this.OnFormThread(delegate { });
			this.OnFormThread(delegate { });
			return this.form;
		}

		private void OnFormThread(MethodInvoker action)
		{
			IAsyncResult done = this.form.BeginInvoke(action);
			Assert.True(done.AsyncWaitHandle.WaitOne(Timeout), "The window's thread does not answer");
			this.form.EndInvoke(done);
		}

		private void Click(string buttonText)
		{
			this.OnFormThread(delegate { this.form.Controls.OfType<Button>().Single(b => b.Text == buttonText).PerformClick(); });
		}

		private string[] WaitForSnapshotNames(int count)
		{
			string[] names = null;
			Assert.True(SpinWait.SpinUntil(delegate
			{
				this.OnFormThread(delegate { names = this.form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray(); });
				return names.Length == count;
			}, Timeout));
			return names;
		}

		/// <summary>
		/// Stops the session from the window and waits for the host to end; returns the snapshot
		/// headers of the session file it reports saved in nmpcore.log.
		/// </summary>
		private SnapshotHeader[] StopAndReadSessionFile()
		{
			this.Click("Stop");
			Assert.True(this.hostEnded.WaitOne(Timeout), "The host did not end");
			Match saved = Regex.Match(this.ReadLog(), "Session file saved to '(.+)'");
			Assert.True(saved.Success);
			this.sessionFilePath = saved.Groups[1].Value;
			SessionFileHeader sessionFile = new SessionFileTracker(null).LookupSessionFile(this.sessionFilePath);
			sessionFile.EnsureLoaded();
			return sessionFile.GetSnapshotHeaders();
		}

		private string ReadLog()
		{
			LoggerManager.Init();
			return File.ReadAllText(Path.Combine(this.folder, "nmpcore.log"));
		}

		[Fact]
		public void SessionStartShowsTheMainWindowAndRuns()
		{
			ProfilerSessionHost.ConfigureLogging(false, false, this.folder);
			this.StartHost("60000");

			MainForm window = this.WaitForRunningSession();

			Assert.True(window.Visible);
			Assert.Equal("Sleeper.exe - Memory Profiler", window.Text);
			Assert.True(window.ControlsEnabled);
			Assert.True(this.host.ProcessId > 0);
			Assert.False(Process.GetProcessById(this.host.ProcessId).HasExited);
		}

		[Fact]
		public void CollectFromTheWindowListsTheSnapshotInTheWindowAndTheSession()
		{
			ProfilerSessionHost.ConfigureLogging(false, false, this.folder);
			this.StartHost("60000");
			this.WaitForRunningSession();

			this.Click("Collect snapshot");
			this.Click("Collect snapshot");

			string[] names = this.WaitForSnapshotNames(2);
			SnapshotHeader[] headers = this.StopAndReadSessionFile();
			Assert.Equal(names, headers.Take(2).Select(h => h.Name).ToArray());
			Assert.All(headers.Take(2), h => Assert.Equal(SnapshotCollection.FullGC, h.Collection));
		}

		[Fact]
		public void Gen0CollectFromTheWindow()
		{
			ProfilerSessionHost.ConfigureLogging(false, false, this.folder);
			this.StartHost("60000");
			this.WaitForRunningSession();

			this.Click("Collect Gen0 snapshot");

			string name = this.WaitForSnapshotNames(1).Single();
			SnapshotHeader first = this.StopAndReadSessionFile()[0];
			Assert.Equal(name, first.Name);
			Assert.Equal(SnapshotCollection.Gen0GC, first.Collection);
		}

		[Fact]
		public void StopFromTheWindowTakesAPeakSnapshotWritesTheSessionFileAndEnds()
		{
			ProfilerSessionHost.ConfigureLogging(false, false, this.folder);
			this.StartHost("60000");
			this.WaitForRunningSession();
			int processId = this.host.ProcessId;
			// The stand-in reads the process's peak every 250 ms once its runtime is loaded.
			Thread.Sleep(1000);

			SnapshotHeader[] headers = this.StopAndReadSessionFile();

			Assert.Equal(SnapshotCollection.Peak, headers.Single().Collection);
			Assert.True(this.form.IsDisposed || !this.form.Visible);
			Assert.True(SpinWait.SpinUntil(() => HasEnded(processId), Timeout), "The profiled program still runs");
		}

		[Fact]
		public void LoggingGoesToNmpcoreLogAndTheConsoleForASessionWithoutWindow()
		{
			TextWriter consoleOut = Console.Out;
			StringWriter console = new StringWriter();
			Console.SetOut(TextWriter.Synchronized(console));
			try
			{
				ProfilerSessionHost.ConfigureLogging(false, true, this.folder);
				this.StartHost("500", SettingKeys.NoGui);
				Assert.True(this.hostEnded.WaitOne(Timeout), "The host did not end with its program");
			}
			finally
			{
				Console.SetOut(consoleOut);
			}

			string log = this.ReadLog();
			Assert.Contains("[nmpcore]: Profiling 'Sleeper.exe'.", log);
			Assert.Contains("The profiled process has been terminated.", log);
			Assert.Contains("Profiling 'Sleeper.exe'.", console.ToString());
			Assert.DoesNotContain(Application.OpenForms.OfType<MainForm>(), f => !this.formsBefore.Contains(f));
			Match saved = Regex.Match(log, "Session file saved to '(.+)'");
			this.sessionFilePath = saved.Success ? saved.Groups[1].Value : null;
		}

		private static bool HasEnded(int processId)
		{
			try
			{
				using (Process process = Process.GetProcessById(processId))
				{
					return process.HasExited;
				}
			}
			catch (ArgumentException)
			{
				return true;
			}
		}
	}
}
