using GaltaVan.NetMemProfiler;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The task context of a session: one task at a time is begun here, and its operations are
	/// waited for with the waiter given.
	/// </summary>
	public class ProfilerTaskScheduler : ITaskScheduler
	{
		private readonly object syncRoot = new object();
		private IAsyncOpWaiter asyncWaiter;
		private readonly EventInvoker eventInvoker;
		private readonly bool synchronousWait;
		private bool hasActiveTask;

		/// <summary>
		/// The events of the sessions run in this context go to the synchronization context of the
		/// thread that creates it (none outside a message loop).
		/// </summary>
		public ProfilerTaskScheduler(IAsyncOpWaiter asyncWaiter)
		{
			this.asyncWaiter = asyncWaiter;
			this.eventInvoker = new EventInvoker(System.Threading.SynchronizationContext.Current);
		}

		/// <summary>
		/// A task context raising through the given invoker (a session window's); the waiter may be
		/// set later. With synchronousWait the task's waits ask the waiter for a synchronous wait.
		/// </summary>
		public ProfilerTaskScheduler(EventInvoker eventInvoker, IAsyncOpWaiter asyncWaiter, bool synchronousWait)
		{
			this.asyncWaiter = asyncWaiter;
			this.eventInvoker = eventInvoker;
			this.synchronousWait = synchronousWait;
		}

		public EventInvoker EventInvoker
		{
			get { return this.eventInvoker; }
		}

		public bool HasActiveTask
		{
			get
			{
				lock (this.syncRoot)
				{
					return this.hasActiveTask;
				}
			}
		}

		public IAsyncOpWaiter AsyncWaiter
		{
			get { return this.asyncWaiter; }
			set { this.asyncWaiter = value; }
		}

		internal bool SynchronousWait
		{
			get { return this.synchronousWait; }
		}

		/// <summary>
		/// The task is active until it is disposed; beginning another meanwhile throws a
		/// <see cref="TaskActiveException"/>. Tasks are begun on the thread the session events go
		/// to, so the event invoker takes that thread's synchronization context if it has none yet.
		/// </summary>
		public ProfilerAsyncTask BeginTask()
		{
			lock (this.syncRoot)
			{
				if (this.hasActiveTask)
				{
					throw new TaskActiveException();
				}
				this.hasActiveTask = true;
			}
			this.eventInvoker.BindToCurrentContext();
			return new ProfilerAsyncTask(this);
		}

		internal void EndTask()
		{
			lock (this.syncRoot)
			{
				this.hasActiveTask = false;
			}
		}
	}
}
