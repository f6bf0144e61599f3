using System.Windows.Input;

using GaltaVan.Mvvm;

namespace GaltaVan.NetMemProfiler.ViewModels
{
	/// <summary>
	/// The application's view model: the session document the user works in.
	/// </summary>
	public class ProfilerApplicationViewModel : ViewModelBase
	{
		private SessionDocumentViewModel activeDocument;

		/// <summary>
		/// Null until a document is set.
		/// </summary>
		public SessionDocumentViewModel ActiveDocument
		{
			get { return activeDocument; }
			set { SetProperty(ref activeDocument, value); }
		}

		/// <summary>
		/// These commands are set from outside after construction. Each stays null until it is
		/// assigned.
		/// </summary>
		public ICommand NewSessionCommand { get; set; }

		public ICommand ClearSessionCommand { get; set; }

		public ICommand ResetLayoutCommand { get; set; }

		public ICommand ShowIgnoredIssuesCommand { get; set; }

		public ICommand OptionsCommand { get; set; }

		public ICommand OpenProjectCommand { get; set; }

		public ICommand NewProjectCommand { get; set; }

		public ICommand SaveProjectCommand { get; set; }

		public ICommand SaveProjectAsCommand { get; set; }

		public ICommand ShowProjectsExplorer { get; set; }
	}
}
