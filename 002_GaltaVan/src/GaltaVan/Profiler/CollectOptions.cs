namespace GaltaVan.Profiler
{
	/// <summary>
	/// How the session engine collects the snapshots nobody asks for by name: the auto-collected
	/// ones.
	/// </summary>
	internal sealed class CollectOptions
	{
		private readonly SnapshotCollection autoCollection;

		internal CollectOptions(SnapshotCollection autoCollection)
		{
			this.autoCollection = autoCollection;
		}

		internal SnapshotCollection AutoCollection
		{
			get { return this.autoCollection; }
		}
	}
}
