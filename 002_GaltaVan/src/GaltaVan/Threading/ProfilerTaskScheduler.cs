using System;
using System.Collections.Generic;
using System.Threading.Tasks;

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
		private readonly Queue<Action> queuedActions = new Queue<Action>();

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

		/// <summary>
		/// Runs the session action as this context's task: at once when no task is active,
		/// otherwise after the active task and the actions queued before it have ended (on the
		/// thread that ends the task before it). The returned task ends with the action's.
		/// </summary>
		public Task QueueSessionActionIfNecessaryAsync(Func<Task> action)
		{
			TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
			Action run = async delegate()
			{
				try
				{
					using (ProfilerAsyncTask task = new ProfilerAsyncTask(this))
					{
						await action();
					}
					completion.SetResult(true);
				}
				catch (Exception ex)
				{
					completion.SetException(ex);
				}
			};
			lock (this.syncRoot)
			{
				if (this.hasActiveTask)
				{
					this.queuedActions.Enqueue(run);
					return completion.Task;
				}
				this.hasActiveTask = true;
			}
			this.eventInvoker.BindToCurrentContext();
			run();
			return completion.Task;
		}

		/// <summary>
		/// A queued session action, if any, becomes the active task.
		/// </summary>
		internal void EndTask()
		{
			Action next = null;
			lock (this.syncRoot)
			{
				if (this.queuedActions.Count > 0)
				{
					next = this.queuedActions.Dequeue();
				}
				else
				{
					this.hasActiveTask = false;
				}
			}
			if (next != null)
			{
				next();
			}
		}
	}
}
