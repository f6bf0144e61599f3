using System;

using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A session whose processes run on this machine: it runs the session engine
	/// (<see cref="ProfilerSessionImpl"/>) itself, and each snapshot the engine collects becomes a
	/// snapshot header in the session file.
	/// </summary>
	public class LocalActiveSession : ActiveSession, ISessionSnapshotManager
	{
		public LocalActiveSession(SessionModifyLock modifyLock, ISessionContext comparison, bool ownsComparison, bool isTemporary, SessionFlags flags, ISessionFileTracker fileTracker)
			: base(modifyLock, comparison, ownsComparison, isTemporary, flags, fileTracker)
		{
		}

		internal override ProfilerSessionImplBase CreateProcess(ProfileProcessStartInfo[] startInfos, SessionSettings settings)
		{
			return new ProfilerSessionImpl(startInfos, settings, this);
		}

		/// <summary>
		/// Removes the snapshots of an earlier run from the session file.
		/// </summary>
		void ISessionSnapshotManager.Reset()
		{
			SessionFileHeader sessionFile = base.SessionFile;
			bool removed = false;
			foreach (SnapshotHeader header in sessionFile.GetSnapshots(true))
			{
				removed |= sessionFile.RemoveSnapshot(header);
			}
			if (removed)
			{
				sessionFile.RaiseChanged(EventArgs.Empty);
			}
		}

		void ISessionSnapshotManager.Add(SnapshotResult snapshot, TaskProgress progress)
		{
			SessionFileHeader sessionFile = base.SessionFile;
			SnapshotHeader header = new SnapshotHeader(this, snapshot.SnapshotNo, snapshot.Name, snapshot.Collection);
			sessionFile.InsertSnapshot(header);
			header.AttachSession(sessionFile);
			sessionFile.RaiseChanged(EventArgs.Empty);
		}

		/// <summary>
		/// The headers hold no comparison data, so a snapshot compared again with its base leaves
		/// the session file as it is.
		/// </summary>
		void ISessionSnapshotManager.Update(SnapshotReference snapshot, SnapshotReference baseSnapshot, TaskProgress progress)
		{
		}
	}
}
