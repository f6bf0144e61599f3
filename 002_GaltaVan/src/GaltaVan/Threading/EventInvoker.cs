using System;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Raises the events of a session on the thread that owns its task context. With a
	/// synchronization context (a window's message loop) the handlers are posted to it, so a worker
	/// thread never waits for a thread that may itself be waiting for the operation; without one
	/// they run at once on the raising thread.
	/// </summary>
	public sealed class EventInvoker
	{
		private SynchronizationContext syncContext;

		public EventInvoker(SynchronizationContext syncContext)
		{
			this.syncContext = syncContext;
		}

		public SynchronizationContext SyncContext
		{
			get { return this.syncContext; }
		}

		/// <summary>
		/// Gives an invoker made before its thread had a synchronization context (a window's
		/// message loop is set up when the first window is made) the context of the thread now;
		/// an invoker that has one keeps it.
		/// </summary>
		internal void BindToCurrentContext()
		{
			if (this.syncContext == null)
			{
				this.syncContext = SynchronizationContext.Current;
			}
		}

		/// <summary>
		/// Ends once the handlers posted to the synchronization context before this call have run
		/// (a marker posted after them is reached); without a context no handler is pending.
		/// </summary>
		public Task AwaitPendingActionsAsync()
		{
			if (this.syncContext == null)
			{
				return Task.FromResult(true);
			}
			TaskCompletionSource<bool> reached = new TaskCompletionSource<bool>();
			this.syncContext.Post(delegate(object state)
			{
				reached.SetResult(true);
			}, null);
			return reached.Task;
		}

		/// <summary>
		/// Calls the handler (which may be null) with the sender and the event data.
		/// </summary>
		public void Invoke<TEventArgs>(Delegate handler, object sender, TEventArgs e) where TEventArgs : EventArgs
		{
			if (handler == null)
			{
				return;
			}
			if (this.syncContext == null || this.syncContext == SynchronizationContext.Current)
			{
				handler.DynamicInvoke(sender, e);
			}
			else
			{
				this.syncContext.Post(delegate(object state)
				{
					handler.DynamicInvoke(sender, e);
				}, null);
			}
		}
	}
}
