using System.Windows;

using DevExpress.Mvvm;

namespace GaltaVan.Services
{
	/// <summary>
	/// The dialogs of the application: its message box service, and the owner service that gives
	/// this process's dialogs a window of the host process as owner.
	/// </summary>
	public class DialogServices
	{
		private static IDialogOwnerService dialogOwnerService;

		private IMessageBoxService messageBoxService;

		/// <summary>
		/// The owner service set with <see cref="InitDialogOwnerService"/>; null until then.
		/// </summary>
		public static IDialogOwnerService DialogOwnerService
		{
			get { return dialogOwnerService; }
		}

		public static void InitDialogOwnerService(IDialogOwnerService ownerService)
		{
			dialogOwnerService = ownerService;
		}

		/// <summary>
		/// A window of this process can own a dialog once it is shown.
		/// </summary>
		public static bool CanUseOwner(Window suggestedOwner)
		{
			return suggestedOwner != null && suggestedOwner.IsVisible;
		}

		/// <summary>
		/// Asks the user for a program to profile; null when the user cancels.
		/// </summary>
		public string ShowOpenProgramDialog(string title)
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = title;
			dialog.Filter = "Programs (*.exe)|*.exe";
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}

		/// <summary>
		/// Asks the user for a profiler project file to open or to save to; null when the user
		/// cancels.
		/// </summary>
		public string ShowProjectFileDialog(bool save, string fileName)
		{
			Microsoft.Win32.FileDialog dialog = save ? (Microsoft.Win32.FileDialog)new Microsoft.Win32.SaveFileDialog() : new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = "Profiler projects (*.prfproj)|*.prfproj|All files (*.*)|*.*";
			dialog.FileName = fileName;
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}

		/// <summary>
		/// The WPF message box (<see cref="Services.MessageBoxService"/>) unless another service is set.
		/// </summary>
		public IMessageBoxService MessageBoxService
		{
			get { return messageBoxService ?? (messageBoxService = new MessageBoxService()); }
			set { messageBoxService = value; }
		}
	}
}
