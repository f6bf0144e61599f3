using GaltaVan.Serialization;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The token of an operation's info (OpInfo.Token), handed to the work that the operation
	/// starts (VsOperationManager.StartProcessAsync); no member of it is called yet.
	/// </summary>
	public class OpInfoToken
	{
	}
}
