using System.Windows.Input;

using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.ViewModels;

namespace GaltaVan.Profiler.VsIntegration
{
	/// <summary>
	/// The application's view model in the Visual Studio host: the commands of the host's
	/// profiler menu.
	/// </summary>
	public class VsProfilerApplicationViewModel : ProfilerApplicationViewModel
	{
		public static VsProfilerApplicationViewModel Create()
		{
			return new VsProfilerApplicationViewModel();
		}

		/// <summary>
		/// A NewCommandData property also gives the host its text, visibility and checked state
		/// through TryGetNewCommandData.
		/// </summary>
		public NewCommandData StartVsProjectCommandData { get; set; }

		public NewCommandData DebugVsProjectCommandData { get; set; }

		public NewCommandData StartSelectedVsProjectCommandData { get; set; }

		public NewCommandData DebugSelectedVsProjectCommandData { get; set; }

		public NewCommandData StartSelectedVsWebProjectCommandData { get; set; }

		public NewCommandData DebugSelectedVsWebProjectCommandData { get; set; }

		public NewCommandData StartProjectActiveCommandData { get; set; }

		/// <summary>
		/// For a plain ICommand property the host learns only whether it can execute.
		/// </summary>
		public ICommand StartExeCommand { get; set; }

		public ICommand StartAspNetCommand { get; set; }

		public ICommand StartServiceCommand { get; set; }

		public ICommand StartWpfAppCommand { get; set; }

		public ICommand StartSilverlightCommand { get; set; }

		public ICommand StartWinStoreCommand { get; set; }

		public NewCommandData ImportDumpCommandData { get; set; }

		public NewCommandData AttachCommandData { get; set; }

		public CheckCommandData ProfileTestsCommandData { get; set; }
	}
}
