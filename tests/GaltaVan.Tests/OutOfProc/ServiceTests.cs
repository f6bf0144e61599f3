using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using A;
using DevExpress.Mvvm;
using GaltaVan.Mvvm;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests.OutOfProc
{
	/// <summary>
	/// The out-of-process services as Visual Studio reaches them: OutOfProcApp opens them over NetTcp on
	/// loopback and connects back to the Visual Studio stand-in. The program's main thread is a
	/// dispatcher thread, as StandaloneProfilerApplication.Run makes it. Mono's WCF does not
	/// dispatch task-based operations, so those are called on the service objects.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		private static readonly Guid CommandSet = Guid.NewGuid();

		private readonly string hostConnectionName;
		private readonly VisualStudioStandIn visualStudio;
		private readonly Thread mainThread;
		private readonly ManualResetEventSlim started = new ManualResetEventSlim();
		private readonly ApplicationTests.RecordingMessageBox messages = new ApplicationTests.RecordingMessageBox();
		private Dispatcher dispatcher;
		private MainThreadInvoker mainThreadInvoker;
		private Exception startError;

		public ServiceTests()
		{
			this.hostConnectionName = "net.tcp://127.0.0.1:" + FreePortRange(4) + "/GaltaVanTests";
			this.visualStudio = new VisualStudioStandIn(this.hostConnectionName);
			this.visualStudio.Open();

			this.mainThread = new Thread(this.RunProgram);
			this.mainThread.Start();
			Assert.True(this.started.Wait(TimeSpan.FromSeconds(30)), "the program did not start");
			Assert.Null(this.startError);
		}

		/// <summary>
		/// The program's start up to its dispatcher loop: the application object behind its
		/// initialization (Init), the host object and its services, then the loop until Shutdown.
		/// </summary>
		private void RunProgram()
		{
			try
			{
				this.dispatcher = Dispatcher.CurrentDispatcher;
				this.mainThreadInvoker = new MainThreadInvoker(this.dispatcher, new LoggingExceptionHandler(LoggerManager.GetLogger("ServiceTests")));
				var app = new InitializedUB(OutOfProcOptions.Read(new[] { "/FM:" + this.hostConnectionName }), this.messages);
				OutOfProcApp.CreateInstance(app, this.mainThreadInvoker, this.hostConnectionName, 0, () => this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)this.dispatcher.InvokeShutdown));
				OutOfProcApp.Instance.OpenServices();
			}
			catch (Exception ex)
			{
				this.startError = ex;
				this.started.Set();
				return;
			}
			this.started.Set();
			Dispatcher.Run();
		}

		public void Dispose()
		{
			if (this.mainThread.IsAlive && OutOfProcApp.Instance != null)
			{
				this.mainThreadInvoker.Invoke(((IProfilerOutOfProcVsContext)OutOfProcApp.Instance).ShutDown);
				this.mainThread.Join(TimeSpan.FromSeconds(10));
			}
			this.visualStudio.Dispose();
		}

		[Fact]
		public void HandshakeConnectsToTheHostAndShutDownEndsTheRun()
		{
			IOutOfProcService service = this.visualStudio.ConnectTo<IOutOfProcService>(OutOfProcApp.OutOfProcServiceName);

			service.Connect(Process.GetCurrentProcess().Id);
			Assert.Equal(Process.GetCurrentProcess().Id, ((IProfilerOutOfProcVsContext)OutOfProcApp.Instance).ProcessHostId);

			bool initialized = new OutOfProcService(OutOfProcApp.Instance, this.mainThreadInvoker).InitializeProfilerServiceAsync().Result;
			Assert.True(initialized);
			Assert.False(OutOfProcApp.Instance.VsService.GetIsBuilding());

			service.ShutDown();
			Assert.True(this.mainThread.Join(TimeSpan.FromSeconds(30)), "the program's run did not end");
		}

		/// <summary>
		/// Under Mono the command service's operations can't be called (they name the WPF window
		/// class), so the ids go to the main window's command handler the service hands them to.
		/// </summary>
		[Fact]
		public void MainWindowCommandIdsReachTheirCommandsBehindTheLicenceCheck()
		{
			OutOfProcCommandHandler handler = ((IProfilerOutOfProcVsContext)OutOfProcApp.Instance).DefaultCommandHandler;

			// 0x2006 collect snapshot: known, disabled while the current view has no running session.
			Assert.True(handler.IsCommandEnabled(new CommandID(CommandSet, 0x2006)));
			Assert.False(this.mainThreadInvoker.Invoke<bool?>(() => handler.TryGetNewCommandData(new CommandID(CommandSet, 0x2006), out NewCommandData data)));

			// 0x2002 start exe: executing it runs the licence check first, which refuses.
			this.mainThreadInvoker.Invoke(() => handler.ExecuteCommandAsync(new CommandID(CommandSet, 0x2002)).Wait());
			Assert.Contains("No license was found", Assert.Single(this.messages.Texts));
			Assert.Empty(GaltaVan.NetMemProfiler.ProfilerApplication.Current.GetAllPresenters());

			// An unknown id is refused: the service returns false and UpdateCommandResult.None for it.
			Assert.False(handler.IsCommandEnabled(new CommandID(CommandSet, 0x7FFF)));

			// A command query that throws on the main thread (the service's TryInvokeNonBlocking)
			// reaches the service's thread instead of leaving it waiting.
			var failed = Assert.Throws<AggregateException>(() => Task.Run(() => this.mainThreadInvoker.TryInvokeNonBlocking(() => throw new InvalidOperationException())).Wait(TimeSpan.FromSeconds(10)));
			Assert.IsType<InvalidOperationException>(failed.InnerException);
		}

		[Fact]
		public void SessionAvailabilityComesFromTheSession()
		{
			IOutOfProcSessionService sessions = this.visualStudio.ConnectTo<IOutOfProcSessionService>(OutOfProcApp.SessionServiceName);
			var app = GaltaVan.NetMemProfiler.ProfilerApplication.Current;
			GaltaVan.Profiler.ActiveSession session = this.mainThreadInvoker.Invoke<GaltaVan.Profiler.ActiveSession>(() =>
				((GaltaVan.Profiler.ProfilerApplicationCore)app).CreateLocalSession(null,
					new GaltaVan.Profiler.ProfileProcessStartInfo(GaltaVan.Profiler.ProfilingType.TestRunner, "Test session"),
					null, null, null, ((GaltaVan.Profiler.ProfilerApplicationCore)app).CreateComparison(), false, null));

			// Created but not started: not waiting for a worker process.
			Assert.False(sessions.IsSessionAvailable(session.Id.ToString()));
			Assert.False(sessions.IsSessionAvailable(Guid.NewGuid().ToString()));
		}

		/// <summary>
		/// The application object after its Init, which the program's run calls first.
		/// </summary>
		private sealed class InitializedUB : OutOfProcProfilerApplication
		{
			internal InitializedUB(OutOfProcOptions options, IMessageBoxService messages)
				: base(options)
			{
				this.DialogServices.MessageBoxService = messages;
				this.Init();
			}
		}

		/// <summary>
		/// The first of count consecutive ports that are free now.
		/// </summary>
		private static int FreePortRange(int count)
		{
			for (int attempt = 0; attempt < 50; attempt++)
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				if (port + count < 65535 && PortsFree(port, count))
					return port;
			}
			throw new InvalidOperationException("No free port range.");
		}

		private static bool PortsFree(int port, int count)
		{
			for (int p = port; p < port + count; p++)
			{
				try
				{
					var listener = new TcpListener(IPAddress.Loopback, p);
					listener.Start();
					listener.Stop();
				}
				catch (SocketException)
				{
					return false;
				}
			}
			return true;
		}
	}
}
