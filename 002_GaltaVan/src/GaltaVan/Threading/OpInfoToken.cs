using System.Threading;

using GaltaVan.Serialization;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The token of an operation's info (OpInfo.Token), handed to the work that the operation
	/// starts (VsOperationManager.StartProcessAsync): it tells the work when the operation is
	/// cancelled.
	/// </summary>
	public class OpInfoToken
	{
		private readonly CancellationToken cancellationToken;

		public OpInfoToken(CancellationToken cancellationToken)
		{
			this.cancellationToken = cancellationToken;
		}

		public CancellationToken CancellationToken
		{
			get { return this.cancellationToken; }
		}
	}
}
