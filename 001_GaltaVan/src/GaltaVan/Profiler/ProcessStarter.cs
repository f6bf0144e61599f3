using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Creates the process starter of a session's start info.
	/// </summary>
	public interface IProcessStarterFactory
	{
		ProcessStarter Create(ActiveSession session, ProfileProcessStartInfo startInfo);
	}

	/// <summary>
	/// The starter of every start info: the session's engine starts the process through its
	/// launch seam.
	/// </summary>
	public class StandardProcessStarterFactory : IProcessStarterFactory
	{
		public virtual ProcessStarter Create(ActiveSession session, ProfileProcessStartInfo startInfo)
		{
			return new ProcessStarter(startInfo) { Session = session };
		}
	}

	/// <summary>
	/// Starts the processes of a session's start info. Unless a derived starter starts them
	/// another way, the session's engine starts the program (its launcher seam), and the session
	/// runs once the profiler in the process has connected. Each process a start waits for is a
	/// <see cref="StartedProcess"/>, begun with <see cref="BeginStartProcess"/>.
	/// </summary>
	public class ProcessStarter
	{
		private readonly ProfileProcessStartInfo startInfo;

		public ProcessStarter(ProfileProcessStartInfo startInfo)
		{
			if (startInfo == null)
				throw new ArgumentNullException("startInfo");
			this.startInfo = startInfo;
		}

		public ProfileProcessStartInfo StartInfo
		{
			get { return startInfo; }
		}

		/// <summary>
		/// The session the standard starter starts; set by the factory.
		/// </summary>
		internal ActiveSession Session { get; set; }

		/// <summary>
		/// Starts the processes instead of the engine, when set (e.g. through a debugger).
		/// </summary>
		public ICustomProcessStarter CustomStarter { get; set; }

		/// <summary>
		/// Starts the processes; the task ends once the session runs.
		/// </summary>
		internal Task StartAsync(bool resourceTrackerEnabled, OpInfoToken opInfo)
		{
			return StartProcessAsync(resourceTrackerEnabled, opInfo);
		}

		protected virtual Task StartProcessAsync(bool resourceTrackerEnabled, OpInfoToken opInfo)
		{
			if (CustomStarter != null)
				throw new NotSupportedException("The session engine starts its processes itself; a custom process starter cannot be used.");
			return Session.StartAsync(Timeout.InfiniteTimeSpan, opInfo);
		}

		/// <summary>
		/// Begins the start of a process that will connect to the session.
		/// </summary>
		public StartProcessContext BeginStartProcess(bool expectProcessInfo)
		{
			return new StartProcessContext(this, CreateStartedProcess(expectProcessInfo));
		}

		protected virtual StartedProcess CreateStartedProcess(bool expectProcessInfo)
		{
			return new StartedProcess(this, expectProcessInfo);
		}

		/// <summary>
		/// Starts a program for a begun start and tells the context the process it started: through
		/// the custom starter when set, else directly (with an initializer, started suspended until
		/// the initializer has run).
		/// </summary>
		public void StartProcessFromStartInfo(ProcessStartInfo startInfo, GaltaVan.Diagnostics.ProcessType processType, StartProcessContext startProcessContext, ProcessInitializer processInitializer)
		{
			GaltaVan.Diagnostics.ProcessInfo processInfo;
			if (CustomStarter != null)
			{
				processInfo = CustomStarter.StartProcess(startInfo, processType, processInitializer);
			}
			else if (processInitializer != null)
			{
				processInfo = GaltaVan.Diagnostics.ProcessInfo.StartProcess(startInfo, true);
				try
				{
					processInitializer(processInfo);
				}
				catch
				{
					// A start that failed ends the suspended process instead of leaving it.
					processInfo.Terminate();
					throw;
				}
				processInfo.ResumePrimaryThread();
			}
			else
			{
				using (Process process = Process.Start(startInfo))
				{
					processInfo = process != null ? GaltaVan.Diagnostics.ProcessInfo.FromProcess(process) : null;
				}
			}
			startProcessContext.NotifyStarted(processInfo);
		}

		/// <summary>
		/// Loads the profiler into a process that already runs. The engine's launcher (the native
		/// profiler stand-in) can only profile processes it starts itself, so this never succeeds.
		/// </summary>
		public bool InjectCallback(GaltaVan.Diagnostics.ProcessInfo processInfo, IDictionary<string, string> environment)
		{
			return false;
		}

		/// <summary>
		/// How a process that connects is classified: the process the start began hosts what it
		/// runs; any other process is another process.
		/// </summary>
		protected virtual ProcessClassification GetProcessClassification(GaltaVan.Diagnostics.ProcessInfo processInfo, GaltaVan.Diagnostics.ProcessInfo startedProcessInfo)
		{
			if (startedProcessInfo != null && processInfo.Id == startedProcessInfo.Id)
				return ProcessClassification.NativeHostProcess;
			return ProcessClassification.OtherProcess;
		}

		/// <summary>
		/// The process started for the context has connected to the session.
		/// </summary>
		protected virtual void NotifyProcessConnected(StartedProcess startedProcess, GaltaVan.Diagnostics.ProcessInfo process)
		{
			startedProcess.ProcessInfo = process;
		}

		/// <summary>
		/// A process whose start has begun; its process info arrives when it connects.
		/// </summary>
		public class StartedProcess
		{
			protected internal StartedProcess(ProcessStarter starter, bool expectProcessInfo)
			{
			}

			public GaltaVan.Diagnostics.ProcessInfo ProcessInfo { get; internal set; }
		}

		/// <summary>
		/// One begun start: told when the process has started, ended when disposed, or aborted.
		/// </summary>
		public class StartProcessContext : IDisposable
		{
			private readonly ProcessStarter starter;
			private readonly StartedProcess startedProcess;
			private bool aborted;

			internal StartProcessContext(ProcessStarter starter, StartedProcess startedProcess)
			{
				this.starter = starter;
				this.startedProcess = startedProcess;
			}

			public StartedProcess StartedProcess
			{
				get { return startedProcess; }
			}

			/// <summary>
			/// The environment the process started for this context needs to be profiled by the
			/// starter's session; none without a session.
			/// </summary>
			public IDictionary<string, string> GetProfilerEnvironment()
			{
				if (starter.Session == null)
					return new Dictionary<string, string>();
				return starter.Session.GetProfilerEnvironment(starter.StartInfo);
			}

			public void NotifyStarted(GaltaVan.Diagnostics.ProcessInfo processInfo)
			{
				if (!aborted && processInfo != null)
					starter.NotifyProcessConnected(startedProcess, processInfo);
			}

			public void Abort()
			{
				aborted = true;
			}

			public void Dispose()
			{
			}
		}
	}
}
