/*
 * Holds the descriptive data of one memory snapshot: name, comment, number, collection kind,
 * sizes, instance count and id range, runtime, time taken and finalizer outcome. It is created
 * from a live ProfilingSession, from a zF session file with explicit values, as a copy bound to
 * another file, or from a serialized SnapshotHeader, and ToHeader writes the same values back in
 * that header form. Name and Comment are the only publicly settable members, and they raise
 * PropertyChanged through the environment taken from the session or file. Equality combines
 * IsSameSnapshot with the snapshot number.
 */
using System;
using System.ComponentModel;
using System.Globalization;
namespace Graph;
public sealed class Snapshot : INotifyPropertyChanged {
    private static readonly dq log = dr.U("GaltaVan.Profiler.SnapshotHeader");
    private Wc environment;
    private AG profilerSession;
    private zF sessionFile;
    private string name;
    private string comment;
    private TimeSpan accumulatedRuntime;
    private DateTime snapshotTime;
    private dob finalizers;
    private int reportedInstancesCount;
    private NodeKeyType minInstanceId;
    private NodeKeyType maxInstanceId;
    private dom state;
    private int snapshotNumber;
    private long snapshotSize;
    private long instanceDataSize;
    private int maxDuplicatesDepth;
    private dov snapshotCollection;
    /// <summary>
    /// Shared instance made by the private constructor with state B and no environment, session or
    /// file; the Name and Comment setters throw on it before raising any event, which would need an
    /// environment.
    /// </summary>
    public static readonly Snapshot Empty = new Snapshot();
    /// <summary>
    /// Records the local creation time and has no session file; one can be attached later through
    /// AttachSessionFile.
    /// </summary>
    internal Snapshot(ProfilingSession session, int snapshotNumber, string name, dov snapshotCollection) {
        if (session == null) {
            throw new ArgumentNullException();
        }
        environment = session.F();
        this.state = dom.Q;
        this.snapshotNumber = snapshotNumber;
        this.snapshotCollection = snapshotCollection;
        snapshotTime = DateTime.Now;
        this.name = name;
        comment = "";
        profilerSession = session;
    }
    internal Snapshot(zF sessionFile, string name, string comment, int snapshotNumber, dov snapshotCollection, long instanceDataSize, long snapshotSize, TimeSpan accumulatedRuntime, DateTime snapshotTime, dob finalizers) {
        U.Q((snapshotNumber < 1), "snapshotNo");
        environment = sessionFile.C();
        this.sessionFile = sessionFile;
        this.name = name;
        this.comment = comment;
        this.snapshotNumber = snapshotNumber;
        this.snapshotCollection = snapshotCollection;
        this.state = dom.Q;
        this.instanceDataSize = instanceDataSize;
        this.snapshotSize = snapshotSize;
        this.accumulatedRuntime = accumulatedRuntime;
        this.snapshotTime = snapshotTime;
        this.finalizers = finalizers;
    }
    /// <summary>
    /// Copies every value except the live session, taking its environment from the new file; with
    /// profilerSession left null, GetHashCode uses the file instead.
    /// </summary>
    internal Snapshot(zF sessionFile, Snapshot source) {
        environment = sessionFile.C();
        this.sessionFile = sessionFile;
        name = source.name;
        comment = source.comment;
        snapshotNumber = source.snapshotNumber;
        snapshotCollection = source.snapshotCollection;
        this.state = source.state;
        instanceDataSize = source.instanceDataSize;
        snapshotSize = source.snapshotSize;
        accumulatedRuntime = source.accumulatedRuntime;
        snapshotTime = source.snapshotTime;
        finalizers = source.finalizers;
        reportedInstancesCount = source.reportedInstancesCount;
        maxInstanceId = source.maxInstanceId;
        minInstanceId = source.minInstanceId;
        maxDuplicatesDepth = source.maxDuplicatesDepth;
    }
    private Snapshot() {
        name = "Empty";
        comment = "";
        this.state = dom.B;
    }
    /// <summary>
    /// Finalizer data is rebuilt only when the header says it was present, so a snapshot saved
    /// without it reads back with null Finalizers.
    /// </summary>
    internal Snapshot(zF sessionFile, GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader header) {
        environment = sessionFile.C();
        this.sessionFile = sessionFile;
        name = header.Name;
        comment = header.Comment;
        snapshotNumber = header.SnapshotNo;
        snapshotCollection = (dov)header.SnapshotCollection;
        this.state = dom.Q;
        instanceDataSize = header.InstanceDataSize;
        snapshotSize = header.SnapshotSize;
        reportedInstancesCount = header.ReportedInstancesCount;
        minInstanceId = new NodeKeyType(header.MinInstanceId);
        maxInstanceId = new NodeKeyType(header.MaxInstanceId);
        maxDuplicatesDepth = header.MaxDuplicatesDepth;
        accumulatedRuntime = TimeSpan.Parse(header.AccumulatedRuntime);
        // ToHeader writes UTC in the "u" pattern, which has no fractional seconds; parsing that
        // trailing-Z text yields local time again, so a round trip keeps the local clock value cut
        // to whole seconds.
        snapshotTime = DateTime.Parse(header.SnapshotTime, CultureInfo.InvariantCulture);
        if (header.HasFinalizersInfo) {
            finalizers = new dob(header.FinalizersTimedOut, header.SingleFinalizerTimedOut);
        }
    }
    /// <summary>
    /// The collection value is cast between dov and SnapshotCollection here and when reading, so
    /// both must keep matching numeric values; absent finalizers are written as HasFinalizersInfo
    /// false with both timeout flags false.
    /// </summary>
    internal GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader ToHeader() {
        return new GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader() {Name = name, Comment = comment, SnapshotNo = snapshotNumber, SnapshotCollection = (GaltaVan.NetMemProfiler.Core.Serialization.SnapshotCollection)snapshotCollection, InstanceDataSize = instanceDataSize, SnapshotSize = snapshotSize, ReportedInstancesCount = reportedInstancesCount, MinInstanceId = minInstanceId.r(), MaxInstanceId = maxInstanceId.r(), AccumulatedRuntime = accumulatedRuntime.ToString(), SnapshotTime = snapshotTime.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture), MaxDuplicatesDepth = maxDuplicatesDepth, HasFinalizersInfo = !(finalizers == null), FinalizersTimedOut = finalizers != null ? finalizers.d : false, SingleFinalizerTimedOut = finalizers != null ? finalizers.U : false};
    }
    public zF SessionFile {
        get {
            return sessionFile;
        }
    }
    /// <summary>
    /// Accepts a first file or the same file again and resets state to Q in both cases; a different
    /// file throws.
    /// </summary>
    internal void AttachSessionFile(zF file) {
        if (sessionFile != null && (object)sessionFile != (object)file) {
            throw new InvalidOperationException("Cannot change session file of snapshot.");
        }
        sessionFile = file;
        this.state = dom.Q;
    }
    public bool IsEmpty {
        get {
            return this.state == dom.B;
        }
    }
    internal AG GetProfilerSession() {
        return profilerSession;
    }
    public string Name {
        get {
            return name;
        }
        // Checks run in the order null, empty, Empty snapshot, so assigning null to Empty's name
        // gives ArgumentNullException; an unchanged value raises no event.
        set {
            if (value == null) {
                throw new ArgumentNullException("value");
            }
            if (value.Length == 0) {
                throw new ArgumentException("Cannot assign an empty string to snapshot name.", "value");
            }
            if ((object)this == (object)Empty) {
                throw new InvalidOperationException("Cannot change the name of the Empty snapshot.");
            }
            if (value != name) {
                log.O(string.Format("Changing snapshot name, new: {0}, old: {1}", (object)value, (object)name));
                name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                log.O("Snapshot name changed");
            }
        }
    }
    public string Comment {
        get {
            return comment;
        }
        // Null is stored as an empty string but the change test compares the raw value, so
        // assigning null when the comment is already empty still raises PropertyChanged.
        set {
            if ((object)this == (object)Empty) {
                throw new InvalidOperationException("Cannot change the comment of the Empty snapshot.");
            }
            if (value != comment) {
                log.O(string.Format("Changing snapshot comment, new: {0}, old: {1}", (object)value, (object)comment));
                comment = value ?? "";
                OnPropertyChanged(new PropertyChangedEventArgs("Comment"));
                log.O("Snapshot comment changed");
            }
        }
    }
    public dom State {
        get {
            return this.state;
        }
    }
    public TimeSpan AccumulatedRuntime {
        get {
            return accumulatedRuntime;
        }
    }
    /// <summary>
    /// Replaces both the runtime and the finalizer result with the values statistics returns.
    /// </summary>
    internal void ApplyStatistics(don statistics) {
        accumulatedRuntime = statistics.pp();
        finalizers = statistics.Z();
    }
    public DateTime SnapshotTime {
        get {
            return snapshotTime;
        }
    }
    public long SnapshotSize {
        get {
            return snapshotSize;
        }
    }
    public int SnapshotNumber {
        get {
            return snapshotNumber;
        }
    }
    public dov SnapshotCollection {
        get {
            return snapshotCollection;
        }
    }
    public long InstanceDataSize {
        get {
            return instanceDataSize;
        }
    }
    internal void SetInstanceDataSize(long size) {
        instanceDataSize = size;
    }
    public int ReportedInstancesCount {
        get {
            return reportedInstancesCount;
        }
        internal set {
            reportedInstancesCount = value;
        }
    }
    public NodeKeyType MinInstanceId {
        get {
            return minInstanceId;
        }
        internal set {
            minInstanceId = value;
        }
    }
    public NodeKeyType MaxInstanceId {
        get {
            return maxInstanceId;
        }
        internal set {
            maxInstanceId = value;
        }
    }
    public dob Finalizers {
        get {
            return finalizers;
        }
    }
    public bool IsSameSnapshot(Snapshot other) {
        return IGraphOwner.cW(this, other);
    }
    /// <summary>
    /// The same object matches at once; otherwise IsSameSnapshot must accept both and the numbers
    /// must agree.
    /// </summary>
    public override bool Equals(object obj) {
        if (obj == (object)this) {
            return true;
        }
        Snapshot other = obj as Snapshot;
        return other != null && (IsSameSnapshot(other) && other.snapshotNumber == snapshotNumber);
    }
    /// <summary>
    /// Prefers the live session, then the session file, then the number alone, so a snapshot made
    /// from a session keeps its hash when a file is attached, while one with neither changes hash
    /// once a file is attached.
    /// </summary>
    public override int GetHashCode() {
        if (profilerSession != null) {
            return profilerSession.GetHashCode() + snapshotNumber;
        }
        if (sessionFile != null) {
            return sessionFile.GetHashCode() + snapshotNumber;
        }
        return snapshotNumber;
    }
    public bool HasSessionFile {
        get {
            return !(sessionFile == null);
        }
    }
    /// <summary>
    /// Hands the event delegate, this snapshot and the arguments to environment.V.P, so it needs
    /// the environment every constructor except the private one sets.
    /// </summary>
    private void OnPropertyChanged(PropertyChangedEventArgs args) {
        environment.V.P(PropertyChanged, this, args);
    }
    public event PropertyChangedEventHandler PropertyChanged;
}
