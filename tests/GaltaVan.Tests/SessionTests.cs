using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App;
using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.Profiler;
using GaltaVan.Threading;
using Microsoft.CSharp;
using Xunit;

namespace GaltaVan.Tests
{
	/// <summary>
	/// A session run the way the session host runs it: a SessionManager with host callbacks that
	/// start the session when asked, and a LocalActiveSession created under its modify lock.
	/// </summary>
	public class SessionTests : IDisposable
	{
		private readonly SessionFileTracker tracker = new SessionFileTracker(null);
		private readonly TestHost host = new TestHost();
		private readonly SessionManager manager;
		private readonly List<string> files = new List<string>();
		private readonly string folder = Path.Combine(Path.GetTempPath(), "GaltaVan.Tests", Guid.NewGuid().ToString("N"));

		public SessionTests()
		{
			Directory.CreateDirectory(this.folder);
			HostOptions options = new HostOptions();
			// The sleeper gets 60000 ms, so it outlives every test in this class.
			options.SetOption(SettingKeys.ProgramPath, CompileSleeper(this.folder));
			options.SetOption(SettingKeys.ProgramArguments, "60000");
			this.manager = new SessionManager(this.tracker, this.host, options, LoggerManager.NullLogger, false);
			// IsRunning calls back into the manager, so the host needs it before any session is
			// run.
			this.host.Manager = this.manager;
		}

		public void Dispose()
		{
			// The manager is disposed before its session files and the folder with Sleeper.exe are
			// removed.
			this.manager.Dispose();
			foreach (string file in this.files)
			{
				// File.Delete does not throw for a file that is already gone, as after a discarded
				// session.
				File.Delete(file);
			}
			Directory.Delete(this.folder, true);
		}

		/// <summary>
		/// The program to profile, compiled into the folder: a small managed program that sleeps for
		/// the milliseconds given as its argument.
		/// </summary>
		internal static string CompileSleeper(string folder)
		{
			// The fixed name is safe because each caller passes a folder of its own.
			string path = Path.Combine(folder, "Sleeper.exe");
			CompilerParameters parameters = new CompilerParameters();
			// An executable needs the Main entry point that the source provides.
			parameters.GenerateExecutable = true;
			parameters.OutputAssembly = path;
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
				"class Sleeper { static void Main(string[] args) { System.Threading.Thread.Sleep(int.Parse(args[0])); } }");
			// Only errors fail the compile. Warnings are allowed.
			Assert.False(results.Errors.HasErrors);
			return path;
		}

		private ActiveSession CreateSession(ProfilerProject project, ProfileProcessStartInfo startInfo, SessionSettings settings, DataCollectionRuleCollection collectionRules)
		{
			// Each session gets a new lock, held while the session is created and initialized.
			SessionModifyLock sessionLock = new SessionModifyLock(ConcurrencyBehaviour.ThrowException, this.manager.TaskContext.EventInvoker);
			using (AcquiredModifyLock modifyLock = sessionLock.AcquireModifyLock())
			{
				LocalActiveSession session = new LocalActiveSession(sessionLock, new SessionContext(), false, true, SessionFlags.Default, this.tracker);
				// Symbols are loaded unless the settings say Never.
				session.Initialize(project, settings, null, collectionRules, new ProfileProcessStartInfo[] { startInfo }, settings.LoadSymbols != SymbolLoad.Never);
				// The file is recorded at once, so Dispose deletes it even when the test fails
				// later.
				this.files.Add(session.SessionFile.FilePath);
				return session;
			}
		}

		private ActiveSession RunSession(SessionSettings settings)
		{
			// RunSession returns false when the start fails. The messages the host collected then
			// become the assertion message.
			Assert.True(this.manager.RunSession(this.CreateSession, settings, new DataCollectionRuleCollection(true)), this.host.Errors);
			return this.manager.ActiveSession;
		}

		private void Wait(AsyncOp operation)
		{
			using (ProfilerAsyncTask task = this.manager.TaskContext.BeginTask())
			{
				task.WaitForFinished(operation, ErrorAction.Throw);
			}
		}

		[Fact]
		public void SessionForAProgramStartsAndRuns()
		{
			ActiveSession session = this.RunSession(new SessionSettings());

			Assert.Equal(ActiveSessionState.Running, session.State);
			Assert.True(this.manager.ProcessId > 0);
			Assert.Equal("Sleeper.exe", session.DisplayName);
		}

		[Fact]
		public void FullAndGen0SnapshotsAppearInTheSessionFile()
		{
			ActiveSession session = this.RunSession(new SessionSettings());
			int snapshotsChanged = 0;
			// Interlocked, because the event may be raised on another thread. The count may exceed
			// 2, so the assertion is >= 2.
			session.SessionFile.SnapshotsChanged += delegate { Interlocked.Increment(ref snapshotsChanged); };

			this.Wait(session.CollectSnapshotAsync(SnapshotCollection.FullGC));
			this.Wait(session.CollectSnapshotAsync(SnapshotCollection.Gen0GC));

			SnapshotHeader[] headers = session.SessionFile.GetSnapshotHeaders();
			Assert.Equal(2, headers.Length);
			Assert.Equal(SnapshotCollection.FullGC, headers[0].Collection);
			Assert.Equal(SnapshotCollection.Gen0GC, headers[1].Collection);
			Assert.All(headers, header => Assert.False(string.IsNullOrEmpty(header.Name)));
			Assert.NotEqual(headers[0].Name, headers[1].Name);
			Assert.True(snapshotsChanged >= 2);
		}

		[Fact]
		public void StopTakesAPeakSnapshotAndTheSessionFileIsWritten()
		{
			ActiveSession session = this.RunSession(new SessionSettings());
			this.Wait(session.CollectSnapshotAsync(SnapshotCollection.FullGC));
			string path = session.SessionFile.FilePath;

			// This mirrors the stop rule: a peak snapshot is taken only when the session is not
			// being discarded.
			session.CollectPeakOnStop = session.Settings.SessionEndAction != SessionEndAction.DiscardSession;
			this.Wait(session.StopAsync());
			Assert.Equal(ActiveSessionState.Stopped, session.State);
			this.manager.CloseSession();

			Assert.Null(this.manager.ActiveSession);
			// A fresh tracker reads the header from the file on disk, not from the instance that
			// held the live session.
			SessionFileHeader readBack = new SessionFileTracker(null).LookupSessionFile(path);
			readBack.EnsureLoaded();
			SnapshotHeader[] headers = readBack.GetSnapshotHeaders();
			Assert.Equal(2, headers.Length);
			Assert.Equal(SnapshotCollection.FullGC, headers[0].Collection);
			Assert.Equal(SnapshotCollection.Peak, headers[1].Collection);
		}

		[Fact]
		public void DiscardedSessionStopsWithoutPeakSnapshotAndItsFileIsDeleted()
		{
			SessionSettings settings = new SessionSettings();
			settings.SessionEndAction = SessionEndAction.DiscardSession;
			ActiveSession session = this.RunSession(settings);
			SessionFileHeader sessionFile = session.SessionFile;
			Assert.True(File.Exists(sessionFile.FilePath));

			// CloseSession is reached without StopAsync, so closing alone has to stop the session.
			this.manager.CloseSession();

			Assert.Equal(ActiveSessionState.Stopped, session.State);
			Assert.Empty(sessionFile.GetSnapshotHeaders());
			Assert.False(File.Exists(sessionFile.FilePath));
		}

		[Fact]
		public void SecondSessionIsRefusedWhileOneRuns()
		{
			this.RunSession(new SessionSettings());

			InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => this.manager.RunSession(this.CreateSession, new SessionSettings(), null));
			Assert.Equal("A session is already running.", error.Message);
			// The running session itself also refuses a second start.
			Assert.Throws<InvalidOperationException>(() => this.manager.ActiveSession.StartAsync(TimeSpan.FromSeconds(1)));
		}

		/// <summary>
		/// The host callbacks: IsRunning starts the session as the host does, and the waiter is the
		/// console one.
		/// </summary>
		private sealed class TestHost : IProfilerSession
		{
			private readonly List<string> errors = new List<string>();

			internal SessionManager Manager { get; set; }

			internal string Errors
			{
				get { return string.Join("; ", this.errors); }
			}

			public void SaveLog(string message)
			{
			}

			public void SaveLogAs(string message)
			{
				this.errors.Add(message);
			}

			public SnapShotSaveSelection[] ChooseSnapshotsToSave(ActiveSession session, SnapshotHeader[] headers)
			{
				// Every snapshot is saved, with its name and comment unchanged.
				return Array.ConvertAll(headers, header => new SnapShotSaveSelection(header, header.Name, header.Comment, session.Settings.IncludeInstanceData));
			}

			public string GetStatusText()
			{
				return null;
			}

			public void Reset()
			{
			}

			public bool TryAttach(string processName)
			{
				return true;
			}

			public SnapshotOptions CollectLeaks(ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] leaks)
			{
				return new SnapshotOptions { CollectFullSnapshot = true };
			}

			public void Pause()
			{
			}

			/// <summary>
			/// Blocks until the start finishes. It returns false when the start failed or was
			/// cancelled, and records the error so RunSession's assertion shows it.
			/// </summary>
			public bool IsRunning()
			{
				AsyncOp start = this.Manager.ActiveSession.StartAsync(TimeSpan.FromMilliseconds(-1));
				using (ProfilerAsyncTask task = this.Manager.TaskContext.BeginTask())
				{
					task.WaitForFinished(start, ErrorAction.ShowMessage);
				}
				// A cancelled or failed start may leave no result at all.
				if (start.Result != null && start.Result.Error != null)
				{
					this.errors.Add(start.Result.Error.ToString());
				}
				return start.HasResult;
			}

			public void SetTitle(string message)
			{
				// Titles are collected with the errors, so they appear in a failing assertion's
				// message.
				this.errors.Add(message);
			}

			public IAsyncOpWaiter AsyncWaiter
			{
				get { return new ConsoleAsyncOpWaiter(LoggerManager.NullLogger); }
			}
		}
	}
}
