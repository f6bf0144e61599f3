using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The progress that the work of a <see cref="ProfilerTask"/> reports. Every step and
	/// sub-operation is raised as the task's ProgressChanged, the root step's message with the
	/// running sub-operation as its ChildProgress. Once the task is cancelled, the next
	/// BeginOperation or CreateSubOperation throws an OperationCanceledException.
	/// </summary>
	public sealed class TaskProgress
	{
		/// <summary>
		/// Progress that goes nowhere, for work that runs outside a task.
		/// </summary>
		public static readonly TaskProgress None = new TaskProgress(null, null);

		private readonly AsyncOp owner;
		private readonly TaskProgress parent;
		private readonly TaskProgress root;
		private string message;
		private TaskProgress child;

		internal TaskProgress(AsyncOp owner) : this(owner, null)
		{
		}

		private TaskProgress(AsyncOp owner, TaskProgress parent)
		{
			this.owner = owner;
			this.parent = parent;
			this.root = parent != null ? parent.root : this;
		}

		/// <summary>
		/// Starts the next step; a sub-operation still running in the previous step is dropped.
		/// The reports carry the message only.
		/// </summary>
		public void BeginOperation(string message, ProgressType progressType, bool allowCancel)
		{
			this.ThrowIfCancelled();
			lock (this.root)
			{
				this.message = message;
				this.child = null;
			}
			this.Report();
		}

		public TaskProgress CreateSubOperation(string message, ProgressType progressType, bool allowCancel)
		{
			this.ThrowIfCancelled();
			TaskProgress subOperation = new TaskProgress(this.owner, this);
			lock (this.root)
			{
				subOperation.message = message;
				this.child = subOperation;
			}
			this.Report();
			return subOperation;
		}

		/// <summary>
		/// Ends a sub-operation, so its parent reports no child any more. Completing the root step
		/// changes nothing: the task ends when its work returns.
		/// </summary>
		public void Complete()
		{
			if (this.parent != null)
			{
				lock (this.root)
				{
					if (this.parent.child == this)
					{
						this.parent.child = null;
					}
				}
				this.Report();
			}
		}

		private void ThrowIfCancelled()
		{
			if (this.owner != null && this.owner.IsCancelRequested)
			{
				throw new OperationCanceledException();
			}
		}

		private void Report()
		{
			if (this.owner != null)
			{
				OpProgress progress;
				lock (this.root)
				{
					progress = this.root.ToOpProgress();
				}
				this.owner.OnProgressChanged(progress);
			}
		}

		private OpProgress ToOpProgress()
		{
			return new OpProgress(this.message, this.child != null ? this.child.ToOpProgress() : null);
		}
	}
}
