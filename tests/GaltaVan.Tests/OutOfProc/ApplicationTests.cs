using System;
using System.Collections.Generic;
using System.IO;

using A;
using DevExpress.Mvvm;
using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests.OutOfProc
{
	/// <summary>
	/// The application object of the out-of-process UI (A.OutOfProcProfilerApplication), without its host: the licence check,
	/// the edition gate, the command line, and behind the check a session started and collected
	/// through a session presenter.
	/// </summary>
	public class ApplicationTests : IDisposable
	{
		private readonly RecordingMessageBox messages = new RecordingMessageBox();
		/// <summary>
		/// A folder of its own per test instance, so tests never share a compiled program; Dispose
		/// deletes it only if a test created it.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "GaltaVan.Tests", Guid.NewGuid().ToString("N"));
		private readonly TestApplication application;

		public ApplicationTests()
		{
			application = new TestApplication(OutOfProcOptions.Read(new[] { "/FM:VsHost" }));
			// Set before InitViewModel, so a message shown during Init is recorded too, not only
			// those from the tests.
			application.DialogServices.MessageBoxService = messages;
			application.InitViewModel();
		}

		public void Dispose()
		{
			// Presenters are closed before the folder is deleted, because the folder holds the
			// program a session may still be running.
			foreach (ProfilerMainPresenter presenter in application.GetAllPresenters())
				presenter.PrepareClose(true);
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void WithoutLicenceDoInitializeRefusesAndTheStartCommandGoesNoFurther()
		{
			Assert.False(application.DoInitialize());

			application.ViewModel.StartExeCommand.Execute(null);

			// Two refusals: one from DoInitialize, one from the start command, each for want of a
			// licence.
			Assert.Equal(2, messages.Texts.Count);
			Assert.All(messages.Texts, text => Assert.Contains("No license was found", text));
			// No presenter means the start command stopped at the licence check, before any
			// session was made.
			Assert.Empty(application.GetAllPresenters());
		}

		[Fact]
		public void EditionGateRefusesAProfessionalStartInTheStandardEdition()
		{
			Assert.False(application.TD());

			// Assert.Single also requires that the refusal shows exactly one message.
			Assert.Contains("only available in the Professional and Enterprise edition", Assert.Single(messages.Texts));
		}

		[Fact]
		public void CommandLineGivesTheHostConnectionName()
		{
			// The option is read from the "-fm=" form as well as the "/FM:" form the constructor
			// uses, in either case.
			Assert.Equal("VsHost42", OutOfProcOptions.Read(new[] { "-fm=VsHost42" }).GetValue(OutOfProcOption.FM));
			// An absent option reads as null, not as an empty string.
			Assert.Null(OutOfProcOptions.Read(new string[0]).GetValue(OutOfProcOption.FM));
			// A bare argument that names no option is refused, not ignored.
			Assert.Throws<ArgumentException>(() => OutOfProcOptions.Read(new[] { "VsHost42" }));
		}

		[Fact]
		public void PresenterStartsASessionForAProgramAndItsSnapshotIsListed()
		{
			Directory.CreateDirectory(folder);
			ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.Application, SessionTests.CompileSleeper(folder));
			startInfo.ProgramArguments = "60000";
			ProfilerMainPresenter presenter = new ProfilerMainPresenter(application, application.CreateComparison(),
				new ProfilerTaskScheduler(new ConsoleAsyncOpWaiter(LoggerManager.NullLogger)), application.DialogServices);

			application.StartProfilerAsync(presenter, new[] { startInfo }, null, null, new SessionStartSettings()).Wait();
			ActiveSession session = (ActiveSession)presenter.Session;
			Assert.Equal(ActiveSessionState.Running, session.State);
			Assert.Same(session, presenter.Comparison.PrimarySession);

			application.CollectSnapshot(presenter, "First").Wait();

			SnapshotHeader header = Assert.Single(session.SessionFile.GetSnapshotHeaders());
			Assert.Equal("First", header.Name);
			Assert.Equal(SnapshotCollection.FullGC, header.Collection);
		}

		/// <summary>
		/// The application object as its start creates it, with its view model made as Run's Init
		/// makes it; without the host, snapshots are collected the way OutOfProcProfilerApplication's CollectSnapshotAsync
		/// does for a target that is not halted in the debugger.
		/// </summary>
		private sealed class TestApplication : OutOfProcProfilerApplication
		{
			internal TestApplication(OutOfProcOptions options)
				: base(options)
			{
			}

			internal void InitViewModel()
			{
				Init();
			}

			internal System.Threading.Tasks.Task CollectSnapshot(ProfilerMainPresenter presenter, string name)
			{
				// FullGC here is what the test's header check expects back.
				return CollectSnapshotImplAsync(presenter, name, null, SnapshotCollection.FullGC, ProfilerTaskBehaviour.Normal);
			}
		}

		internal sealed class RecordingMessageBox : IMessageBoxService
		{
			internal readonly List<string> Texts = new List<string>();

			public MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon)
			{
				Texts.Add(messageBoxText);
				return MessageResult.OK;
			}
		}
	}
}
