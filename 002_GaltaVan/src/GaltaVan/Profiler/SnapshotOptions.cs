namespace GaltaVan.Profiler
{
	/// <summary>
	/// What to do after the profiled process reported memory leaks: whether to collect a full
	/// snapshot before the process is resumed.
	/// </summary>
	public class SnapshotOptions
	{
		public bool CollectFullSnapshot { get; set; }
	}
}
