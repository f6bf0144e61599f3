using System;
using System.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A held session lock; disposing it releases the lock. The session lock is reentrant, so a
	/// thread holding it may take it again (read inside write, write inside read).
	/// </summary>
	internal sealed class SessionLock : IDisposable
	{
		private object lockObject;

		internal SessionLock(object lockObject)
		{
			Monitor.Enter(lockObject);
			this.lockObject = lockObject;
		}

		public void Dispose()
		{
			object heldLock = this.lockObject;
			if (heldLock != null)
			{
				this.lockObject = null;
				Monitor.Exit(heldLock);
			}
		}
	}
}
