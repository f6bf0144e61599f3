// Stand-in for the update server that UpdateChecker asks for newer versions of the profiler: it
// can't be had here, so the check finds no update information and says so.

using DevExpress.Mvvm;

using GaltaVan.Services;

namespace GaltaVan.NetMemProfiler.Updates
{
	internal static class UpdateChecker
	{
		public static void CheckForUpdates(DialogServices dialogServices)
		{
			dialogServices.MessageBoxService.ShowMessage("No update information is available.", ".NET Memory Profiler",
				MessageButton.OK, MessageIcon.Information);
		}
	}
}
