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
		private readonly IAsyncOpWaiter asyncWaiter;
		private bool hasActiveTask;

		public ProfilerTaskScheduler(IAsyncOpWaiter asyncWaiter)
		{
			this.asyncWaiter = asyncWaiter;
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

		internal IAsyncOpWaiter AsyncWaiter
		{
			get { return this.asyncWaiter; }
		}

		/// <summary>
		/// The task is active until it is disposed; beginning another meanwhile throws a
		/// <see cref="TaskActiveException"/>.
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
