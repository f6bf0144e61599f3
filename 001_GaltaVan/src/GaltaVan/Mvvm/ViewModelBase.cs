using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaltaVan.Mvvm
{
	/// <summary>
	/// A view model that tells its views when a property changes.
	/// </summary>
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Sets the field and raises PropertyChanged, only for a real change.
		/// </summary>
		protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
