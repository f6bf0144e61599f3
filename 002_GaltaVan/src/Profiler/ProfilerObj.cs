/*
 * Runs a profiling session over one or more launched processes and keeps the profiler's settings.
 * ProfilerSession launches the configured processes in StartProfiling and admits connecting
 * processes through OnProcessConnected into the collection B, keyed by session key. Snapshot,
 * peak-snapshot and stop work is funnelled through RunOperation, QueueOperation or RequestCollect,
 * so each piece runs inside a scope from NB() or AC(). ChangeState switches the session state J
 * under the lock on Ou() and pulses every waiter there, which ends the wait loop in
 * StartProfiling. SettingsBase holds settings in a hashtable and reports changes through
 * PropertyChanged and SettingsChanged. RegistrySettings persists those values under a per-user or
 * machine registry key, storing booleans as 1 or 0.
 */
namespace Profiler {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;

    using Microsoft.Win32;

    internal partial class ProfilerSession : SessionBase {
        /// <summary>
        /// Peak collection is not run here: it is queued through QueueOperation, so it later runs
        /// inside the same scope and per-process w() calls as other queued work.
        /// </summary>
        public override Hp SnapshotAsync() {
            return this.QueueOperation(new Hf(this.CollectAllPeakSnapshots));
        }
        public override Hr<int> CollectSnapshot(string name, Ng kind) {
            // Routing through RunOperation turns the snapshot id returned by TakeSnapshot into the
            // Hr<int> result, and pending settings are pushed to the processes before the snapshot
            // so it reflects recent changes.
            return this.RunOperation<int>(new HV<int>(delegate(gV progress) {
                progress.j("Collecting snapshot", wS.B, false);
                this.ApplyPendingSettings();
                return this.TakeSnapshot(name, kind, this.OO(), progress);
            }));
        }
        public override Hp StartSession(System.TimeSpan timeout) {
            // Starting is queued rather than run inline; the progress title is set before
            // StartProfiling, which then blocks inside the queued work until the session leaves
            // JT.t or is cancelled.
            return this.QueueOperation(new Hf(delegate(gV progress) {
                progress.j("Starting session", wS.B, false);
                this.StartProfiling(timeout, progress);
            }));
        }
        /// <summary>
        /// The scope from NB() and the gate from Ns() are taken when this is called, and S() is
        /// called on the gate before returning; g() is called only once the delegate actually runs.
        /// Each process gets w() before the operation, and the scope is disposed in a finally
        /// block, so it is released even when w() or the operation throws. The operation's return
        /// value is passed back as the Hr&lt;T&gt; built by Hp.l.
        /// </summary>
        internal Hr<T> RunOperation<T>(HV<T> operation) {
            yl scope = this.NB();
            var gate = this.Ns();
            gate.S();
            return Hp.l<T>(new HV<T>(delegate(gV progress) {
                gate.g();
                T result;
                try {
                    foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                        process.w();
                    }
                    result = operation(progress);
                } finally {
                    scope.Dispose();
                }
                return result;
            }));
        }
        internal Hp QueueOperation(Hf operation) {
            // Same sequence as RunOperation for work with no result: scope and gate are taken now,
            // g() runs when the work starts, and the scope is disposed however the operation ends.
            yl scope = this.NB();
            var gate = this.Ns();
            gate.S();
            return Hp.j(new Hf(delegate(gV progress) {
                gate.g();
                try {
                    foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                        process.w();
                    }
                    operation(progress);
                } finally {
                    scope.Dispose();
                }
            }));
        }
        private Hp Schedule(HN operation) {
            // Used by RequestCollect; unlike QueueOperation it takes no NB() scope and calls no
            // w() on processes, and its delegate receives the Hp itself so it can reach that
            // operation's progress.
            return Hp.e(operation);
        }
        public override Hp RequestStop() {
            // StopSession always returns true, so the Hr<bool> carries no failure information;
            // errors surface only as exceptions from g().
            return this.RunOperation<bool>(new HV<bool>(this.StopSession));
        }
        private object GetCollectState() {
            return null;
        }
        private void ApplyCollectState(object state, gV progress) {
        }
        public override NS ProcessState {
            get {
                return this.uz;
            }
            set {
                // The comparison is by reference, so a distinct but equal object still replaces
                // the value and calls LE(); assigning the same instance again does nothing.
                if (!object.ReferenceEquals(this.uz, value)) {
                    this.uz = value;
                    this.LE();
                }
            }
        }
        public override bool HasSnapshot(int id) {
            // vn is filled by CollectProcessSnapshot with true only when the snapshot kind was
            // Ng.Q; a key that was never recorded leaves result at its default false.
            lock (this.Ou()) {
                bool result;
                this.vn.TryGetValue(id, out result);
                return result;
            }
        }
        public override bool HasLeaks {
            get {
                // Returns true as soon as any session has ae_ set and Y false, checked under the
                // lock on Ou(); an empty session list yields false.
                lock (this.Ou()) {
                    foreach (ug session in this.OO()) {
                        if (session.ae_ != null && !session.Y) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        public override bool IsResumable {
            get {
                return false;
            }
        }
        public override GaltaVan.Profiler.PeakSnapshotInfo PeakSnapshot {
            get {
                lock (this.Ou()) {
                    GaltaVan.Profiler.PeakSnapshotInfo peak = null;
                    foreach (ug session in this.OO()) {
                        GaltaVan.Profiler.PeakSnapshotInfo info = session.ae_;
                        if (info != null) {
                            // The comparison is strict, so on a tie the earlier session wins: A
                            // values 5, 9, 9 pick the first 9. With no session holding an ae_, the
                            // result is null.
                            if (peak == null || info.A > peak.A) {
                                peak = info;
                            }
                        }
                    }
                    return peak;
                }
            }
        }
        public override GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(ue key) {
            lock (this.Ou()) {
                // The key is resolved through c() into B; when no process is registered under it,
                // null is returned instead of calling P().
                pp process = this.GetProcess(key);
                return process != null ? process.P() : null;
            }
        }
        public override JT SessionKind {
            get {
                return this.J;
            }
        }
        public override string StatusMessage {
            get {
                return this.vl;
            }
        }
        public override Sk StopReason {
            get {
                return this.vm;
            }
        }
        internal string SessionName {
            get {
                return this.va;
            }
        }
        internal string StateName {
            get {
                // Yields an empty string rather than null before any process state has been
                // assigned.
                if (this.uz == null) {
                    return string.Empty;
                }
                return this.uz.M;
            }
        }
        public override void RemoveSnapshot(int id) {
            lock (this.Ou()) {
                // The cast reaches SessionBase's B, which here is compared with a JT state value,
                // unlike the process collection B used elsewhere in this class; removal only
                // happens while that state is JT.I, otherwise the call is silently ignored.
                if (((SessionBase)this).B == JT.I) {
                    this.vn.Remove(id);
                }
            }
        }
        public override void Shutdown() {
            // The NB() scope is disposed by the using block even if QuickStop throws.
            using (yl scope = this.NB()) {
                this.QuickStop();
            }
        }
        private void QuickStop() {
            // The scope from gk.j wraps the stop, and it is disposed in the finally block. Every
            // process gets w() before g() ends the session with Sk.G and no error text.
            gk.UX scope = gk.j(ua, "QuickStop");
            try {
                foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                    process.w();
                }
                this.g(true, Sk.G, null, gV.g_);
            } finally {
                scope.Dispose();
            }
        }
        public override void ClearLeaks() {
            // Sessions are reset under the lock on Ou(), but AT() is called on each process after
            // the lock is released.
            lock (this.Ou()) {
                foreach (ug session in this.OO()) {
                    session.K(null);
                }
            }
            foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                process.AT();
            }
        }
        public override void ResumeLeakReport(ug session) {
            // A session with no registered process is treated as never having reported leaks and
            // raises InvalidOperationException rather than returning quietly.
            pp process = this.FindProcess(session);
            if (process == null) {
                throw new System.InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
            }
            process.AE();
        }
        /// <summary>
        /// Stores the reason and builds the status text shown by StatusMessage; only Sk.t includes
        /// the error text, quoted. Reasons with no case, such as Sk.G, leave the previous message
        /// in vl unchanged.
        /// </summary>
        private void SetStopReason(Sk reason, string error) {
            this.vm = reason;
            switch (reason) {
                case Sk.W: {
                    this.vl = "The profiled process has been terminated.";
                    break;
                }
                case Sk.E: {
                    this.vl = "The connection to the profiled process was lost and profiling ended.";
                    break;
                }
                case Sk.j: {
                    this.vl = "Startup of the profiler was cancelled.";
                    break;
                }
                case Sk.H: {
                    this.vl = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                }
                case Sk.t: {
                    this.vl = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", error);
                    break;
                }
                case Sk.a: {
                    this.vl = "The profiling session was automatically stopped.";
                    break;
                }
                case Sk.L: {
                    this.vl = "The profiling session was stopped by the user.";
                    break;
                }
                default: {
                    break;
                }
            }
        }
        internal int NextId() {
            // Interlocked.Increment makes ids unique and increasing even when snapshots are
            // requested from several threads at once.
            return System.Threading.Interlocked.Increment(ref this.vg);
        }
        /// <summary>
        /// Returns the new snapshot id. OnStarting runs first, and the finally block always calls
        /// OnStopping, Yq() and Oz(), so these stay paired whether or not collection throws.
        /// </summary>
        internal int TakeSnapshot(string name, Ng kind, System.Collections.Generic.ICollection<ug> sessions, gV progress) {
            this.OnStarting();
            try {
                int id = this.NextId();
                this.Lp();
                // vc counts only snapshots whose kind is not Ng.Q; two Ng.Q snapshots followed by
                // one of another kind leave vc raised by one.
                if (kind != Ng.Q) {
                    this.vc++;
                }
                string snapshotName = this.m(name, kind);
                // The snapshot object is created and registered with aj_ before any process is
                // collected, so every process adds its data to one shared snapshot.
                Nl snapshot = new Nl(this.aj_, id, snapshotName, kind);
                this.aj_.gO(snapshot);
                ug last = null;
                foreach (ug session in sessions) {
                    if ((object)session != (object)last) {
                        this.CollectProcessSnapshot(session, snapshot, kind, false, progress);
                    }
                }
                if (last != null) {
                    this.CollectProcessSnapshot(last, snapshot, kind, true, progress);
                }
                return id;
            } catch {
                throw;
            } finally {
                this.OnStopping(progress);
                this.Yq();
                this.Oz();
            }
        }
        /// <summary>
        /// Collects one process's part of a snapshot and returns it, or returns null when no
        /// process is registered for the session or the process is not in JT.I. X() and AV()
        /// bracket the work on the process, and FinishSnapshot runs in the finally block even on
        /// failure.
        /// </summary>
        private Ji CollectProcessSnapshot(ug session, Nl snapshot, Ng kind, bool isLast, gV progress) {
            pp process = this.FindProcess(session);
            if (process != null && process.B() == JT.I) {
                this.BeforeSnapshot();
                process.X(progress);
                Xk data = null;
                Xk finalData = null;
                try {
                    // When base.m is set, it gets q() with the process id before collection and
                    // N() in the finally block, so the two calls stay paired.
                    if (base.m != null) {
                        base.m.q(process.P().C);
                    }
                    ua.p("Collecting snapshot");
                    ua.p("Preparing tables");
                    lv tables = process.O();
                    // A process reporting ub.n forces the kind to Ng.p, which changes both the
                    // collected data and the flag recorded in vn below.
                    if (process.i() == ub.n) {
                        kind = Ng.p;
                    }
                    Ji result = process.H(progress, snapshot, kind);
                    result.j().i();
                    this.AfterSnapshot(result, progress);
                    // Records per process id whether the snapshot was of kind Ng.Q; HasSnapshot
                    // reads this map.
                    this.vn[process.P().C] = kind == Ng.Q;
                    if (isLast) {
                        data = result.f();
                        finalData = this.D(data, tables, progress);
                    }
                    return result;
                } finally {
                    if (base.m != null) {
                        base.m.N();
                    }
                    process.AV();
                    // data and finalData stay null unless isLast was set, so FinishSnapshot is
                    // told when no final data was produced.
                    this.FinishSnapshot(data, finalData, progress);
                }
            }
            return null;
        }
        private pp FindProcess(ug session) {
            // Returns null when the session's key has no entry in B.
            pp process = this.B.g(session.aa_.c());
            return process;
        }
        private pp GetProcess(ue key) {
            pp process = this.B.g(key.c());
            return process;
        }
        internal void RaiseStarted() {
            this.Aw(System.EventArgs.Empty);
        }
        internal void RaiseChanged() {
            this.Ar(System.EventArgs.Empty);
        }
        internal override void DisposeProcesses() {
            // Each non-null process is disposed, and B is then replaced by a fresh empty
            // collection before the base class runs its own disposal.
            foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                if (process != null) {
                    process.Dispose();
                }
            }
            this.B = new AQ<pp>(false);
            base.DisposeProcesses();
        }
        internal void NotifyPeakSnapshot(GaltaVan.Profiler.PeakSnapshotInfo info) {
            // The peak info is wrapped in a JH and handed to AO.
            this.AO(new JH(info));
        }
        internal override void RunSynchronously(Hp operation) {
            // Blocks the caller until base.j signals the event passed with the operation; when
            // base.j is null the method returns at once and the operation is not run.
            if (base.j != null) {
                using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false)) {
                    base.j.I(operation, done);
                    done.WaitOne();
                }
            }
        }
        public override string ProcessStatus {
            get {
                // Null until StartProfiling has created uv.
                if (this.uv == null) {
                    return null;
                }
                return this.uv.y();
            }
        }
        internal void StopProcess(pp process, Sk reason, string error) {
            // The stop is not done inline: StopProcessCore is scheduled through RequestCollect,
            // and the process, reason and error are captured for when it runs.
            this.RequestCollect("Stopping session", new Hf(delegate(gV progress) {
                this.StopProcessCore(process, reason, error, progress);
            }));
        }
        internal bool ConfirmStop() {
            // Handlers reached through Ak can set Cancel; the method returns true when a handler
            // asked to cancel the stop.
            System.ComponentModel.CancelEventArgs args = new System.ComponentModel.CancelEventArgs();
            this.Ak(args);
            return args.Cancel;
        }
        /// <summary>
        /// Launches the configured processes and then waits until the session leaves JT.t, the user
        /// cancels, or a pS.K launch turns the wait off. A start that the state check refuses
        /// leaves the session as it is; on any other failure the session is stopped through
        /// QuickStop and the exception is rethrown.
        /// </summary>
        internal void StartProfiling(System.TimeSpan timeout, gV progress) {
            // This check sits outside the try block, so a refused start does not run QuickStop.
            if (this.J != JT.t) {
                throw new System.InvalidOperationException("Session already started.");
            }
            try {
                bool waitForProcess = true;
                this.ChangeState(JT.t);
                pH primary = null;
                // Exactly one launch of kind pS.P or pS.y becomes the primary. For example,
                // launches [P, K] make the P launch primary, while [P, y] find a second candidate,
                // clear the choice and leave no primary.
                foreach (pH launch in base.D) {
                    if (launch.C == pS.P || launch.C == pS.y) {
                        if (primary == null) {
                            primary = launch;
                        } else {
                            primary = null;
                            break;
                        }
                    }
                }
                if (primary != null) {
                    // vo exists only when there is a primary; AcceptsProcess uses its presence to
                    // decide whether to wait for the primary's process id.
                    this.vo = new object();
                }
                // uv is created with OnProcessConnected as its callback and x() is called before
                // any launch, so processes that connect during launch are handled.
                this.uv = new uu(new ul(this.OnProcessConnected));
                this.uv.x();
                if (primary != null) {
                    GaltaVan.Diagnostics.ProcessInfo info = null;
                    try {
                        info = this.StartProcess(primary, progress);
                    } finally {
                        // vp is set in a finally block, to the launched id or to -1 on failure,
                        // and PulseAll wakes AcceptsProcess, which waits while vp is 0; without
                        // this, connecting processes would wait for good.
                        lock (this.vo) {
                            this.vp = info != null ? info.C : -1;
                            System.Threading.Monitor.PulseAll(this.vo);
                        }
                    }
                }
                // The remaining launches start in order; any launch of kind pS.K turns off the
                // wait below, so StartProfiling returns without waiting for the session to leave
                // JT.t.
                foreach (pH launch in base.D) {
                    if ((object)launch != (object)primary) {
                        if (launch.C == pS.K) {
                            waitForProcess = false;
                        }
                        this.StartProcess(launch, progress);
                    }
                }
                bool cancelled = false;
                // The cancel callback sets the flag and pulses under the lock on Ou(), the same
                // monitor the loop waits on, so the wait is woken.
                progress.q(new gX(delegate() {
                    lock (this.Ou()) {
                        cancelled = true;
                        System.Threading.Monitor.PulseAll(this.Ou());
                    }
                }));
                // Monitor.Wait releases the lock while waiting. The loop ends when ChangeState
                // moves J away from JT.t (which pulses the same monitor) or when the start is
                // cancelled.
                while (waitForProcess) {
                    lock (this.Ou()) {
                        if (this.J == JT.t && !cancelled) {
                            System.Threading.Monitor.Wait(this.Ou());
                        } else {
                            break;
                        }
                    }
                }
                progress.I();
            } catch {
                this.QuickStop();
                throw;
            }
        }

        /// <summary>
        /// The launch entry is added to vf before the launcher runs, so OnProcessConnected can
        /// match a connecting process id to its launcher. On success the process info is stored on
        /// the entry; on failure the entry is removed and the exception rethrown. Both paths pulse
        /// waiters on vf.
        /// </summary>
        private GaltaVan.Diagnostics.ProcessInfo StartProcess(pH launch, gV progress) {
            li launcher = li.O(this, launch, this.uv.y());
            launcher.E(base.m);
            JJ entry = new JJ(launch, launcher);
            lock (this.vf) {
                this.vf.Add(entry);
            }
            try {
                GaltaVan.Diagnostics.ProcessInfo info = launcher.j(progress);
                lock (this.vf) {
                    entry.abu = info;
                    System.Threading.Monitor.PulseAll(this.vf);
                }
                return info;
            } catch (System.Exception) {
                lock (this.vf) {
                    this.vf.Remove(entry);
                    System.Threading.Monitor.PulseAll(this.vf);
                }
                throw;
            }
        }
        internal void SetSessionState(JT state) {
            // After K() and LL(), UpdateRunningState is called so that Sg follows transitions
            // between running and not running.
            this.K(new SC(state));
            this.LL();
            this.UpdateRunningState();
        }
        internal void OnProcessStateChanged(pp process, JT state) {
            // The first process to reach JT.I while the session is still in JT.t moves the session
            // to JT.I, which ends the wait loop in StartProfiling.
            if (state == JT.I && this.J == JT.t) {
                this.ChangeState(JT.I);
            }
        }
        /// <summary>
        /// Hook left empty here; TakeSnapshot and CollectPeakSnapshots call it before collecting
        /// and call OnStopping after, so overrides get a balanced pair.
        /// </summary>
        protected virtual void OnStarting() {
        }
        protected virtual void BeforeSnapshot() {
            // The before, after and finish hooks forward to NN() through CI(), G() and F().
            this.NN().CI();
        }
        protected virtual void AfterSnapshot(Ji snapshot, gV progress) {
            this.NN().G(snapshot, progress);
        }
        protected virtual void FinishSnapshot(Xk data, Xk finalData, gV progress) {
            this.NN().F(data, finalData, progress);
        }
        protected virtual void OnStopping(gV progress) {
        }
        /// <summary>
        /// Decides whether a connecting process joins the session; only JT.t or JT.I accept. With a
        /// primary launch, it first blocks until vp is known, then accepts when pk.K equals pC.K or
        /// the id matches vp; a failed primary sets vp to -1, so then only the pk.K test can admit.
        /// Without a primary, the first connection is admitted while B is empty.
        /// </summary>
        private bool AcceptsProcess(int processId) {
            if (this.J == JT.t || this.J == JT.I) {
                if (this.vo != null) {
                    lock (this.vo) {
                        while (this.vp == 0) {
                            System.Threading.Monitor.Wait(this.vo);
                        }
                    }
                    return pk.K == global::Profiler.pC.K || processId == this.vp;
                }
                return pk.K == global::Profiler.pC.K || this.B.Count == 0;
            }
            return false;
        }
        /// <summary>
        /// Called by uv for each connecting process; it returns the new process, or null when the
        /// session is not in JT.I or JT.t or the process is rejected.
        /// </summary>
        private pp OnProcessConnected(gd data, int processId) {
            ug session = null;
            pp process = null;
            lock (this.Ou()) {
                if (this.J != JT.I && this.J != JT.t) {
                    return null;
                }
                if (this.AcceptsProcess(processId)) {
                    GaltaVan.Diagnostics.ProcessInfo info = GaltaVan.Diagnostics.ProcessInfo.W(processId);
                    // Session keys come from an Interlocked counter, so concurrent connections
                    // never share a key.
                    int sessionId = System.Threading.Interlocked.Increment(ref this.vq);
                    ue key = new ue(sessionId);
                    bool isPrimary = processId == this.vp;
                    lk sessionInfo = new lk(key, info, isPrimary);
                    session = new ug(this, sessionInfo);
                    li launcher = null;
                    lock (this.vf) {
                        // The launcher is matched by process id; if several entries match, the
                        // last one in vf wins, and a process started outside this session gets a
                        // null launcher.
                        foreach (JJ launch in this.vf) {
                            GaltaVan.Diagnostics.ProcessInfo launched = launch.p.u();
                            if (launched != null && launched.C == processId) {
                                launcher = launch.p;
                            }
                        }
                    }
                    // The process is created and registered in B under the lock on Ou(), but
                    // x(session) is called only after the lock is released.
                    process = new pp(session, info, launcher, data);
                    process.h(base.q);
                    this.B.x(key.c(), process);
                }
            }
            if (session != null) {
                this.x(session);
            }
            return process;
        }
        /// <summary>
        /// Takes peak snapshots for the given sessions. A first pass returns early when no
        /// session's process reports Ay() with ae_ set and Y false; the started flag makes sure
        /// OnStopping and Oz() run only when OnStarting did.
        /// </summary>
        private void CollectPeakSnapshots(bool isFinal, System.Collections.Generic.ICollection<ug> sessions, gV progress) {
            bool started = false;
            try {
                bool hasPeak = false;
                foreach (ug session in sessions) {
                    pp process = this.FindProcess(session);
                    if (process.Ay() && session.ae_ != null && !session.Y) {
                        hasPeak = true;
                    }
                }
                ug last = null;
                if (!hasPeak) {
                    return;
                }
                started = true;
                this.OnStarting();
                object state = this.GetCollectState();
                // The second loop collects each session with ae_ set and Y false; it does not
                // check Ay() again.
                foreach (ug session in sessions) {
                    if ((object)session != (object)last && session.ae_ != null && !session.Y) {
                        this.CollectPeakSnapshot(session, false, progress);
                    }
                }
                bool finished = false;
                if (last != null) {
                    finished = this.CollectPeakSnapshot(last, true, progress);
                }
                if (!finished) {
                    this.ApplyCollectState(state, progress);
                }
            } finally {
                if (started) {
                    this.OnStopping(progress);
                    this.Oz();
                }
            }
        }
        /// <summary>
        /// Collects one session's peak snapshot and returns whether FinishSnapshot was handed that
        /// snapshot's data. X() and AV() bracket the work on the process, base.m gets q() and N()
        /// when set, and FinishSnapshot always runs in the finally block.
        /// </summary>
        private bool CollectPeakSnapshot(ug session, bool isLast, gV progress) {
            Ji snapshot = null;
            pp process = this.FindProcess(session);
            process.X(progress);
            if (base.m != null) {
                base.m.q(process.P().C);
            }
            bool finished = false;
            this.BeforeSnapshot();
            try {
                // a() may return null, and a session marked Y is skipped; in both cases nothing is
                // registered with aj_ and Ah() is not called.
                snapshot = session.a();
                if (snapshot != null && !session.Y) {
                    session.n();
                    Xk data = snapshot.f();
                    this.aj_.gO(data.Y());
                    this.AfterSnapshot(snapshot, progress);
                    process.Ah();
                }
            } catch {
                throw;
            } finally {
                if (base.m != null) {
                    base.m.N();
                }
                process.AV();
                if (isLast && snapshot != null) {
                    this.FinishSnapshot(snapshot.f(), null, progress);
                    finished = true;
                } else {
                    this.FinishSnapshot(null, null, progress);
                }
            }
            return finished;
        }
        internal virtual bool SupportsPeak {
            get {
                return true;
            }
        }
        private void StopProcessCore(pp process, Sk reason, string error, gV progress) {
            // Stops one process and may end the whole session. The stop reason and message are set
            // first; N() runs only when x() reports that it stopped the process.
            ua.p("Stopping profiled process.");
            this.SetStopReason(reason, error);
            bool stopped = process.x(progress, true, reason, error);
            if (stopped) {
                process.N(progress, true, reason, error);
            }
            ug session = process.c();
            this.am_ = process.k();
            // A final peak snapshot is taken only for a non-Sk.G reason, when base.s is set and
            // the process reports Ay() with a pending peak (ae_ set, Y false); it runs under a
            // child progress.
            if (reason != Sk.G && base.s && process.Ay() && session.ae_ != null && !session.Y) {
                gV peakProgress = progress.G("Collecting peak snapshot", wS.B, false);
                bool isFinal = false;
                this.CollectPeakSnapshots(isFinal, new ug[] { session }, peakProgress);
            }
            // The session ends only when every process in B is in JT.Q and base.c is set; an empty
            // B counts as all stopped.
            bool allStopped = true;
            lock (this.Ou()) {
                foreach (pp other in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                    if (other.B() != JT.Q) {
                        allStopped = false;
                        break;
                    }
                }
            }
            if (allStopped && base.c) {
                this.g(true, reason, error, progress);
            }
        }
        private void ChangeState(JT state) {
            // Setting the same state again does nothing. A real change updates J, runs
            // SetSessionState and pulses everyone waiting on Ou(), including StartProfiling's wait
            // loop.
            lock (this.Ou()) {
                if (this.J != state) {
                    this.J = state;
                    this.SetSessionState(this.J);
                    System.Threading.Monitor.PulseAll(this.Ou());
                }
            }
        }
        private void OnAutoCollect() {
            // Two lock sections: the first aborts when the session is no longer in JT.I or the
            // timer is already gone; the second disposes and clears ut, and sets collect only if
            // ut was still present, so of two overlapping callbacks only one schedules a
            // collection.
            ua.p("autoCollect_Callback enter");
            lock (this.Ou()) {
                if (((SessionBase)this).B != JT.I || this.ut == null) {
                    ua.p("Session no longer running, aborting auto collect.");
                    return;
                }
            }
            bool collect = false;
            lock (this.Ou()) {
                ua.p("Disposing autocollect timer.");
                if (this.ut != null) {
                    collect = true;
                    this.ut.Dispose();
                }
                this.ut = null;
            }
            if (collect) {
                ua.p("Preparing autocollect.");
                string title = "Auto-collecting snapshot";
                this.RequestCollect(title, new Hf(this.AutoCollect));
            }
            ua.p("autoCollect_Callback leave");
        }
        internal void RequestCollect(string title, Hf action) {
            // The delegate reads its progress from the scheduled operation, sets the title, and
            // runs the action inside the AC(operation) scope, which is disposed even if the action
            // throws.
            this.Schedule(new HN(delegate(Hp operation) {
                gV progress = operation.w.D;
                progress.j(title, wS.B, false);
                using (yl scope = this.AC(operation)) {
                    action(progress);
                }
            }));
        }
        private void ApplyPendingSettings() {
            // Settings pushes are deferred: OnSettingsChanged only sets ve, and here, under the
            // lock on Ou(), each process gets h(base.q.w()) once before the flag is cleared.
            lock (this.Ou()) {
                if (this.ve) {
                    foreach (pp process in (System.Collections.Generic.IEnumerable<pp>)this.B) {
                        process.h(base.q.w());
                    }
                }
                this.ve = false;
            }
        }
        private void UpdateRunningState() {
            lock (this.Ou()) {
                // Running means JT.t or JT.I. Sg is told only on transitions: JT.t to JT.I makes
                // no call, while JT.I to JT.Q calls t() once. vj remembers the last reported
                // value.
                bool running = ((SessionBase)this).B == JT.t || ((SessionBase)this).B == JT.I;
                if (running != this.vj) {
                    if (running) {
                        this.Sg.j();
                    } else {
                        this.Sg.t();
                    }
                    this.vj = running;
                }
            }
        }
        private void OnAutoCollectTimer(object state) {
            // The state argument is ignored; the work is done in OnAutoCollect.
            this.OnAutoCollect();
        }
        internal Nd ReportSink {
            get {
                return this.vr;
            }
            set {
                this.vr = value;
            }
        }
        private void CollectAllPeakSnapshots(gV progress) {
            progress.j("Collecting peak snapshot", wS.B, false);
            // Pending settings are applied first; then the peak pass runs over every session from
            // OO().
            this.ApplyPendingSettings();
            this.CollectPeakSnapshots(true, this.OO(), progress);
        }
        private bool StopSession(gV progress) {
            progress.j("Stopping session", wS.B, false);
            // Ends the session with Sk.L and no error text, then reports success.
            this.g(true, Sk.L, null, progress);
            return true;
        }
        private void OnSettingsChanged(object sender, System.EventArgs e) {
            // Only marks settings as pending; ApplyPendingSettings pushes them to the processes
            // before the next snapshot or peak collection.
            this.ve = true;
        }
        private void AutoCollect(gV progress) {
            this.c(progress);
        }
        static ProfilerSession() {
            // Static fields are initialised once, before the type is first used.
            C = new gf();
            ua = gC.L(typeof(SessionBase));
            uc = new gf();
            uh = new int[] { 39, 58, 61, 100 };
            A = new int[] { 40, 60, 0, 100 };
            uj = new gf();
            un = new gf();
            uo = new gf();
            uq = new gf();
            q = new gf();
        }
    }

    /// <summary>
    /// Class containing custom settings of the profiler. The settings can be stored in different sources,
    /// depending on the derived class.
    /// </summary>
    /// <remarks>
    /// To listen for changes to this object, add a handler to PropertyChanged.
    /// </remarks>
    public partial class SettingsBase : System.ComponentModel.INotifyPropertyChanged {
        public partial class SettingEntry {
            public SettingEntry(string key, object value)
            {
                // Stores the key and the default value exactly as given; both are exposed
                // read-only.
                this.t = key;
                this.D = value;
            }
            internal string Key
            {
                get {
                    return this.t;
                }
            }
            internal object Value
            {
                get {
                    return this.D;
                }
            }
        }

        /// <summary>
        /// Fired whenever the value of a setting has changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fired once after one or more settings have changed.
        /// </summary>
        public event System.EventHandler SettingsChanged;

        /// <summary>
        /// Raises the <b>PropertyChanged</b> event.
        /// </summary>
        /// <param name="args">A PropertyChangedEventArgs that contains the event data.</param>
        protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// Raises the <b>SettingsChanged</b> event.
        /// </summary>
        /// <param name="args">A EventArgs that contains the event data.</param>
        protected virtual void OnSettingsChanged(EventArgs args)
        {
            if (this.SettingsChanged != null) {
                this.SettingsChanged(this, args);
            }
        }

        /// <summary>
        /// Adds one or more settings with their default values to the settings storage
        /// and then loads their stored values.
        /// </summary>
        /// <param name="entries">Array containing the settings to add.</param>
        public void Load(SettingsBase.SettingEntry[] entries)
        {
            // All keys are appended to C and their defaults put into f before LoadEntries runs, so
            // a derived loader can read and overwrite every entry.
            this.C.AddRange(System.Array.ConvertAll<SettingsBase.SettingEntry, string>(entries, delegate (SettingsBase.SettingEntry entry) { return entry.Key; }));
            foreach (SettingsBase.SettingEntry entry in entries) {
                this.f[entry.Key] = entry.Value;
            }
            // While e is true, the indexer setter neither saves nor raises events, so loading
            // stored values does not write them straight back. The finally block clears e even if
            // LoadEntries throws.
            this.e = true;
            try {
                this.LoadEntries(entries);
            } finally {
                this.e = false;
            }
        }

        /// <summary>
        /// Override this method to initialize values if some special mechanism for initialization
        /// is required.
        /// </summary>
        /// <param name="entries">Array containing the settings to add.</param>
        protected virtual void LoadEntries(SettingsBase.SettingEntry[] entries)
        {
        }

        protected void EnsureWritable()
        {
            // Throws when h is set; callers that change values can call this first.
            if (this.h) {
                throw new System.InvalidOperationException("Cannot change readonly settings.");
            }
        }

        /// <summary>
        /// Updates the underlying storage with the new value.
        /// </summary>
        /// <param name="key">Key of the value to update.</param>
        /// <param name="newValue">The new value to which the underlying storage should be updated. This object or its children may not be modified.</param>
        protected virtual void SaveEntry(string key, object newValue)
        {
        }

        /// <summary>
        /// Gets or sets the value of a setting from the underlying storage.
        /// </summary>
        /// <param name="key">Key for the setting to get or set.</param>
        /// <returns>The value of the setting with the specified key. An exception if thrown if the key does not correspond to an existing setting.</returns>
        public object this[string key] {
            get {
                // The key must already be in f, either from Load or from an earlier set.
                if (!this.f.Contains(key)) {
                    throw new System.ArgumentException("No setting with the specified key exists.", "key");
                }
                return this.f[key];
            }

            set {
                // Setting a value equal to the current one (by object.Equals) returns without
                // saving or raising events. A key not yet present is added rather than rejected.
                if (this.f.Contains(key)) {
                    object oldValue = this.f[key];
                    if (object.Equals(value, oldValue)) {
                        return;
                    }
                }
                this.f[key] = value;
                // Outside Load, the new value is saved through SaveEntry before PropertyChanged
                // and SettingsChanged are raised.
                if (!this.e) {
                    this.SaveEntry(key, value);
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(key));
                    this.OnSettingsChanged(System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Updates this object with settings from another object.
        /// </summary>
        /// <remarks>
        /// The <b>SettingsChanged</b> event is only fired once after all settings have been altered. 
        /// </remarks>
        /// <param name="other">The object containing the new settings. The other object must contain all
        /// of the specified settings.</param>
        /// <param name="entries">Collection containing the settings to update.</param>
        /// <returns>Boolean indicating if any of the properties on this object were updated.</returns>
        /// <exception cref="ArgumentException">When the other object does not match this one.</exception>
        public bool SyncEntries(SettingsBase other, System.Collections.Generic.ICollection<SettingsBase.SettingEntry> entries)
        {
            // Both objects are checked for every key before any value changes, so a mismatch
            // throws and leaves this object untouched.
            foreach (SettingsBase.SettingEntry entry in entries) {
                if (!other.f.ContainsKey(entry.Key)) {
                    throw new System.ArgumentException("The provided settings do not match.", "other");
                }
                if (!this.f.ContainsKey(entry.Key)) {
                    throw new System.ArgumentException("The provided settings do not match.", "entries");
                }
            }
            bool changed = false;
            // Each differing value is saved through SaveEntry before f is updated; if SaveEntry
            // throws, the in-memory value stays old. PropertyChanged is raised per key, and
            // SettingsChanged once at the end.
            foreach (SettingsBase.SettingEntry entry in entries) {
                object newValue = other.f[entry.Key];
                object oldValue = this.f[entry.Key];
                if (!object.Equals(newValue, oldValue)) {
                    this.SaveEntry(entry.Key, newValue);
                    this.f[entry.Key] = newValue;
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(entry.Key));
                    changed = true;
                }
            }
            if (changed) {
                this.OnSettingsChanged(System.EventArgs.Empty);
            }
            return changed;
        }

        /// <summary>
        /// Updates this object with settings from another object.
        /// </summary>
        /// <remarks>
        /// The <b>SettingsChanged</b> event is only fired once after all properties have been altered.
        /// </remarks>
        /// <param name="other">The object containing the new settings. The other object must contain all
        /// of the same settings as this one.</param>
        /// <returns>Boolean indicating if any of the properties on this object were updated.</returns>
        /// <exception cref="ArgumentException">When the other object does not match this one.</exception>
        public bool SyncWith(SettingsBase other)
        {
            // The two loops together require both objects to hold exactly the same keys; extra
            // keys on either side throw before anything changes.
            foreach (System.Collections.DictionaryEntry entry in this.f) {
                if (!other.f.ContainsKey(entry.Key)) {
                    throw new System.ArgumentException("The provided settings do not match.", "other");
                }
            }
            foreach (System.Collections.DictionaryEntry entry in other.f) {
                if (!this.f.ContainsKey(entry.Key)) {
                    throw new System.ArgumentException("The provided settings do not match.", "other");
                }
            }
            bool changed = false;
            // Values are compared with object.Equals, so the same value in boxed form counts as
            // unchanged; if nothing differs, no event fires and false is returned.
            foreach (System.Collections.DictionaryEntry entry in other.f) {
                object newValue = other.f[entry.Key];
                object oldValue = this.f[entry.Key];
                if (!object.Equals(newValue, oldValue)) {
                    this.SaveEntry((string)entry.Key, newValue);
                    this.f[entry.Key] = newValue;
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs((string)entry.Key));
                    changed = true;
                }
            }
            if (changed) {
                this.OnSettingsChanged(System.EventArgs.Empty);
            }
            return changed;
        }

        public SettingsBase()
        {
            // f maps keys to current values, and C lists the keys in the order Load received them.
            this.f = new System.Collections.Hashtable();
            this.C = new System.Collections.Generic.List<string>();
        }

        static SettingsBase()
        {
            yo = gC.E("GaltaVan.Profiler.ProfilerSettingsProvider");
        }
    }

    public partial class RegistrySettings : SettingsBase {
        /// <summary>
        /// Creates settings that are stored in the registry.
        /// </summary>
        /// <param name="machine">Indicates if the settings are machine wide or specific to the current user.</param>
        /// <param name="productKey">Registry key with profiler settings for a specific product. May be null to only have general settings.</param>
        public RegistrySettings(bool machine, string productKey)
        {
            // C chooses the machine-wide registry root over the current user's; l is an optional
            // product subkey.
            this.C = machine;
            this.l = productKey;
        }

        public RegistrySettings(bool machine) : this(machine, null)
        {
        }

        internal static string GetRegistryPath
        {
            get {
                // Only the machine-wide path changes: when e_ is true, the Wow6432Node branch
                // under Software is used. OpenKey always uses the plain path for the current user.
                if (!GaltaVan.Diagnostics.ProcessInfo.e_) {
                    return "Software\\GaltaVan\\MemProfiler5";
                } else {
                    return "Software\\Wow6432Node\\GaltaVan\\MemProfiler5";
                }
            }
        }

        private Microsoft.Win32.RegistryKey OpenKey(bool writable)
        {
            Microsoft.Win32.RegistryKey rootKey;
            string baseKeyName;
            if (this.C) {
                rootKey = Microsoft.Win32.Registry.LocalMachine;
                baseKeyName = RegistrySettings.GetRegistryPath;
            } else {
                rootKey = Microsoft.Win32.Registry.CurrentUser;
                baseKeyName = "Software\\GaltaVan\\MemProfiler5";
            }
            // A null or empty product key uses the base key itself; otherwise the product key is
            // added as a subkey after a backslash.
            string keyName = string.IsNullOrEmpty(this.l) ? baseKeyName : baseKeyName + "\\" + this.l;
            // For writing, CreateSubKey creates the key if it is missing. For reading, OpenSubKey
            // returns null when it is missing, which LoadEntries handles by using the defaults.
            if (writable) {
                return rootKey.CreateSubKey(keyName);
            } else {
                return rootKey.OpenSubKey(keyName);
            }
        }

        private Microsoft.Win32.RegistryKey OpenReadKey()
        {
            return this.OpenKey(false);
        }

        private Microsoft.Win32.RegistryKey OpenWriteKey()
        {
            return this.OpenKey(true);
        }

        protected override void SaveEntry(string key, object newValue)
        {
            using (Microsoft.Win32.RegistryKey registryKey = this.OpenWriteKey()) {
                // Booleans are written as 1 or 0, matching the integer that LoadEntries reads back
                // and compares with 0.
                if (newValue is bool) {
                    registryKey.SetValue(key, (bool)newValue ? 1 : 0);
                } else {
                    registryKey.SetValue(key, newValue);
                }
            }
        }

        protected override void LoadEntries(SettingsBase.SettingEntry[] entries)
        {
            using (Microsoft.Win32.RegistryKey registryKey = this.OpenReadKey()) {
                foreach (SettingsBase.SettingEntry entry in entries) {
                    // When the key cannot be opened, each entry keeps its default. Assignments go
                    // through the indexer while Load holds e, so they neither save nor raise
                    // events.
                    if (registryKey != null) {
                        if (entry.Value is bool) {
                            // A boolean is read as an integer and compared with 0, with the
                            // default first turned into 1 or 0. With a default of true and nothing
                            // stored, 1 comes back and gives true; a stored 0 gives false.
                            this[entry.Key] = (int)registryKey.GetValue(entry.Key, (bool)entry.Value ? 1 : 0) != 0;
                        } else {
                            this[entry.Key] = registryKey.GetValue(entry.Key, entry.Value);
                        }
                    } else {
                        this[entry.Key] = entry.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one value and closes the key in a finally block. A null or empty path writes
        /// nothing yet still returns true. Exceptions that gy.s selects are rethrown; others are
        /// logged and yield false.
        /// </summary>
        private static bool WriteValue(string path, string name, object value, bool machine)
        {
            try {
                if (path != null && path.Length > 0) {
                    Microsoft.Win32.RegistryKey key;
                    if (machine) {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path);
                    } else {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
                    }
                    if (key != null) {
                        try {
                            if (value is bool) {
                                // Booleans are converted to 1 or 0, the same form SaveEntry uses.
                                value = (bool)value ? 1 : 0;
                            }
                            key.SetValue(name, value);
                        } finally {
                            key.Close();
                        }
                    }
                }
                return true;
            } catch (System.Exception exception) {
                if (gy.s(exception)) {
                    throw;
                }
                a.A("Exception caught in SetValue", exception);
            }
            a.C("Failed to set registry value");
            return false;
        }

        public static bool WriteSetting(string name, object value, bool machine)
        {
            // Machine-wide writes use GetRegistryPath and may land in the Wow6432Node branch;
            // per-user writes always use the plain path.
            return RegistrySettings.WriteValue(machine ? RegistrySettings.GetRegistryPath : "Software\\GaltaVan\\MemProfiler5", name, value, machine);
        }

        public static bool WriteUserSetting(string name, object value)
        {
            // Always writes under the current user's plain path.
            return RegistrySettings.WriteValue("Software\\GaltaVan\\MemProfiler5", name, value, false);
        }

        static RegistrySettings()
        {
            a = gC.E("GaltaVan.Profiler.ProfilerRegistrySettingsProvider");
        }
    }
}
