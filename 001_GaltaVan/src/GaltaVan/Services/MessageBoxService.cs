using System.Windows;

using DevExpress.Mvvm;

namespace GaltaVan.Services
{
	/// <summary>
	/// Shows messages in the WPF message box, owned by a host window through the dialog owner
	/// service when one is set.
	/// </summary>
	public class MessageBoxService : IMessageBoxService
	{
		public MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon)
		{
			IDialogOwnerService ownerService = DialogServices.DialogOwnerService;
			MessageBoxResult result;
			if (ownerService != null)
				result = ownerService.ShowDialogWithOwner(null, owner => MessageBox.Show(owner, messageBoxText, caption, (MessageBoxButton)button, (MessageBoxImage)icon));
			else
				result = MessageBox.Show(messageBoxText, caption, (MessageBoxButton)button, (MessageBoxImage)icon);
			return (MessageResult)result;
		}
	}
}
