using System;
using System.Threading.Tasks;
using System.Windows.Threading;

using DevExpress.Mvvm;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// The profiler application as a program of its own: Run initializes it, starts the service
	/// that its host talks to, and runs the dispatcher of the calling thread until
	/// <see cref="Shutdown"/>.
	/// </summary>
	internal abstract class StandaloneProfilerApplication : ProfilerApplicationImpl
	{
		private readonly A.OutOfProcOptions options;
		private Dispatcher dispatcher;

		/// <param name="options">The options read from the command line.</param>
		/// <param name="showMainWindow">This program shows its views in the host's windows and has
		/// no main window of its own, so only false is taken.</param>
		protected StandaloneProfilerApplication(A.OutOfProcOptions options, bool showMainWindow)
		{
			if (showMainWindow)
				throw new ArgumentException("There is no main window to show.", "showMainWindow");
			this.options = options;
		}

		public void Run()
		{
			dispatcher = Dispatcher.CurrentDispatcher;
			Init();
			StartOutOfProcService();
			Dispatcher.Run();
		}

		protected abstract void StartOutOfProcService();

		/// <summary>
		/// Ends the sessions still open and the dispatcher loop Run runs.
		/// </summary>
		protected virtual void Shutdown()
		{
			foreach (ProfilerMainPresenter presenter in GetAllPresenters())
				presenter.PrepareClose(true);
			// Shut down from the dispatcher's own queue (Mono's WindowsBase lacks BeginInvokeShutdown).
			dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)dispatcher.InvokeShutdown);
		}

		/// <summary>
		/// The licence check and what follows a passed check; false when the profiler cannot be
		/// used.
		/// </summary>
		public abstract bool DoInitialize();

		/// <summary>
		/// Called once the profiler may be used: temporary files that earlier runs could not
		/// delete are deleted now. There is no start page to show here.
		/// </summary>
		protected void ApplicationStarted(bool showStartPage)
		{
			App.TempTracker.CleanupPendingItems();
		}

		public virtual bool CanProfileSilverlight
		{
			get { return false; }
		}

		/// <summary>
		/// Windows Store apps run only on Windows 8 and later.
		/// </summary>
		public virtual bool CanProfileWinStore
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2); }
		}

		/// <summary>
		/// The start wizard: a program is chosen and started in a session window. Only programs
		/// can be chosen here; the other kinds of start are refused with a message.
		/// </summary>
		protected async Task StartProfilingWizardAsync(IProfilerMainPresenter presenter, ProfilingType profilingType, string title)
		{
			if (profilingType != ProfilingType.Application)
			{
				MessageBoxService.ShowMessage("This kind of profiling cannot be started here.", title ?? ".NET Memory Profiler", MessageButton.OK, MessageIcon.Information);
				return;
			}
			string programPath = DialogServices.ShowOpenProgramDialog(title);
			if (programPath == null)
				return;
			await StartProfilerAsync(presenter, new ProfileProcessStartInfo[] { new ProfileProcessStartInfo(ProfilingType.Application, programPath) },
				null, null, new SessionStartSettings { Project = ActiveProject, LoadSymbols = DefaultSettings.LoadSymbols != SymbolLoad.Never });
		}
	}
}
