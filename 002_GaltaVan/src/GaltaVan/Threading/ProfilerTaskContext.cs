namespace GaltaVan.Threading
{
	/// <summary>
	/// What the work of a <see cref="ProfilerTask"/> runs with: the progress it reports to.
	/// </summary>
	public sealed class ProfilerTaskContext
	{
		private readonly TaskProgress progress;

		internal ProfilerTaskContext(TaskProgress progress)
		{
			this.progress = progress;
		}

		public TaskProgress Progress
		{
			get { return this.progress; }
		}
	}
}
