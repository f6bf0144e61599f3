using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Keeps the snapshots a session engine collects; the session that runs the engine implements
	/// it, usually by adding a snapshot header to its session file for each snapshot.
	/// </summary>
	public interface ISessionSnapshotManager
	{
		/// <summary>
		/// Drops the snapshots collected so far.
		/// </summary>
		void Reset();

		void Add(SnapshotResult snapshot, TaskProgress progress);

		/// <summary>
		/// Called once a process snapshot has been collected (or failed), with the snapshot and the
		/// one to compare it with when there are such, else with nulls.
		/// </summary>
		void Update(SnapshotReference snapshot, SnapshotReference baseSnapshot, TaskProgress progress);
	}
}
