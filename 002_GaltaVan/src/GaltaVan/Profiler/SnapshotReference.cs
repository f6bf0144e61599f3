namespace GaltaVan.Profiler
{
	/// <summary>
	/// Refers to a collected snapshot, for the snapshot manager to compare a snapshot with the one
	/// before it.
	/// </summary>
	public sealed class SnapshotReference
	{
		private readonly SnapshotResult snapshot;

		internal SnapshotReference(SnapshotResult snapshot)
		{
			this.snapshot = snapshot;
		}

		public SnapshotResult Snapshot
		{
			get { return this.snapshot; }
		}
	}
}
