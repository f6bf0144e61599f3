using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// A hold on a <see cref="SessionModifyLock"/>; disposing it releases the hold (once).
	/// </summary>
	public sealed class AcquiredModifyLock : IDisposable
	{
		private SessionModifyLock modifyLock;

		internal AcquiredModifyLock(SessionModifyLock modifyLock)
		{
			this.modifyLock = modifyLock;
		}

		public void Dispose()
		{
			SessionModifyLock heldLock = this.modifyLock;
			this.modifyLock = null;
			if (heldLock != null)
			{
				heldLock.Release();
			}
		}
	}
}
