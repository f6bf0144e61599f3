using System;
using System.Threading;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Guards the changes of a session (initializing, starting, stopping, collecting): one thread
	/// at a time holds it, and that thread may take it again. Another thread either gets a
	/// <see cref="TaskActiveException"/> or waits, as the concurrency behaviour says. The session
	/// raises its events through the lock's event invoker.
	/// </summary>
	public sealed class SessionModifyLock
	{
		private readonly object syncRoot = new object();
		private readonly ConcurrencyBehaviour concurrencyBehaviour;
		private readonly EventInvoker eventInvoker;
		private Thread owner;
		private int count;

		public SessionModifyLock(ConcurrencyBehaviour concurrencyBehaviour, EventInvoker eventInvoker)
		{
			this.concurrencyBehaviour = concurrencyBehaviour;
			this.eventInvoker = eventInvoker ?? new EventInvoker(null);
		}

		public EventInvoker EventInvoker
		{
			get { return this.eventInvoker; }
		}

		/// <summary>
		/// True while any thread holds the lock.
		/// </summary>
		public bool IsLocked
		{
			get
			{
				lock (this.syncRoot)
				{
					return this.count > 0;
				}
			}
		}

		public AcquiredModifyLock AcquireModifyLock()
		{
			Thread current = Thread.CurrentThread;
			lock (this.syncRoot)
			{
				while (this.count > 0 && this.owner != current)
				{
					if (this.concurrencyBehaviour == ConcurrencyBehaviour.ThrowException)
					{
						throw new TaskActiveException();
					}
					Monitor.Wait(this.syncRoot);
				}
				this.owner = current;
				this.count++;
			}
			return new AcquiredModifyLock(this);
		}

		internal void Release()
		{
			lock (this.syncRoot)
			{
				this.count--;
				if (this.count == 0)
				{
					this.owner = null;
					Monitor.PulseAll(this.syncRoot);
				}
			}
		}
	}
}
