namespace GaltaVan.Mvvm
{
	/// <summary>
	/// The progress a view shows while an operation of its presenter runs.
	/// </summary>
	public class ProgressViewModel : ViewModelBase
	{
		private string message;
		private bool isActive;

		public string Message
		{
			get { return message; }
			set { SetProperty(ref message, value); }
		}

		public bool IsActive
		{
			get { return isActive; }
			set { SetProperty(ref isActive, value); }
		}
	}
}
