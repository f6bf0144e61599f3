using System;
using System.ComponentModel;
using System.Globalization;

using Graph;
using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Identifies one snapshot, either of a live ActiveSession or of a session file. Equality and
    /// hashing go by session and snapshot number only.
    /// </summary>
    public sealed class SnapshotHeader : INotifyPropertyChanged
    {
        private static readonly ILogger log = LoggerManager.GetLogger("GaltaVan.Profiler.SnapshotHeader");

        /// <summary>
        /// Shared instance with no session and number 0. Name and Comment refuse to change it, so
        /// it can never be renamed.
        /// </summary>
        public static readonly SnapshotHeader Empty = new SnapshotHeader();

        private ActiveSession m_profileSession;
        private SessionFileHeader m_session;
        private string m_name;
        private string m_comment;
        private TimeSpan m_runtime;
        private DateTime m_time;
        private FinalizerStatus m_finalizerInfo;
        private int m_reportedInstanceCount;
        private InstanceId m_minInstanceId;
        private InstanceId m_maxInstanceId;
        private SnapshotState m_state;
        private int m_profileNo;
        private long m_snapshotSize;
        private long m_instanceDataSize;
        private int m_maxDuplicatesDepth;
        private SnapshotCollection m_collection;

        /// <summary>
        /// Header of a live session. It has no session file until AttachSession, and sizes,
        /// instance ids and counts stay zero until set. The time is the local time of creation.
        /// </summary>
        internal SnapshotHeader(ActiveSession parent, int snapshotNo, string name, SnapshotCollection collection)
        {
            if (parent == null)
                throw new ArgumentNullException();

            this.m_state = SnapshotState.Normal;
            this.m_profileNo = snapshotNo;
            this.m_collection = collection;
            this.m_time = DateTime.Now;
            this.m_name = name;
            this.m_comment = "";
            this.m_profileSession = parent;
        }

        internal SnapshotHeader(SessionFileHeader parent, string name, string comment, int snapshotNo, SnapshotCollection collection,
            long instanceDataSize, long snapshotSize, TimeSpan runtime, DateTime time, FinalizerStatus finalizerInfo)
        {
            // Snapshot numbers loaded from a session file start at 1.
            global::Metadata.Guard.OutOfRange((snapshotNo < 1), "snapshotNo");
            this.m_session = parent;
            this.m_name = name;
            this.m_comment = comment;
            this.m_profileNo = snapshotNo;
            this.m_collection = collection;
            this.m_state = SnapshotState.Normal;
            this.m_instanceDataSize = instanceDataSize;
            this.m_snapshotSize = snapshotSize;
            this.m_runtime = runtime;
            this.m_time = time;
            this.m_finalizerInfo = finalizerInfo;
        }

        /// <summary>
        /// Copies every field but the live session, so the copy belongs to the file only and
        /// compares and hashes by it.
        /// </summary>
        internal SnapshotHeader(SessionFileHeader parent, SnapshotHeader other)
        {
            this.m_session = parent;
            this.m_name = other.m_name;
            this.m_comment = other.m_comment;
            this.m_profileNo = other.m_profileNo;
            this.m_collection = other.m_collection;
            this.m_state = other.m_state;
            this.m_instanceDataSize = other.m_instanceDataSize;
            this.m_snapshotSize = other.m_snapshotSize;
            this.m_runtime = other.m_runtime;
            this.m_time = other.m_time;
            this.m_finalizerInfo = other.m_finalizerInfo;
            this.m_reportedInstanceCount = other.m_reportedInstanceCount;
            this.m_maxInstanceId = other.m_maxInstanceId;
            this.m_minInstanceId = other.m_minInstanceId;
            this.m_maxDuplicatesDepth = other.m_maxDuplicatesDepth;
        }

        private SnapshotHeader()
        {
            this.m_name = "Empty";
            this.m_comment = "";
            this.m_state = SnapshotState.Empty;
        }

        internal SnapshotHeader(SessionFileHeader parent, GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader snapshotHeader)
        {
            this.m_session = parent;

            this.m_name = snapshotHeader.Name;
            this.m_comment = snapshotHeader.Comment;
            this.m_profileNo = snapshotHeader.SnapshotNo;
            // Converts between the two enums by numeric value, so their members must keep the same
            // numbers.
            this.m_collection = (SnapshotCollection)snapshotHeader.SnapshotCollection;
            this.m_state = SnapshotState.Normal;

            this.m_instanceDataSize = snapshotHeader.InstanceDataSize;
            this.m_snapshotSize = snapshotHeader.SnapshotSize;

            this.m_reportedInstanceCount = snapshotHeader.ReportedInstancesCount;

            this.m_minInstanceId = new InstanceId(snapshotHeader.MinInstanceId);
            this.m_maxInstanceId = new InstanceId(snapshotHeader.MaxInstanceId);

            this.m_maxDuplicatesDepth = snapshotHeader.MaxDuplicatesDepth;

            this.m_runtime = TimeSpan.Parse(snapshotHeader.AccumulatedRuntime);
            // Parsed with the invariant culture to match the universal "u" format written by
            // ToHeader; the runtime uses TimeSpan's culture-independent default format both ways.
            this.m_time = DateTime.Parse(snapshotHeader.SnapshotTime, CultureInfo.InvariantCulture);
            // Without finalizer info the field stays null, which ToHeader writes back as
            // HasFinalizersInfo false.
            if (snapshotHeader.HasFinalizersInfo)
                this.m_finalizerInfo = new FinalizerStatus(snapshotHeader.FinalizersTimedOut, snapshotHeader.SingleFinalizerTimedOut);
        }


        /// <summary>
        /// The "u" format keeps whole seconds only, so a reloaded time loses fractions:
        /// 14:03:27.512 local at UTC+2 is stored as 12:03:27Z and reads back as 14:03:27 local.
        /// </summary>
        internal GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader ToHeader()
        {
            // The time is written in universal time so the stored value does not depend on the
            // machine's time zone.
            return new GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader
            {
                Name = m_name,
                Comment = m_comment,
                SnapshotNo = m_profileNo,
                SnapshotCollection = (GaltaVan.NetMemProfiler.Core.Serialization.SnapshotCollection)m_collection,
                InstanceDataSize = m_instanceDataSize,
                SnapshotSize = m_snapshotSize,
                ReportedInstancesCount = m_reportedInstanceCount,
                MinInstanceId = m_minInstanceId.GetValue(),
                MaxInstanceId = m_maxInstanceId.GetValue(),
                AccumulatedRuntime = m_runtime.ToString(),
                SnapshotTime = m_time.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture),
                MaxDuplicatesDepth = m_maxDuplicatesDepth,
                HasFinalizersInfo = m_finalizerInfo != null,
                FinalizersTimedOut = (m_finalizerInfo != null) ? m_finalizerInfo.FinalizersTimedOut : false,
                SingleFinalizerTimedOut = (m_finalizerInfo != null) ? m_finalizerInfo.SingleFinalizerTimedOut : false
            };
        }

        public SessionFileHeader SessionFile
        {
            get { return this.m_session; }
        }

        /// <summary>
        /// A snapshot may be attached to one session file only; reattaching to the same file is
        /// allowed and resets the state to Normal.
        /// </summary>
        internal void AttachSession(SessionFileHeader newSession)
        {
            if (this.m_session != null && this.m_session != newSession)
                throw new InvalidOperationException("Cannot change session file of snapshot.");
            this.m_session = newSession;
            m_state = SnapshotState.Normal;
        }

        public bool IsEmpty
        {
            get
            {
                return this.m_state == SnapshotState.Empty;
            }
        }

        /// <summary>
        /// Null for headers built from a session file.
        /// </summary>
        internal ActiveSession GetSession()
        {
            return m_profileSession;
        }

        public string Name
        {
            get { return this.m_name; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (value.Length == 0)
                    throw new ArgumentException(
                        "Cannot assign an empty string to snapshot name.",
                        "value");
                // Reference comparison, so only the shared Empty instance is refused, not a header
                // equal to it.
                if (this == SnapshotHeader.Empty)
                    throw new InvalidOperationException(
                        "Cannot change the name of the Empty snapshot.");

                // Only a real change raises PropertyChanged, so handlers can refresh without
                // looping on their own writes.
                if (value != m_name)
                {
                    log.Debug(String.Format("Changing snapshot name, new: {0}, old: {1}", value, m_name));
                    m_name = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                    log.Debug("Snapshot name changed");
                }
            }
        }

        public string Comment
        {
            get { return this.m_comment; }
            set
            {
                // Compared as objects to test identity, not the overridden Equals, which would
                // match any snapshot with the same session and number.
                if (this == SnapshotHeader.Empty)
                    throw new InvalidOperationException("Cannot change the comment of the Empty snapshot.");

                // A null value differs from an empty comment here, so setting null over "" still
                // raises Comment changed.
                if (value != m_comment)
                {
                    log.Debug(String.Format("Changing snapshot comment, new: {0}, old: {1}", value, m_comment));
                    // A null comment is stored as an empty string, so the getter never returns
                    // null after a change.
                    m_comment = value ?? "";
                    this.OnPropertyChanged(new PropertyChangedEventArgs("Comment"));
                    log.Debug("Snapshot comment changed");
                }
            }
        }

        public SnapshotState State
        {
            get
            {
                return this.m_state;
            }
        }

        public TimeSpan RuntimeOnSnapshot
        {
            get { return this.m_runtime; }
        }

        /// <summary>
        /// Takes the runtime and finalizer status that the collected snapshot reports.
        /// </summary>
        internal void CopyRuntimeFrom(TimeSpan runtime, FinalizerStatus finalizerInfo)
        {
            // Raises no PropertyChanged; bound views do not see this change on their own.
            this.m_runtime = runtime;
            this.m_finalizerInfo = finalizerInfo;
        }

        public DateTime SnapshotTime
        {
            get { return this.m_time; }
        }
        public long SnapshotSize
        {
            get { return this.m_snapshotSize; }
        }

        public int SnapshotNo
        {
            get
            {
                return this.m_profileNo;
            }
        }

        public SnapshotCollection Collection
        {
            get
            {
                return this.m_collection;
            }
        }

        public long InstanceDataSize
        {
            get { return this.m_instanceDataSize; }
        }

        /// <summary>
        /// Raises no PropertyChanged, like the other internal setters.
        /// </summary>
        internal void SetInstanceDataSize(long instanceDataSize)
        {
            this.m_instanceDataSize = instanceDataSize;
        }

        public int ReportedInstancesCount
        {
            get { return this.m_reportedInstanceCount; }
            internal set { this.m_reportedInstanceCount = value; }
        }
        public InstanceId MinInstanceId
        {
            get { return this.m_minInstanceId; }
            internal set { this.m_minInstanceId = value; }
        }

        public InstanceId MaxInstanceId
        {
            get
            {
                return this.m_maxInstanceId;
            }
            internal set
            {
                this.m_maxInstanceId = value;
            }
        }

        public FinalizerStatus FinalizerInfo
        {
            get { return this.m_finalizerInfo; }
        }

        /// <summary>
        /// Headers of a live session match by that session; the others by their session file
        /// (the same path), as GetHashCode hashes them.
        /// </summary>
        public bool IsSameSession(SnapshotHeader other)
        {
            if (other == null)
                return false;
            // A live-session header matches only headers of that same session object, never a
            // file-only header of the same snapshot.
            if (this.m_profileSession != null || other.m_profileSession != null)
                return this.m_profileSession == other.m_profileSession;
            // Two headers with neither a live session nor a file both hold null here and match, so
            // they are equal when their numbers match.
            return object.Equals(this.m_session, other.m_session);
        }

        /// <summary>
        /// Two headers are equal when they belong to the same session and have the same snapshot
        /// number; name and time are ignored.
        /// </summary>
        public override bool Equals(object obj2)
        {
            if (ReferenceEquals(obj2, this))
                return true;

            var snapshot2 = obj2 as SnapshotHeader;
            return snapshot2 != null && this.IsSameSession(snapshot2) && snapshot2.m_profileNo == this.m_profileNo;
        }

        /// <summary>
        /// Hashes on the live session if present, else on the session file, else on the number
        /// alone.
        /// </summary>
        public override int GetHashCode()
        {
            // Follows the same order as IsSameSession, so equal headers hash alike. For example,
            // session hash 100 and number 3 give 103. Attaching a file changes the hash of a
            // header without a live session, so such a header must not be a dictionary key before
            // AttachSession.
            if (m_profileSession != null)
                return m_profileSession.GetHashCode() + m_profileNo;
            else if (m_session != null)
                return m_session.GetHashCode() + m_profileNo;
            else
                return m_profileNo;
        }

        public bool HasSession
        {
            get
            {
                // Counts the session file only; a header of a live session is false here until
                // attached.
                return (this.m_session != null);
            }
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Immutable. A null FinalizerInfo on a header means no finalizer status was recorded.
    /// </summary>
    public class FinalizerStatus
    {
        private bool m_finalizersTimedOut;
        private bool m_singleFinalizerTimedOut;

        internal FinalizerStatus(bool wasTimedOut, bool singleFinalizerWasTimedOut)
        {
            this.m_finalizersTimedOut = wasTimedOut;
            this.m_singleFinalizerTimedOut = singleFinalizerWasTimedOut;
        }

        public bool FinalizersTimedOut
        {
            get
            {
                return this.m_finalizersTimedOut;
            }
        }

        public bool SingleFinalizerTimedOut
        {
            get
            {
                return this.m_singleFinalizerTimedOut;
            }
        }
    }
}
