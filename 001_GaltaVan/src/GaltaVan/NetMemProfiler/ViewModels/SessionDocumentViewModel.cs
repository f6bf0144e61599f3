using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.Presenters;

namespace GaltaVan.NetMemProfiler.ViewModels
{
	/// <summary>
	/// A session window as a document: its caption, and whether it is the active one.
	/// </summary>
	public class SessionDocumentViewModel : ViewModelBase
	{
		private readonly ProfilerMainPresenter sessionPresenter;
		private string caption;
		private bool active;

		public SessionDocumentViewModel(ProfilerMainPresenter sessionPresenter)
		{
			this.sessionPresenter = sessionPresenter;
		}

		public ProfilerMainPresenter SessionPresenter
		{
			get { return sessionPresenter; }
		}

		public string Caption
		{
			get { return caption; }
			set { SetProperty(ref caption, value); }
		}

		public bool Active
		{
			get { return active; }
			set { SetProperty(ref active, value); }
		}
	}
}
