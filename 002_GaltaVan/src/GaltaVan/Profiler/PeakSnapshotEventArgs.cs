using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Passes a memory peak reported by a process's profiler to subscribers.
	/// </summary>
	public class PeakSnapshotEventArgs : EventArgs
	{
		private readonly PeakSnapshotInfo peakSnapshot;

		public PeakSnapshotEventArgs(PeakSnapshotInfo peakSnapshot)
		{
			this.peakSnapshot = peakSnapshot;
		}

		public PeakSnapshotInfo PeakSnapshot
		{
			get { return this.peakSnapshot; }
		}
	}
}
