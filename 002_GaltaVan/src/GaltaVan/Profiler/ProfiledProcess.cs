using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A process connected to a session: which process it is, the runtime it has loaded (none
	/// until the profiler reports it), and what is to happen when it is resumed after a memory
	/// leak report.
	/// </summary>
	public sealed class ProfiledProcess
	{
		private readonly SessionProcessId sessionProcessId;
		private readonly GaltaVan.Diagnostics.ProcessInfo info;
		private SnapshotOptions pendingAction;

		internal ProfiledProcess(SessionProcessId sessionProcessId, GaltaVan.Diagnostics.ProcessInfo info)
		{
			this.sessionProcessId = sessionProcessId;
			this.info = info;
		}

		public SessionProcessId SessionProcessId
		{
			get { return this.sessionProcessId; }
		}

		public GaltaVan.Diagnostics.ProcessInfo Info
		{
			get { return this.info; }
		}

		/// <summary>
		/// The version of the runtime the process has loaded; null until it is loaded.
		/// </summary>
		public Version Runtime { get; internal set; }

		public bool IsDetached { get; internal set; }

		internal SnapshotOptions PendingAction
		{
			get { return this.pendingAction; }
		}

		internal void SetPendingAction(SnapshotOptions action)
		{
			this.pendingAction = action;
		}
	}
}
