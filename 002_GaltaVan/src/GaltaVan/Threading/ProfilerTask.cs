namespace GaltaVan.Threading
{
	/// <summary>
	/// An operation of the session engine. Each task starts on a thread-pool thread as soon as it is
	/// created, reports through its context's <see cref="TaskProgress"/>, and ends with what its
	/// work returns or throws.
	/// </summary>
	public class ProfilerTask : AsyncOp
	{
		private readonly ProfilerTaskContext context;

		private ProfilerTask()
		{
			this.context = new ProfilerTaskContext(new TaskProgress(this));
		}

		public ProfilerTaskContext Context
		{
			get { return this.context; }
		}

		public static ProfilerTask FromAction(ProfilerTaskAction action)
		{
			ProfilerTask task = new ProfilerTask();
			task.Start(delegate
			{
				action(task.context.Progress);
				return new AsyncResult(null);
			});
			return task;
		}

		/// <summary>
		/// Like FromAction, but the work is handed the task itself.
		/// </summary>
		public static ProfilerTask FromCallback(ProfilerTaskCallback callback)
		{
			ProfilerTask task = new ProfilerTask();
			task.Start(delegate
			{
				callback(task);
				return new AsyncResult(null);
			});
			return task;
		}

		public static ProfilerTask<T> FromFunc<T>(ProfilerTaskFunc<T> func)
		{
			ProfilerTask<T> task = new ProfilerTask<T>();
			task.Start(delegate
			{
				return new AsyncResult<T>(func(task.Context.Progress));
			});
			return task;
		}
	}

	/// <summary>
	/// A <see cref="ProfilerTask"/> whose work returns a T; it ends with an <see cref="AsyncResult{T}"/>.
	/// </summary>
	public class ProfilerTask<T> : AsyncOp<T>
	{
		private readonly ProfilerTaskContext context;

		internal ProfilerTask()
		{
			this.context = new ProfilerTaskContext(new TaskProgress(this));
		}

		internal ProfilerTaskContext Context
		{
			get { return this.context; }
		}
	}
}
