using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// A snapshot the session engine collected from one process: its number and name in the
	/// session, its kind, and what the profiler read of the process (its modules and memory).
	/// The session's <see cref="ISessionSnapshotManager"/> turns it into a snapshot header.
	/// </summary>
	public sealed class SnapshotResult
	{
		private readonly SessionProcessId processId;
		private readonly string processName;
		private readonly SnapshotCollection collection;
		private readonly List<SnapshotModule> modules = new List<SnapshotModule>();
		private DateTime time;

		internal SnapshotResult(SessionProcessId processId, string processName, SnapshotCollection collection)
		{
			this.processId = processId;
			this.processName = processName;
			this.collection = collection;
			this.time = DateTime.Now;
		}

		public SessionProcessId ProcessId
		{
			get { return this.processId; }
		}

		public string ProcessName
		{
			get { return this.processName; }
		}

		/// <summary>
		/// The number of the snapshot in its session, from 1.
		/// </summary>
		public int SnapshotNo { get; internal set; }

		public string Name { get; internal set; }

		public SnapshotCollection Collection
		{
			get { return this.collection; }
		}

		/// <summary>
		/// When the process was read: when the snapshot was collected, or for a peak snapshot
		/// when the peak was reached.
		/// </summary>
		public DateTime Time
		{
			get { return this.time; }
			internal set { this.time = value; }
		}

		/// <summary>
		/// The modules mapped into the process, in address order.
		/// </summary>
		public IList<SnapshotModule> Modules
		{
			get { return this.modules; }
		}

		/// <summary>
		/// Bytes of the process in physical memory.
		/// </summary>
		public long WorkingSet { get; internal set; }

		/// <summary>
		/// Bytes of address space the process has reserved.
		/// </summary>
		public long VirtualSize { get; internal set; }

		/// <summary>
		/// Bytes of physical memory that belong to the process alone (not file-backed).
		/// </summary>
		public long PrivateBytes { get; internal set; }

		public int ThreadCount { get; internal set; }
	}

	/// <summary>
	/// A module (an image or other mapped file) of a profiled process: its path and the address
	/// range it spans.
	/// </summary>
	public sealed class SnapshotModule
	{
		private readonly string path;
		private readonly long baseAddress;
		private readonly long size;

		internal SnapshotModule(string path, long baseAddress, long size)
		{
			this.path = path;
			this.baseAddress = baseAddress;
			this.size = size;
		}

		public string Path
		{
			get { return this.path; }
		}

		public long BaseAddress
		{
			get { return this.baseAddress; }
		}

		public long Size
		{
			get { return this.size; }
		}
	}
}
