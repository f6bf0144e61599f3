using System;

using DevExpress.Mvvm;

using GaltaVan.Services;

namespace GaltaVan.NetMemProfiler.Licensing
{
	/// <summary>
	/// The licence check run before the profiler is first used. This build holds no licence and
	/// reads none, so the check finds none, says so, and refuses.
	/// </summary>
	internal class JX
	{
		private readonly DialogServices dialogServices;

		internal JX(DialogServices dialogServices)
		{
			this.dialogServices = dialogServices;
		}

		/// <summary>
		/// Returns true when a licence allows the profiler to be used. Unless silent, the user is
		/// told why not. The other two arguments serve the licence dialog (shown even when a
		/// licence is found, and its update check), which only a found licence leads to.
		/// </summary>
		internal bool S(bool silent, bool forceDialog, Action checkForUpdates)
		{
			if (!silent)
			{
				dialogServices.MessageBoxService.ShowMessage("No license was found. The profiler cannot be used without a license.",
					".NET Memory Profiler", MessageButton.OK, MessageIcon.Error);
			}
			return false;
		}
	}
}
