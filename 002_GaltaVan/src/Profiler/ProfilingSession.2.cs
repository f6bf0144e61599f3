/*
 * Public surface of a profiling session: events, state properties, and synchronous and
 * asynchronous entry points for snapshots, executions, start and stop. Snapshot and execution
 * calls first apply pending rule changes, so a rule edit only raises a flag until one of them
 * runs. Asynchronous calls capture an engine context on the calling thread, store it with their
 * arguments in a small closure object, and hand that closure to ScopeHandler.Run or
 * RunOperationAsync. Reads of the leak report take the engine's sync root and call EnsureAccess.
 * Tick handlers are kept in a delegate field that is updated by compare-and-swap rather than under
 * a lock.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Profiler {
    public partial class ProfilingSession : SessionBase {
        public event EventHandler StateChanged;

        public event SessionStateEventHandler StateChanging;

        public event EventHandler Stopped;

        public event EventHandler Started;

        public event CancelEventHandler Stopping;

        public event ReportReadyEventHandler ReportReady;

        /// <summary>
        /// Lock-free add: read the field, build the combined delegate, and publish it only if the
        /// field still holds the value that was read. If another thread changed it in between,
        /// CompareExchange returns that newer value, which no longer matches previous, so the loop
        /// retries on top of it and neither update is lost.
        /// </summary>
        public void AddTickHandler(TickEventHandler handler) {
            TickEventHandler current = tickHandler;
            TickEventHandler previous;
            do {
                previous = current;
                TickEventHandler combined = (TickEventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref tickHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Same compare-and-swap loop as AddTickHandler. Removing a handler that is not subscribed
        /// leaves the delegate as it was, and removing the last one leaves the field null.
        /// </summary>
        public void RemoveTickHandler(TickEventHandler handler) {
            TickEventHandler current = tickHandler;
            TickEventHandler previous;
            do {
                previous = current;
                TickEventHandler remaining = (TickEventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref tickHandler, remaining, previous);
            } while (!ReferenceEquals(current, previous));
        }

        public event EventHandler Reset;

        public event EventHandler Cleared;

        public event FaultEventHandler Faulted;

        /// <summary>
        /// Only marks the rules as dirty. The actual compile happens later in ApplyPendingRules, so
        /// several edits in a row cost a single compile.
        /// </summary>
        private void OnRulesChanged(object sender, EventArgs e) {
            rulesChanged = true;
        }

        internal override SessionFileHeader GetSnapshotFile() {
            return snapshotFile;
        }

        internal object GetSyncRoot() {
            return engine.GetSyncRoot();
        }

        private void EnsureAccess() {
            engine.EnsureAccess(true);
        }

        private object CaptureContext() {
            return engine.CaptureContext();
        }

        private void ReleaseContext() {
            engine.ReleaseContext();
        }

        private void RestoreContext(object context) {
            engine.RestoreContext(context);
        }

        private void FlushEngine() {
            engine.Flush();
        }

        /// <summary>
        /// Pending rules are applied and the context is captured synchronously, before anything is
        /// scheduled. That way rule changes made just before the call take effect, and the closure
        /// receives the caller's context rather than whatever context is current when it runs.
        /// </summary>
        public OperationHandle TakeSnapshotAsync() {
            SnapshotClosure closure = new SnapshotClosure();
            closure.session = this;
            this.ApplyPendingRules();
            closure.context = this.CaptureContext();
            return ScopeHandler.Run(new OperationCallback(closure.Invoke));
        }

        public void TakeSnapshot() {
            this.ApplyPendingRules();
            this.TakeSnapshotCore(true, null, null);
        }

        /// <summary>
        /// Nesting counter: only the outermost BeginBatch creates a BatchScope, and only if the
        /// context is active. For example, Begin then Begin gives depth 2 with one scope. The first
        /// End drops depth to 1 and does nothing; the second drops it to 0, completes the scope and
        /// clears it. Calls must be paired.
        /// </summary>
        private void BeginBatch() {
            if (pendingBatch == null && context.IsActive()) {
                pendingBatch = new BatchScope(context);
            }
            batchDepth++;
        }

        private void EndBatch(ScopeHandler scope) {
            batchDepth--;
            if (batchDepth == 0) {
                if (pendingBatch != null) {
                    pendingBatch.Complete(scope);
                }
                pendingBatch = null;
            }
        }

        /// <summary>
        /// Result and hasResult are reset together under the sync root so that code holding the
        /// same lock never sees one without the other. The leak report is cleared afterwards,
        /// outside the lock.
        /// </summary>
        public void ClearReport() {
            lock (this.GetSyncRoot()) {
                result = null;
                hasResult = false;
            }
            if (leakReport != null) {
                leakReport.Clear();
            }
        }

        public OperationHandle ExecuteAsync(ExecutionRequest request) {
            return this.ExecuteNamedAsync(null, request);
        }

        public OperationHandle ExecuteNamedAsync(string name, ExecutionRequest request) {
            ExecuteClosure closure = new ExecuteClosure();
            closure.name = name;
            closure.request = request;
            closure.session = this;
            this.ApplyPendingRules();
            closure.context = this.CaptureContext();
            return this.RunOperationAsync(new OperationCallback(closure.Invoke));
        }

        public void Execute(ExecutionRequest request) {
            this.ApplyPendingRules();
            this.ExecuteCore(null, null, request, null);
        }

        public void ExecuteNamed(string name, ExecutionRequest request) {
            this.ApplyPendingRules();
            this.ExecuteCore(null, name, request, null);
        }

        /// <summary>
        /// The flag is cleared whether or not a compile happened, and under the same lock as the
        /// check, so a concurrent OnRulesChanged is either seen here or survives for the next call.
        /// </summary>
        private void ApplyPendingRules() {
            lock (this.GetSyncRoot()) {
                if (rulesChanged) {
                    leakReport.ApplyRules(rules.Compile());
                }
                rulesChanged = false;
            }
        }

        /// <summary>
        /// Resuming requires an existing leak report. Without one the call throws instead of doing
        /// nothing.
        /// </summary>
        public void ResumeReport() {
            if (leakReport == null) {
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
            }
            leakReport.Resume();
        }

        /// <summary>
        /// Runs SaveReportCore through ScopeHandler.Run with the path held in a closure. The
        /// returned handle is discarded.
        /// </summary>
        internal void SaveReport(string path) {
            SaveClosure closure = new SaveClosure();
            closure.path = path;
            closure.session = this;
            ScopeHandler.Run(new OperationCallback(closure.Invoke));
        }

        /// <summary>
        /// The context must be restored before flushing, so the engine flush happens under the
        /// captured context rather than the current thread's.
        /// </summary>
        private void RestoreAndFlush(object context) {
            this.RestoreContext(context);
            this.FlushEngine();
        }

        /// <summary>
        /// The summary is read under the sync root after EnsureAccess, so it cannot change while it
        /// is being built.
        /// </summary>
        public LeakSummary Summary {
            get {
                lock (this.GetSyncRoot()) {
                    this.EnsureAccess();
                    return leakReport.GetSummary();
                }
            }
        }

        public GraphContext Context {
            get {
                return context;
            }
        }

        /// <summary>
        /// Activity is judged by the root of the context, not by the context itself.
        /// </summary>
        public bool IsActive {
            get {
                return context.GetRoot().IsActive();
            }
        }

        public SnapshotFilterKind PrimaryFilterKind {
            get {
                return primarySlot.Kind;
            }
        }

        public SnapshotFilterKind SecondaryFilterKind {
            get {
                return secondarySlot.Kind;
            }
        }

        internal SnapshotFilter GetPrimaryFilter() {
            return primarySlot.Filter;
        }

        internal SnapshotFilter GetSecondaryFilter() {
            return secondarySlot.Filter;
        }

        public SessionFileHeader SnapshotFile {
            get {
                return snapshotFile;
            }
        }

        /// <summary>
        /// With no leak report this returns NotAvailable rather than throwing.
        /// </summary>
        public ReportStatus Status {
            get {
                if (leakReport != null) {
                    return leakReport.GetStatus();
                }
                return ReportStatus.NotAvailable;
            }
        }

        public ProfilingStartInfo StartInfo {
            get {
                return startInfo;
            }
        }

        public string TargetName {
            get {
                return targetName;
            }
            // A changed name discards the cached target so that the next Target read parses the
            // new name. Assigning an equal string keeps the cache.
            set {
                if (targetName != value) {
                    targetName = value;
                    target = null;
                }
            }
        }

        /// <summary>
        /// Parsed lazily and cached. If the name is null, this returns null and never calls the
        /// parser.
        /// </summary>
        public ProfilingTarget Target {
            get {
                if (target == null && targetName != null) {
                    target = TargetParser.Parse(targetName);
                }
                return target;
            }
        }

        public ProfilingClock Clock {
            get {
                return clock;
            }
            // OnClockChanged fires only when a different instance is assigned. Reassigning the
            // same clock object is a no-op.
            set {
                if (!ReferenceEquals(clock, value)) {
                    clock = value;
                    this.OnClockChanged();
                }
            }
        }

        internal string GetSessionId() {
            return sessionId;
        }

        public string GetDisplayName() {
            return null;
        }

        public SessionSettings Settings {
            get {
                return settings;
            }
        }

        public DataCollectionRules Rules {
            get {
                return rules;
            }
        }

        public bool IsAttached {
            get {
                return isAttached;
            }
        }

        public bool IsTracking {
            get {
                return isTracking;
            }
            set {
                isTracking = value;
            }
        }

        public SessionOptions Options {
            get {
                return options;
            }
            set {
                options = value;
            }
        }

        /// <summary>
        /// When there is no leak report, this returns an empty array instead of null, so callers
        /// can iterate without a null check.
        /// </summary>
        internal LeakRecord[] GetRecords() {
            lock (this.GetSyncRoot()) {
                this.EnsureAccess();
                if (leakReport != null) {
                    return leakReport.GetRecords();
                }
                return new LeakRecord[0];
            }
        }

        public int MaxDepth {
            get {
                return maxDepth;
            }
        }

        public SessionResult Result {
            get {
                return result;
            }
        }

        public bool HasResult {
            get {
                return hasResult;
            }
        }

        public void ApplyOption(string name, bool value) {
            lock (this.GetSyncRoot()) {
                this.EnsureAccess();
                this.ApplyOptionCore(name, value);
            }
        }

        /// <summary>
        /// Two closures are used: the outer one holds the duration and session, and the async one
        /// wraps it together with the context captured on the calling thread. Scheduling happens
        /// inside a "StartAsync" trace region.
        /// </summary>
        public OperationHandle StartAsync(TimeSpan duration) {
            StartClosure startClosure = new StartClosure();
            startClosure.duration = duration;
            startClosure.session = this;
            OperationHandle handle;
            using (TraceRegion.Scope scope = TraceRegion.Enter(tracer, "StartAsync")) {
                StartAsyncClosure asyncClosure = new StartAsyncClosure();
                asyncClosure.outer = startClosure;
                asyncClosure.context = this.CaptureContext();
                handle = this.RunOperationAsync(new OperationCallback(asyncClosure.Invoke));
            }
            return handle;
        }

        public void Start(TimeSpan duration) {
            this.StartCore(duration, null, null);
        }

        /// <summary>
        /// A stop requested through the public API is always recorded with StopReason.UserRequest.
        /// </summary>
        public void Stop(bool force) {
            using (TraceRegion.Scope scope = TraceRegion.Enter(tracer, "Stop")) {
                this.StopCore(force, StopReason.UserRequest, null, null, null);
            }
        }

        /// <summary>
        /// Mirrors StartAsync: the outer closure holds force and session, and the async one adds
        /// the captured context. Scheduling happens inside a "StopAsync" trace region.
        /// </summary>
        public OperationHandle StopAsync(bool force) {
            StopClosure stopClosure = new StopClosure();
            stopClosure.force = force;
            stopClosure.session = this;
            OperationHandle handle;
            using (TraceRegion.Scope scope = TraceRegion.Enter(tracer, "StopAsync")) {
                StopAsyncClosure asyncClosure = new StopAsyncClosure();
                asyncClosure.outer = stopClosure;
                asyncClosure.context = this.CaptureContext();
                handle = this.RunOperationAsync(new OperationCallback(asyncClosure.Invoke));
            }
            return handle;
        }

        /// <summary>
        /// The stopRequested check-and-set runs under the root context's lock, so only the first
        /// caller schedules the stop closure and later calls return at once. Nothing in this file
        /// clears the flag again.
        /// </summary>
        internal void RequestStop(bool force, StopReason reason, string message) {
            RequestStopClosure closure = new RequestStopClosure();
            closure.force = force;
            closure.reason = reason;
            closure.message = message;
            closure.session = this;
            lock (context.GetRoot().GetSyncRoot()) {
                if (stopRequested) {
                    return;
                }
                stopRequested = true;
            }
            ScopeHandler.Run(new OperationCallback(closure.Invoke));
        }

        public StopReason StopReason {
            get {
                return leakReport.GetStopReason();
            }
        }

        public string CurrentStateName {
            get {
                return leakReport.GetStateName();
            }
        }

        /// <summary>
        /// Has the TimerCallback shape; the state argument is ignored and each tick just updates
        /// the session state.
        /// </summary>
        private void OnTimerElapsed(object state) {
            this.UpdateState();
        }

        /// <summary>
        /// Both the settings-changed and property-changed notifications lead to the same full
        /// refresh.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e) {
            this.RefreshState();
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) {
            this.RefreshState();
        }

        /// <summary>
        /// The delegate is copied to a local so an unsubscribe between the null check and the call
        /// cannot null it. All handlers share one CancelEventArgs, so the value of Cancel left by
        /// the last handler decides. With no subscribers the stop is not cancelled.
        /// </summary>
        private bool RaiseStopping() {
            CancelEventHandler handler = Stopping;
            if (handler != null) {
                CancelEventArgs args = new CancelEventArgs();
                handler(this, args);
                return args.Cancel;
            }
            return false;
        }

        /// <summary>
        /// Runs once per type: creates the shared tracer and two fixed four-element weight tables.
        /// </summary>
        static ProfilingSession() {
            tracer = Tracer.ForType(typeof(ProfilingSession));
            phaseWeights = new int[] { 40, 60, 0, 100 };
            asyncPhaseWeights = new int[] { 39, 58, 61, 100 };
        }

        private sealed partial class SnapshotFileSlot {
            /// <summary>
            /// With no filter, the slot uses the Empty filter and kind None.
            /// </summary>
            internal SnapshotFileSlot() {
                this.Filter = SnapshotFilter.Empty;
                Kind = SnapshotFilterKind.None;
            }

            /// <summary>
            /// The kind is derived from the filter, so the two stay consistent.
            /// </summary>
            internal SnapshotFileSlot(SnapshotFilter filter) {
                this.Filter = filter;
                Kind = filter.GetKind();
            }

            /// <summary>
            /// Write-once: a null file throws, and a second assignment while a file is present
            /// throws rather than replacing it.
            /// </summary>
            internal void AssignSnapshotFile(SessionFileHeader file) {
                if (file == null) {
                    throw new ArgumentNullException("Cannot assign a null SnapshotFile");
                }
                if (this.GetSnapshotFile() != null) {
                    throw new InvalidOperationException("Cannot change snapshot file.");
                }
                snapshotFile = file;
            }

            /// <summary>
            /// Closes any file before dropping it. Afterwards Filter is null, not
            /// SnapshotFilter.Empty.
            /// </summary>
            internal void Release() {
                if (snapshotFile != null) {
                    snapshotFile.Close();
                }
                snapshotFile = null;
                this.Filter = null;
            }
        }

        private sealed partial class ResumeOperation : OperationBase {
            internal ResumeOperation(ProfilingSession session, OperationCallback callback) : base(null, null, null) {
                this.session = session;
                this.callback = callback;
            }

            /// <summary>
            /// The callback gets this operation as its scope, and the result is reported as
            /// Completed whatever the callback did, as long as it returns without throwing.
            /// </summary>
            protected override OperationResult RunOperation() {
                callback(this);
                return OperationResult.Completed;
            }

            /// <summary>
            /// Base cleanup runs first, then the session's leak report is marked complete.
            /// </summary>
            protected override void Finish() {
                base.Finish();
                this.session.leakReport.Complete();
            }
        }

        private sealed partial class SnapshotClosure {
            public SnapshotClosure() {
            }
        }

        private sealed partial class ExecuteClosure {
            public ExecuteClosure() {
            }
        }

        private sealed partial class FlushClosure {
            public FlushClosure() {
            }
            /// <summary>
            /// Forwards the scope and the stored state to FlushCore.
            /// </summary>
            public void Invoke(ScopeHandler scope) {
                this.session.FlushCore(scope, state);
            }
        }

        private sealed partial class SaveClosure {
            public SaveClosure() {
            }
            public void Invoke(ScopeHandler scope) {
                this.session.SaveReportCore(scope, path);
            }
        }

        private sealed partial class StartClosure {
            public StartClosure() {
            }
        }

        private sealed partial class StartAsyncClosure {
            public StartAsyncClosure() {
            }
        }

        private sealed partial class StopClosure {
            public StopClosure() {
            }
        }

        private sealed partial class StopAsyncClosure {
            public StopAsyncClosure() {
            }
        }

        private sealed partial class RequestStopClosure {
            public RequestStopClosure() {
            }
        }

        private sealed partial class CompleteClosure {
            public CompleteClosure() {
            }
            /// <summary>
            /// Completion is delegated to SessionCompletion with the stored session and the scope
            /// handed in by the runner.
            /// </summary>
            public void Invoke(ScopeHandler scope) {
                SessionCompletion.Complete(this.session, scope);
            }
        }

        private sealed partial class ResetClosure {
            public ResetClosure() {
            }
        }
    }
}
