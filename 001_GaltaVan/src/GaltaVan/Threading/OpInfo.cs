using System.Threading;

namespace GaltaVan.Threading
{
	/// <summary>
	/// An operation the user may cancel: its token goes to the work, Cancel tells it.
	/// </summary>
	public class OpInfo
	{
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

		public OpInfoToken Token
		{
			get { return new OpInfoToken(cancellation.Token); }
		}

		public void Cancel()
		{
			cancellation.Cancel();
		}
	}
}
