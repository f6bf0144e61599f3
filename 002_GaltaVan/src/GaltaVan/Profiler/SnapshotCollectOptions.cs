namespace GaltaVan.Profiler
{
	/// <summary>
	/// How a snapshot is to be collected.
	/// </summary>
	public sealed class SnapshotCollectOptions
	{
		private readonly SnapshotCollection collection;

		public SnapshotCollectOptions(SnapshotCollection collection)
		{
			this.collection = collection;
		}

		/// <summary>
		/// The kind of snapshot, e.g. after a full or a generation 0 garbage collection.
		/// </summary>
		public SnapshotCollection Collection
		{
			get { return this.collection; }
		}
	}
}
