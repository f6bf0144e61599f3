using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;

using GaltaVan.Collections;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Profiling
{
	/// <summary>
	/// Header for a memory&nbsp;profiler snapshot. This is basically the same as a serialized <see cref="SnapshotHeader"/>
	/// instance, but has a few extra properties and methods to support change notifications etc.
	/// </summary>
	public sealed class Snapshot : INotifyPropertyChanged
	{
		/// <summary>
		/// An empty snapshot header.
		/// </summary>
		private static readonly Snapshot EmptySnapshot = new Snapshot();

		/// <summary>
		/// Traces for debugging purposes.
		/// </summary>
		private static readonly ITraceSource log = LogManager.GetLogger("GaltaVan.Profiler.SnapshotHeader");

		/// <summary>
		/// Snapshot kind.
		/// </summary>
		private SnapshotKind kind;

		/// <summary>
		/// Snapshot collection.
		/// </summary>
		private CollectionKind collection;

		/// <summary>
		/// Snapshot comment.
		/// </summary>
		private string comment;

		/// <summary>
		/// Snapshot date/time.
		/// </summary>
		private DateTime time;

		/// <summary>
		/// Session file containing the snapshot.
		/// </summary>
		private SessionFile sessionFile;

		/// <summary>
		/// Snapshot name.
		/// </summary>
		private string name;

		/// <summary>
		/// Process snapshots.
		/// </summary>
		private ProcessSnapshot[] processes = ArrayUtilities<ProcessSnapshot>.Empty;

		/// <summary>
		/// Snapshot number.
		/// </summary>
		private int snapshotNo;

		/// <summary>
		/// Initializes a new instance of the <see cref="Snapshot"/> class for a new snapshot.
		/// </summary>
		/// <param name="sessionFile">The session file.</param>
		/// <param name="snapshotNo">The snapshot number.</param>
		/// <param name="name">The snapshot name.</param>
		/// <param name="collection">The snapshot collection.</param>
		/// <exception cref="ArgumentNullException"><paramref name="sessionFile"/> is null.</exception>
		internal Snapshot(SessionFile sessionFile, int snapshotNo, string name, CollectionKind collection)
		{
			Guard.NotNull(sessionFile, "sessionFile");
			this.sessionFile = sessionFile;
			this.kind = SnapshotKind.Default;
			// A new snapshot is stamped in UTC when it is created.
			this.time = DateTime.UtcNow;

			this.name = name;
			// The comment starts empty rather than null, matching the Comment setter's rule that
			// the comment is never null.
			this.comment = String.Empty;
			this.snapshotNo = snapshotNo;
			this.collection = collection;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="Snapshot"/> class.
		/// </summary>
		/// <param name="sessionFile">The session file.</param>
		/// <param name="name">The snapshot name.</param>
		/// <param name="comment">The snapshot comment.</param>
		/// <param name="snapshotNo">The snapshot number.</param>
		/// <param name="collection">The snapshot collection.</param>
		/// <param name="time">The snapshot date/time.</param>
		/// <exception cref="ArgumentNullException"><paramref name="sessionFile"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="snapshotNo"/> is less than 1.</exception>
		internal Snapshot(SessionFile sessionFile, string name, string comment, int snapshotNo, CollectionKind collection, DateTime time)
		{
			Guard.NotNull(sessionFile, "sessionFile");
			// Snapshot numbers start at 1.
			Guard.OutOfRange(snapshotNo < 1, "snapshotNo");

			this.sessionFile = sessionFile;

			this.name = name;
			this.comment = comment;
			this.snapshotNo = snapshotNo;
			this.collection = collection;
			this.kind = SnapshotKind.Default;
			this.time = time;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Snapshot"/> class from another.
		/// </summary>
		/// <param name="sessionFile">The session file.</param>
		/// <param name="other">The snapshot to clone.</param>
		/// <param name="cloneProcesses">True if the process snapshots should also be cloned.</param>
		/// <exception cref="ArgumentNullException"><paramref name="sessionFile"/> or <paramref name="other"/> is null.</exception>
		internal Snapshot(SessionFile sessionFile, Snapshot other, bool cloneProcesses)
		{
			Guard.NotNull(sessionFile, "sessionFile");
			Guard.NotNull(other, "other");

			this.sessionFile = sessionFile;

			this.name = other.name;
			this.comment = other.comment;
			this.snapshotNo = other.snapshotNo;
			this.collection = other.collection;
			this.kind = other.kind;
			this.time = other.time;

			if (cloneProcesses)
			{
				// Each copy is built with this instance as its owner, so the clones belong to the
				// new snapshot and not to the source.
				this.processes = new ProcessSnapshot[other.processes.Length];
				for (int i = 0; i < processes.Length; i++)
					this.processes[i] = new ProcessSnapshot(this, other.processes[i]);
			}
			else
			{
				// When processes are not cloned, the new snapshot starts with none instead of
				// sharing the other's process objects.
				this.processes = ArrayUtilities<ProcessSnapshot>.Empty;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Snapshot"/> class from a serialized header.
		/// </summary>
		/// <param name="sessionFile">The session file.</param>
		/// <param name="serializedInfo">The serialized snapshot header.</param>
		/// <exception cref="ArgumentNullException"><paramref name="sessionFile"/> is null.</exception>
		/// <exception cref="IOException"><paramref name="serializedInfo"/> is corrupt.</exception>
		internal Snapshot(SessionFile sessionFile, SnapshotHeader serializedInfo)
		{
			Guard.NotNull(sessionFile, "sessionFile");

			this.sessionFile = sessionFile;
			this.name = serializedInfo.Name;
			this.comment = serializedInfo.Comment;
			this.snapshotNo = serializedInfo.SnapshotNo;
			// An enum cast does no range check. Values of the two collection enums must stay in
			// step, and an unknown stored value passes through unchanged.
			this.collection = (CollectionKind)serializedInfo.SnapshotCollection;
			// Kind is never serialized, so a snapshot read from a file is always Default.
			this.kind = SnapshotKind.Default;
			// This must stay in step with the "u" format written by ToSnapshotHeader. Invariant
			// culture keeps the round trip independent of the machine's locale.
			this.time = DateTime.Parse(serializedInfo.SnapshotTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

			// Files at version 1280 or later keep one header per process. Older files keep a
			// single process's figures directly in the snapshot header, so they are rebuilt below
			// as one process.
			if (sessionFile.GetVersion() >= 1280)
			{
				if (serializedInfo.Processes != null)
				{
					foreach (ProcessSnapshotHeader headerInfo in serializedInfo.Processes)
					{
						ProcessSnapshot psHeader = new ProcessSnapshot(this, headerInfo);
						AddProcess(psHeader);
					}
				}
			}
			else
			{
				// An old file that still carries process headers does not match either layout, so
				// it is reported as corrupt rather than half read.
				if (serializedInfo.Processes != null)
				{
					// The session file is so old that a process snapshot isn't expected...
					throw new IOException("Process information not expected for old session file.");
				}

				long instanceDataSize = serializedInfo.InstanceDataSize;
				long snapshotSize = serializedInfo.SnapshotSize;
				int instancesCount = serializedInfo.ReportedInstancesCount;
				InstanceId minInstanceId = new InstanceId(serializedInfo.MinInstanceId);
				InstanceId maxInstanceId = new InstanceId(serializedInfo.MaxInstanceId);
				int maxDupDepth = serializedInfo.MaxDuplicatesDepth;
				TimeSpan accuTime = TimeSpan.Parse(serializedInfo.AccumulatedRuntime);

				FinalizersInfo finalizerInfo = null;
				if (serializedInfo.HasFinalizersInfo)
				{
					finalizerInfo = new FinalizersInfo(
						serializedInfo.FinalizersTimedOut,
						serializedInfo.SingleFinalizerTimedOut
					);
				}

				// The old layout has no process id, so the single process gets the default id.
				// FindProcess callers must look it up by that id.
				ProcessSnapshot psHeader = new ProcessSnapshot(this, SnapshotDefaults.DefaultProcessId, instanceDataSize, snapshotSize, accuTime, finalizerInfo);
				psHeader.SetDuplicateDepth(maxDupDepth);
				psHeader.MinInstanceId = minInstanceId;
				psHeader.MaxInstanceId = maxInstanceId;
				psHeader.InstanceCount = instancesCount;

				AddProcess(psHeader);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Snapshot"/> class as an empty snapshot.
		/// </summary>
		private Snapshot()
		{
			// The empty snapshot has no session file and number 0. Only this constructor sets Kind
			// to Empty.
			this.name = "Empty";
			this.comment = String.Empty;
			this.kind = SnapshotKind.Empty;
		}

		/// <summary>
		/// Occurs when an individual property is changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Gets or sets the comment.
		/// </summary>
		/// <remarks>The required <c>INotifyPropertyChanged</c> notification is raised when a new comment is assigned.</remarks>
		/// <exception cref="InvalidOperationException">This is an attempt to change the comment of an empty snapshot.</exception>
		public string Comment
		{
			get { return this.comment; }

			set
			{
				// This compares by reference with the one shared empty instance, so the empty
				// snapshot's comment can never change.
				if (object.ReferenceEquals(this, EmptySnapshot))
					throw new InvalidOperationException("Cannot change the comment of the Empty snapshot.");

				// The notification is raised only when the value differs, so assigning the same
				// comment again is silent.
				if (value != this.comment)
				{
					log.Verbose(string.Format("Changing snapshot comment, new: {0}, old: {1}", value, this.comment));

					// NOTE: Comment may not be null.

					this.comment = value ?? String.Empty;
					this.NotifyPropertyChanged(new PropertyChangedEventArgs("Comment"));

					log.Verbose("Snapshot comment changed");
				}
			}
		}

		/// <summary>
		/// Gets the snapshot kind.
		/// </summary>
		public SnapshotKind Kind
		{
			get { return this.kind; }
		}

		/// <summary>
		/// Gets a value indicating whether this is an empty snapshot.
		/// </summary>
		public bool IsEmpty
		{
			get { return this.kind == SnapshotKind.Empty; }
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <remarks>The required <c>INotifyPropertyChanged</c> notification is raised when a new name is assigned.</remarks>
		/// <exception cref="InvalidOperationException">This is an attempt to change the name of an empty snapshot.</exception>
		/// <exception cref="ArgumentNullException">This is an attempt to set the name to null.</exception>
		/// <exception cref="ArgumentException">This is an attempt to set the name to an empty string.</exception>
		public string Name
		{
			get { return this.name; }

			set
			{
				// The argument checks come before the empty-snapshot check. A null or empty name
				// therefore throws the argument exception even on the empty snapshot.
				if (value == null)
					throw new ArgumentNullException("value");
				else if (value.Length == 0)
					throw new ArgumentException("Cannot assign an empty string to snapshot name.", "value");

				if (object.ReferenceEquals(this, EmptySnapshot))
					throw new InvalidOperationException("Cannot change the name of the Empty snapshot.");

				if (value != this.name)
				{
					log.Verbose(string.Format("Changing snapshot name, new: {0}, old: {1}", value, this.name));

					this.name = value;
					this.NotifyPropertyChanged(new PropertyChangedEventArgs("Name"));

					log.Verbose("Snapshot name changed");
				}
			}
		}

		/// <summary>
		/// Gets the processes for this snapshot.
		/// </summary>
		public ReadOnlyCollection<ProcessSnapshot> Processes
		{
			// Each call wraps the current array in a new read-only view. Callers cannot add or
			// replace processes through it.
			get { return new ReadOnlyCollection<ProcessSnapshot>(processes); }
		}

		/// <summary>
		/// Gets the session file containing the snapshot data.
		/// </summary>
		/// <value>The session file.</value>
		public SessionFile SessionFile
		{
			get { return this.sessionFile; }
		}

		/// <summary>
		/// Gets the snapshot number.
		/// </summary>
		public int SnapshotNo
		{
			get { return this.snapshotNo; }
		}

		/// <summary>
		/// Gets the information about the collection of the snapshot.
		/// </summary>
		/// <value>The snapshot collection.</value>
		public CollectionKind Collection
		{
			get { return this.collection; }
		}

		/// <summary>
		/// Gets the snapshot date.
		/// </summary>
		public DateTime SnapshotTime
		{
			get { return this.time; }
		}

		/// <summary>
		/// Compares this snapshot with another.
		/// </summary>
		/// <param name="other">The other snapshot to compare to.</param>
		/// <returns>True if the other instance has the same session file and snapshot number.</returns>
		/// <remarks>This method can be used in cases where one just wants to compare whether the snapshots refer to the same
		/// snapshot in the same session file without having to scan the entire objects. It's also ok to call this
		/// method directly with null as argument.</remarks>
		public bool Equals(Snapshot other)
		{
			if (other == null)
				return false;

			// The cheap number comparison runs first. Session identity is only checked when the
			// numbers match.
			return this.snapshotNo == other.snapshotNo && this.HasSameIdentity(other);
		}

		/// <summary>
		/// Compares this snapshot with another object.
		/// </summary>
		/// <param name="obj">The other object to compare to.</param>
		/// <returns>True if the other object is also a snapshot that represents the same snapshot.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as Snapshot);
		}

		/// <summary>
		/// Calculates the hash code for the snapshot.
		/// </summary>
		/// <returns>The calculated hash code.</returns>
		public override int GetHashCode()
		{
			// This uses the same two fields as Equals, so snapshots that are equal get equal hash
			// codes.
			return this.sessionFile.GetHashCode() + this.snapshotNo;
		}

		/// <summary>
		/// Checks whether two snapshots have the same session file.
		/// </summary>
		/// <param name="other">The other snapshot.</param>
		/// <returns>True if it has the same session file; otherwise false.</returns>
		/// <remarks>This method can be used in cases where one just wants to compare whether the snapshots refer to
		/// the same session file without having to scan the entire objects.</remarks>
		public bool HasSameIdentity(Snapshot other)
		{
			if (other == null)
				return false;

			// Identity is by reference. Two separately opened SessionFile objects for the same
			// data count as different.
			return object.ReferenceEquals(this.sessionFile, other.sessionFile);
		}

		/// <summary>
		/// Gets the total size of all process snapshots.
		/// </summary>
		public long TotalSize
		{
			get
			{
				// The total is zero when there are no processes.
				long totalSize = 0;
				foreach (ProcessSnapshot p in processes)
					totalSize += p.SnapshotSize;
				return totalSize;
			}
		}

		/// <summary>
		/// Serializes the snapshot into a snapshot header.
		/// </summary>
		/// <returns>The serialized snapshot header.</returns>
		internal SnapshotHeader ToSnapshotHeader()
		{
			// Processes are written in array order, which is the order AddProcess received them.
			ProcessSnapshotHeader[] processHeaders = new ProcessSnapshotHeader[processes.Length];
			for (int i = 0; i < processHeaders.Length; i++)
				processHeaders[i] = processes[i].Serialize();

			return new SnapshotHeader()
			{
				Name = this.name,
				Comment = this.comment,
				SnapshotNo = this.snapshotNo,
				SnapshotCollection = (SnapshotCollection)this.collection,
				Processes = processHeaders,

				SnapshotTime = this.time.ToString("u", System.Globalization.CultureInfo.InvariantCulture),
			};
		}

		/// <summary>
		/// Sends an individual property changed notification to any subscribers.
		/// </summary>
		/// <param name="eArgs">Information about which property changed.</param>
		private void NotifyPropertyChanged(PropertyChangedEventArgs eArgs)
		{
			// The handler is copied to a local first. An unsubscribe between the null check and
			// the call then cannot leave a null delegate to invoke.
			PropertyChangedEventHandler eh = this.PropertyChanged;
			if (eh != null)
				eh(this, eArgs);
		}

		internal void AddProcess(ProcessSnapshot process)
		{
			// Processes keep the order in which they were added.
			ArrayAppender.Append(ref processes, process);
		}

		/// <summary>
		/// Returns null when no process has the given id, which includes a snapshot with no
		/// processes.
		/// </summary>
		internal ProcessSnapshot FindProcess(GaltaVan.Profiler.SessionProcessId processIndex)
		{
			return Array.Find(processes, delegate(ProcessSnapshot p)
			{
				return p.ProcessId == processIndex;
			});
		}
	}
}
