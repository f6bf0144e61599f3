/*
 * Coordinates memory snapshot collection for a profiling session over one connection object (xo)
 * per profiled process, each found in abs by process id. Public operations such as starting,
 * stopping and collecting go through RunExclusive, which takes its lock scopes on the calling
 * thread and then runs the work asynchronously. Fire-and-forget work, such as auto-collect,
 * triggered snapshots and stop requests, goes through RunWithMessage instead. Each collection
 * follows the same order: OnBeforeCollect, prepare the connection, create the snapshot, call
 * OnSnapshotCreated, and then, in a finally block, call IK and OnSnapshotsReady. Session state
 * lives in abm and changes only through ChangeState, which pulses base.M() so the startup wait
 * loop in RunSession can re-check it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Profiler;

namespace ProfilerClient
{
    internal partial class MemorySnapshotSession : SessionItem
    {
        /// <summary>
        /// Empty by default; CollectFromProcesses calls it once, after pending settings are pushed
        /// to the connections and before the first process is collected.
        /// </summary>
        protected virtual void OnStarting() { }

        /// <summary>
        /// Runs before each per-process collection in both CollectProcess and CollectSnapshot,
        /// before the connection is prepared with s.
        /// </summary>
        protected virtual void OnBeforeCollect() { lM().qH(); }

        /// <summary>
        /// Called only once a snapshot object exists, and before the connection is finished with
        /// IK.
        /// </summary>
        protected virtual void OnSnapshotCreated(Tu snapshot, PK progress) { lM().S(snapshot, progress); }

        /// <summary>
        /// Always called from a finally block, so it also runs when collection throws; snapshotData
        /// and baseData may then both be null.
        /// </summary>
        protected virtual void OnSnapshotsReady(wV snapshotData, wV baseData, PK progress) { lM().u(snapshotData, baseData, progress); }

        /// <summary>
        /// Called only when CollectFromProcesses got past its pending-data check, and also when a
        /// process's collection threw.
        /// </summary>
        protected virtual void OnFinishing(PK progress) { }

        /// <summary>
        /// Works in two passes. The first pass returns without any hooks or events unless at least
        /// one process has a connection whose IF() is true, a non-null w_ and P false. The second
        /// pass collects every process with w_ set and P false, and does not check IF() again.
        /// </summary>
        internal void CollectFromProcesses(bool isPeak, ICollection<uT> processes, PK progress)
        {
            // Gates the finally block, so OnFinishing, rG and LL run exactly when collection
            // actually began, including when CollectProcess throws partway through the list.
            bool collecting = false;
            try
            {
                bool hasPendingData = false;
                foreach (uT process in processes)
                {
                    xo connection = FindConnection(process);
                    if (connection.IF() && process.w_ != null && !process.P)
                    {
                        hasPendingData = true;
                    }
                }
                if (!hasPendingData)
                {
                    return;
                }
                collecting = true;
                // Settings changed since the last collection reach the connections before any hook
                // or snapshot runs.
                ApplyPendingSettings();
                OnStarting();
                object reportContext = CreateReportContext();
                foreach (uT process in processes)
                {
                    if (process.w_ != null && !process.P)
                    {
                        // Passing false for reportCompleted means each process reports
                        // OnSnapshotsReady with null data and returns false.
                        CollectProcess(process, false, progress);
                    }
                }
                // Called once, after all processes are collected and before the report is
                // completed.
                progress.J();
                CompleteReport(reportContext, progress);
            }
            finally
            {
                if (collecting)
                {
                    // The finish hook runs before the event with EventArgs.Empty is raised through
                    // rG, and LL is called last.
                    OnFinishing(progress);
                    rG(EventArgs.Empty);
                    LL();
                }
            }
        }

        /// <summary>
        /// Prepares the connection with s(progress, false) and asks the process itself for a
        /// snapshot through XX. When a snapshot is created, its data is registered with O and the
        /// created hook is raised. Returns true only when reportCompleted is true and a snapshot
        /// was obtained. With reportCompleted false the result is always false.
        /// </summary>
        private bool CollectProcess(uT process, bool reportCompleted, PK progress)
        {
            Tu snapshot = null;
            xo connection = FindConnection(process);
            connection.s(progress, false);
            GaltaVan.Diagnostics.ProcessInfo processInfo = connection.w();
            // The same condition is checked in the finally block, so base.h.u runs exactly when
            // base.h.N ran for this process id.
            if (base.h != null && processInfo != null)
            {
                base.h.N(processInfo.p);
            }
            bool reported = false;
            OnBeforeCollect();
            try
            {
                snapshot = process.XX();
                // A snapshot that XX returned while P is true is not registered here, but it can
                // still be reported below when reportCompleted is set.
                if (snapshot != null && !process.P)
                {
                    process.XE();
                    // The snapshot's data comes from L(), and the value of its R() is handed to O
                    // through TC before the created hook runs.
                    wV snapshotData = snapshot.L();
                    ((SessionItemBase)this).O.TC(snapshotData.R());
                    OnSnapshotCreated(snapshot, progress);
                    connection.IT();
                }
            }
            finally
            {
                if (base.h != null && processInfo != null)
                {
                    base.h.u();
                }
                // IK runs whether or not the snapshot succeeded, so the connection prepared by s
                // is always finished.
                connection.IK();
                if (reportCompleted && snapshot != null)
                {
                    OnSnapshotsReady(snapshot.L(), null, progress);
                    reported = true;
                }
                else
                {
                    OnSnapshotsReady(null, null, progress);
                }
            }
            return reported;
        }

        /// <summary>
        /// Always true here; overridable for derived sessions.
        /// </summary>
        internal virtual bool IsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Compare-and-set on abm inside the c() scope; SetState raises its event while that scope
        /// is held. Setting the same state again raises no event and sends no pulse.
        /// </summary>
        private void ChangeState(ItemState state)
        {
            bool changed = false;
            using (RG scope = c())
            {
                if (abm != state)
                {
                    abm = state;
                    SetState(abm);
                    changed = true;
                }
            }
            if (changed)
            {
                // The pulse happens after the c() scope is disposed and wakes the RunSession wait
                // loop and any other waiter on base.M() so they re-read abm.
                lock (base.M())
                {
                    Monitor.PulseAll(base.M());
                }
            }
        }

        /// <summary>
        /// Timer callback path. The first check, under the U() scope, bails out unless the item
        /// state is E and the timer abf still exists. The timer is then disposed and cleared under
        /// the c() scope. Only a caller that finds abf non-null inside that scope schedules
        /// AutoCollect, so a second overlapping callback sees null and collects nothing.
        /// </summary>
        private void HandleAutoCollect()
        {
            J.H("autoCollect_Callback enter");
            using (RG scope = ((SessionItemBase)this).U())
            {
                if (((SessionItem)this).l != ItemState.E || abf == null)
                {
                    J.H("Session no longer running, aborting auto collect.");
                    return;
                }
            }
            bool timerDisposed = false;
            using (RG scope = c())
            {
                J.H("Disposing autocollect timer.");
                if (abf != null)
                {
                    timerDisposed = true;
                    abf.Dispose();
                }
                abf = null;
            }
            if (timerDisposed)
            {
                J.H("Preparing autocollect.");
                RunWithMessage("Auto-collecting snapshot", new Go(AutoCollect));
            }
            J.H("autoCollect_Callback leave");
        }

        /// <summary>
        /// Stops with reason dR.X, which SetStopReason maps to the user-stop message. Always
        /// returns true.
        /// </summary>
        private bool StopSession(PK progress)
        {
            progress.R("Stopping session", od.S, false);
            O(true, dR.X, (string)null, progress);
            return true;
        }

        /// <summary>
        /// Peak collection runs under the same exclusive wrapper as start and stop, so these
        /// operations do not overlap.
        /// </summary>
        public override Gl rV()
        {
            return RunExclusive(new Go(CollectPeakSnapshot));
        }
        /// <summary>
        /// Collects a named snapshot of the given type across every process from Sv(); the int
        /// comes straight from R.
        /// </summary>
        public override Gz<int> B(string name, aP snapshotType)
        {
            return RunExclusive<int>(new GQ<int>(delegate (PK progress)
            {
                progress.R("Collecting snapshot", od.S, false);
                return R(name, snapshotType, (ICollection<uT>)Sv(), progress);
            }));
        }
        /// <summary>
        /// Starts the session under the exclusive wrapper; the timeout bounds the runtime wait loop
        /// in RunSession.
        /// </summary>
        public override Gl rn(TimeSpan timeout)
        {
            return RunExclusive(new Go(delegate (PK progress)
            {
                progress.R("Starting session", od.S, false);
                RunSession(timeout, progress);
            }));
        }
        /// <summary>
        /// The lC() scope is taken and ml() is called on lF() synchronously on the caller's thread,
        /// before the async operation is built. The delegate calls mH() when it runs, calls R() on
        /// every connection in abs, and then runs the action. The lC() scope is disposed only in
        /// the delegate's finally block, so it spans from this call until the async work ends.
        /// </summary>
        internal Gz<T> RunExclusive<T>(GQ<T> action)
        {
            lN scope = lC();
            var exclusiveLock = lF();
            exclusiveLock.ml();
            return Gl.s<T>(new GQ<T>(delegate (PK progress)
            {
                exclusiveLock.mH();
                try
                {
                    foreach (xo connection in abs)
                    {
                        connection.R();
                    }
                    return action(progress);
                }
                finally
                {
                    scope.Dispose();
                }
            }));
        }
        /// <summary>
        /// Same sequence as the generic overload for actions with no result: scope and ml() on the
        /// caller's thread; mH(), R() on each connection, the action and the scope disposal on the
        /// async side.
        /// </summary>
        internal Gl RunExclusive(Go action)
        {
            lN scope = lC();
            var exclusiveLock = lF();
            exclusiveLock.ml();
            return Gl.P(new Go(delegate (PK progress)
            {
                exclusiveLock.mH();
                try
                {
                    foreach (xo connection in abs)
                    {
                        connection.R();
                    }
                    action(progress);
                }
                finally
                {
                    scope.Dispose();
                }
            }));
        }
        /// <summary>
        /// Wraps the callback in an operation started through Gl.R; RunWithMessage discards the
        /// returned operation.
        /// </summary>
        private Gl StartAsync(GK callback)
        {
            return Gl.R(callback);
        }
        /// <summary>
        /// Stopping goes through the exclusive wrapper, so it waits its turn behind a running start
        /// or collection.
        /// </summary>
        public override Gl rI()
        {
            return RunExclusive<bool>(new GQ<bool>(StopSession));
        }
        private object CreateReportContext()
        {
            return null;
        }
        private void CompleteReport(object reportContext, PK progress)
        {
        }
        /// <summary>
        /// Builds the static keys and lookup data. J becomes the object whose H and u calls are
        /// used for trace messages and exception reports throughout. The abt table pairs each named
        /// key with a number and is handed to Pw.rV as a whole.
        /// </summary>
        static MemorySnapshotSession()
        {
            aay = new PM();
            J = TypeRegistry.s(typeof(SessionItem));
            aaz = new PM();

            aba = new int[]
            {
                39,
                58,
                61,
                100
            };
            abb = new int[]
            {
                40,
                60,
                0,
                100
            };
            abc = new PM();
            X = new PM();
            u = new PM();
            abd = new PM();
            S = new PM();
            abt = new Pl[]
            {
                new Pl(new PM((object)"csDbgOpenDumpFile"), 0.064),
                new Pl(new PM((object)"csDbgTraverseHeap"), 4.5E-09),
                new Pl(new PM((object)"csDbgLocateInstances"), 4.7E-10),
                new Pl(new PM((object)"csDbgRetrieveHeapMemoryInfo"), 5.2E-11),
                new Pl(new PM((object)"csDbgRetrieveModules"), 5.2E-10),
                new Pl(new PM((object)"csDbgRetrieveTypeInfo"), 1.9E-09),
                new Pl(new PM((object)"csDbgReportingInstanceTypes"), 8.1E-10),
                new Pl(new PM((object)"csDbgReportingInstances"), -4.3),
                new Pl(new PM((object)"csDbgEvaluteStaticFields"), 1.8E-09),
                new Pl(new PM((object)"csDbgRetrieveNativeMemoryInfo"), 2.2E-10),
                new Pl(new PM((object)"ReadSnapshotData"), -3.5),
                new Pl(new PM((object)"InvestigatingReachableInstances"), 3.8E-10),
                new Pl(new PM((object)"SavingTemporarySnapshotData"), 5.7E-10),
                new Pl(new PM((object)"FinalizingSnapshotCollection"), 1.8E-09),
                new Pl(new PM((object)"csPerformFirstGC"), 0.73),
                new Pl(new PM((object)"csWaitForFinalizers"), 0.7),
                new Pl(new PM((object)"csReportCallStacks"), 0.99),
                new Pl(new PM((object)"csPerformSnapshotGC"), 0.48),
                new Pl(new PM((object)"csReportingInstances"), 1.9),
                new Pl(new PM((object)"csReportGCHandles"), 0.01),
                new Pl(new PM((object)"resRetrieveStaticFields"), 0.53),
                new Pl(new PM((object)"resEvaluateStaticFields"), 0.09),
                new Pl(new PM((object)"csReportTypeCallStacks"), 0.32),
                new Pl(new PM((object)"csHeapUtilization"), 0.081),
                new Pl(new PM((object)"csMemoryRegions"), 3.0),
                new Pl(new PM((object)"csReportingUnmanagedInstances"), 0.62),
                new Pl(new PM((object)"csReportResourceCallStacks"), 0.32)
            };
            Pw.rV(abt);
        }

        /// <summary>
        /// Returns the configuration exactly as last set; it may be null.
        /// </summary>
        public override ac Configuration()
        {
            return abh;
        }

        /// <summary>
        /// The DAC folder is recomputed only when the new configuration compares unequal by !=;
        /// setting the same instance again keeps the current folder and copied files.
        /// </summary>
        public override void SetConfiguration(ac configuration)
        {
            if (abh != configuration)
            {
                abh = configuration;
                UpdateDacFolder();
            }
        }

        /// <summary>
        /// Reads abw under the U() scope. An id that was never collected, or was removed, yields
        /// false through the TryGetValue default. CollectSnapshot sets the entry to true only for
        /// snapshots of type aP.W.
        /// </summary>
        public override bool IsSnapshotReady(int processId)
        {
            bool result;
            using (RG scope = ((SessionItemBase)this).U())
            {
                abw.TryGetValue(processId, out result);
            }
            return result;
        }

        /// <summary>
        /// This session type always reports that it is not recording.
        /// </summary>
        public override bool IsRecording()
        {
            return false;
        }
        /// <summary>
        /// After the base notification, writes a line to the N() output only for processes for
        /// which r.d returns true, while holding the lock on r. Nothing is written when N() returns
        /// null.
        /// </summary>
        internal override void NotifyConnectedProcesses()
        {
            base.NotifyConnectedProcesses();
            NP output = N();
            if (output != null)
            {
                lock (r)
                {
                    foreach (uT process in Sv())
                    {
                        if (r.d(process))
                        {
                            // Formatted with the invariant culture, so the message does not depend
                            // on the user's locale.
                            output.H(string.Format(CultureInfo.InvariantCulture, "Process '{0}' connected.", new object[]
                            {
                                process.v_.l
                            }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no connection exists for the id; the lookup runs under the U() scope.
        /// </summary>
        public override GaltaVan.Diagnostics.ProcessInfo GetProcessInfo(SessionProcessId processId)
        {
            GaltaVan.Diagnostics.ProcessInfo result;
            using (RG scope = ((SessionItemBase)this).U())
            {
                xo connection = FindConnection(processId);
                result = ((connection != null) ? connection.w() : null);
            }
            return result;
        }

        public override ItemState State()
        {
            return abm;
        }

        public override string StatusMessage()
        {
            return abu;
        }

        public override dR StopReason()
        {
            return abv;
        }

        /// <summary>
        /// Empty after UpdateDacFolder unless a folder was resolved from the configuration.
        /// </summary>
        internal string GetDacFolderPath()
        {
            return abi;
        }

        /// <summary>
        /// Returns an empty string instead of null when there is no configuration, so callers can
        /// use string.IsNullOrEmpty.
        /// </summary>
        internal string GetTargetPath()
        {
            if (abh == null)
            {
                return string.Empty;
            }
            return abh.e;
        }
        /// <summary>
        /// Removes the ready flag only while the item state is E; in any other state the call is
        /// ignored.
        /// </summary>
        public override void RemoveSnapshot(int processId)
        {
            using (RG scope = c())
            {
                if (((SessionItem)this).l == ItemState.E)
                {
                    abw.Remove(processId);
                }
            }
        }
        /// <summary>
        /// Runs QuickStop inside the lC() scope, the same scope that RunExclusive holds for the
        /// length of its work.
        /// </summary>
        public override void Stop()
        {
            using (lN scope = lC())
            {
                QuickStop();
            }
        }

        /// <summary>
        /// Copies the connection list under the U() scope and calls R() on each connection after
        /// that scope ends. It then stops with reason dR.t using the shared progress PK.p. The
        /// timer named "QuickStop" is disposed in finally, even when stopping throws.
        /// </summary>
        private void QuickStop()
        {
            xo[] connections;
            Nu.ON timer = Nu.R(J, "QuickStop");
            try
            {
                using (RG scope = ((SessionItemBase)this).U())
                {
                    connections = abs.a();
                }
                foreach (xo connection in connections)
                {
                    connection.R();
                }
                O(true, dR.t, (string)null, PK.p);
            }
            finally
            {
                timer.Dispose();
            }
        }
        /// <summary>
        /// Clears every process's snapshot under the c() scope first. It then copies the connection
        /// list under the U() scope and calls Ia on each connection outside both scopes.
        /// </summary>
        public override void DisposeSnapshots()
        {
            xo[] connections;
            RG scope = c();
            try
            {
                foreach (uT process in Sv())
                {
                    process.L((Tu)null);
                }
            }
            finally
            {
                scope.Dispose();
            }
            using (RG readScope = ((SessionItemBase)this).U())
            {
                connections = abs.a();
            }
            foreach (xo connection in connections)
            {
                connection.Ia();
            }
        }
        /// <summary>
        /// Throws when the process has no connection; otherwise it leaves resuming to the
        /// connection's IO().
        /// </summary>
        public override void ResumeLeakReport(uT process)
        {
            xo connection = FindConnection(process);
            if (connection == null)
            {
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
            }
            connection.IO();
        }
        /// <summary>
        /// Stores the reason in abv and maps it to a user-facing message in abu. A reason without a
        /// case here, such as dR.t from QuickStop, leaves abu as it was. For dR.C the error text is
        /// quoted inside the message; an error of "disk full" gives ...with the error: "disk full".
        /// </summary>
        private void SetStopReason(dR reason, string error)
        {
            abv = reason;

            switch (reason)
            {
                case dR.E:
                    abu = "The profiled process has been terminated.";
                    break;
                case dR.L:
                    abu = "The connection to the profiled process was lost and profiling ended.";
                    break;
                case dR.Q:
                    abu = "Startup of the profiler was cancelled.";
                    break;
                case dR.d:
                    abu = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                case dR.C:
                    abu = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", error);
                    break;
                case dR.B:
                    abu = "The profiling session was automatically stopped.";
                    break;
                case dR.X:
                    abu = "The profiling session was stopped by the user.";
                    break;
            }
        }

        /// <summary>
        /// Atomic increment, so concurrent callers always receive distinct ids. With abn at its
        /// default 0, the first call returns 1.
        /// </summary>
        internal int NextSnapshotId()
        {
            return Interlocked.Increment(ref abn);
        }
        /// <summary>
        /// Collects only when a connection exists and its own state N() is E; otherwise it returns
        /// null without calling any hook. The finally block undoes the base.h bracket, finishes the
        /// connection with IK and reports OnSnapshotsReady. That report carries null data unless
        /// compare was set and succeeded.
        /// </summary>
        private Tu CollectSnapshot(uT process, aN snapshotInfo, aP snapshotType, bool compare, PK progress)
        {
            xo connection = FindConnection(process);
            Tu result;
            if (connection != null && connection.N() == ItemState.E)
            {
                OnBeforeCollect();
                connection.s(progress, compare);
                wV snapshotData = null;
                wV baseData = null;
                try
                {
                    if (base.h != null)
                    {
                        base.h.N(connection.w().p);
                    }
                    J.H("Collecting snapshot");
                    J.H("Preparing tables");
                    // Read before v creates the new snapshot, so it holds what the connection had
                    // before this collection; GetBaseSnapshot can reuse it instead of loading it
                    // again.
                    wV previousData = connection.U();
                    // When the connection's c() is uc.O, the requested type is overridden with
                    // aP.u, and the ready flag below is computed from the overridden type.
                    if (connection.c() == uc.O)
                    {
                        snapshotType = aP.u;
                    }
                    Tu snapshot = connection.v(progress, snapshotInfo, snapshotType);
                    snapshot.g().K();
                    OnSnapshotCreated(snapshot, progress);
                    // Records per process id whether this snapshot was of type aP.W;
                    // IsSnapshotReady later reads this entry.
                    abw[connection.w().p] = (snapshotType == aP.W);
                    if (compare)
                    {
                        snapshotData = snapshot.L();
                        baseData = GetBaseSnapshot(snapshotData, previousData, progress);
                    }
                    result = snapshot;
                }
                finally
                {
                    if (base.h != null)
                    {
                        base.h.u();
                    }
                    connection.IK();
                    OnSnapshotsReady(snapshotData, baseData, progress);
                }
            }
            else
            {
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Lookup key is the process's u_ as a value; the result can be null, which some callers
        /// check for.
        /// </summary>
        private xo FindConnection(uT process)
        {
            return abs.S(process.u_.ToValue());
        }

        private xo FindConnection(SessionProcessId processId)
        {
            return abs.S(processId.ToValue());
        }

        /// <summary>
        /// A non-empty dacFileName replaces abr; an empty one keeps the previous name. The
        /// configured-file route with mode ah.x is tried only once per session because abg is set
        /// before the attempt. That route succeeds only if UpdateDacFolder produced a folder.
        /// Otherwise a dG selector is run through dd, and its a value, when set, is stored in w.
        /// </summary>
        internal bool TryStart(string dacFileName, bool validate)
        {
            if (!string.IsNullOrEmpty(dacFileName))
            {
                abr = dacFileName;
            }
            if (abh != null && abh.W == ah.x && !abg)
            {
                abg = true;
                UpdateDacFolder();
                if (!string.IsNullOrEmpty(GetDacFolderPath()))
                {
                    return true;
                }
            }
            dG selector = new dG(this, K, validate);
            dd(selector);
            if (selector.a != null)
            {
                ((SessionItem)this).w = selector.a;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Raises the change event through dp with empty arguments.
        /// </summary>
        internal void RaiseChanged()
        {
            dp(EventArgs.Empty);
        }

        /// <summary>
        /// abk counts triggered snapshots against the limit base.g.e. It is checked before
        /// scheduling and again inside the async work, since an earlier scheduled run may have
        /// reached the limit in between. Every path calls connection.IS() exactly once. For
        /// example, with a limit of 3 and abk at 2, one more snapshot runs and abk becomes 3. Later
        /// calls skip collecting and call IS directly.
        /// </summary>
        internal void ScheduleSnapshot(xo connection, string name)
        {
            if (abk < base.g.e)
            {
                RunWithMessage("Collecting snapshot", new Go(delegate (PK progress)
                {
                    try
                    {
                        if (abk >= base.g.e)
                        {
                            return;
                        }
                        abk++;
                        R(name, aP.e, new uT[]
                        {
                            connection.L()
                        }, progress);
                    }
                    catch (Exception ex)
                    {
                        J.u("Exception when collecting triggered snapshot", ex);
                    }
                    finally
                    {
                        connection.IS();
                    }
                }));
                return;
            }
            connection.IS();
        }
        /// <summary>
        /// Raises the stopped event through dn with empty arguments.
        /// </summary>
        internal void RaiseStopped()
        {
            dn(EventArgs.Empty);
        }

        /// <summary>
        /// Stops the session first when abm is E or X. It then takes and clears the connection list
        /// under the c() scope, disposes the connections outside that scope and skips null entries.
        /// The base release runs last.
        /// </summary>
        internal override void ReleaseSnapshots()
        {
            bool isActive = false;
            using (RG scope = ((SessionItemBase)this).U())
            {
                if (abm == ItemState.E || abm == ItemState.X)
                {
                    isActive = true;
                }
            }
            if (isActive)
            {
                Stop();
            }
            xo[] connections;
            using (RG scope = c())
            {
                if (abs != null)
                {
                    connections = abs.a();
                    abs.Clear();
                }
                else
                {
                    connections = GaltaVan.Collections.ArrayUtilities<xo>.Empty;
                }
            }
            foreach (xo connection in connections)
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
            base.ReleaseSnapshots();
        }

        /// <summary>
        /// Uses the same rG event that CollectFromProcesses raises at its end, but carries the peak
        /// information in a dI argument.
        /// </summary>
        internal void RaisePeakSnapshot(PeakSnapshotInfo peakSnapshotInfo)
        {
            rG(new dI(peakSnapshotInfo));
        }

        /// <summary>
        /// Null until RunSession creates p.
        /// </summary>
        public override string ProfileName()
        {
            if (p == null)
            {
                return null;
            }
            return p.g();
        }

        /// <summary>
        /// Runs asynchronously through RunWithMessage, so the caller does not wait for the stop to
        /// complete.
        /// </summary>
        internal void StopWith(xo connection, dR reason, string message)
        {
            RunWithMessage("Stopping session", new Go(delegate (PK progress)
            {
                h(connection, reason, message, progress);
            }));
        }
        /// <summary>
        /// Returns true when any handler of the ds event set Cancel; with no handlers, or none
        /// setting it, the result is false.
        /// </summary>
        internal bool ConfirmClose()
        {
            CancelEventArgs cancelEventArgs = new CancelEventArgs();
            ds(cancelEventArgs);
            return cancelEventArgs.Cancel;
        }

        /// <summary>
        /// Allowed only from the default state; a second call throws before anything changes. Any
        /// exception, including TimeoutException, triggers QuickStop and is then rethrown.
        /// </summary>
        internal void RunSession(TimeSpan timeout, PK progress)
        {
            if (abm != default(ItemState))
            {
                throw new InvalidOperationException("Session already started.");
            }
            try
            {
                bool waitForRuntime = true;
                ChangeState(ItemState.X);
                ProfilerStartInfo primaryStartInfo = null;
                // A primary start info is chosen only if exactly one start info has R equal to
                // xJ.i or xJ.m; a second match resets the choice to null.
                foreach (ProfilerStartInfo startInfo in base.a)
                {
                    if (startInfo.R == xJ.i || startInfo.R == xJ.m)
                    {
                        if (primaryStartInfo == null)
                        {
                            primaryStartInfo = startInfo;
                        }
                        else
                        {
                            primaryStartInfo = null;
                            break;
                        }
                    }
                }
                if (primaryStartInfo != null)
                {
                    // abx exists only when there is a primary; the signal below locks on it.
                    abx = new object();
                }
                p = new ux(new uI(t));
                p.c();

                List<bo> launchers = new List<bo>();
                if (primaryStartInfo != null)
                {
                    // The primary launcher is created and started first, so it is also the first
                    // launcher waited on in the loop below.
                    bo launcher = bo.a(this, primaryStartInfo, p.g());
                    launcher.k(progress);
                    launchers.Add(launcher);
                }
                foreach (ProfilerStartInfo startInfo in base.a)
                {
                    if (startInfo != primaryStartInfo)
                    {
                        bo launcher = bo.a(this, startInfo, p.g());
                        launcher.k(progress);
                        launchers.Add(launcher);
                    }
                }
                bool primarySignalled = false;
                foreach (bo launcher in launchers)
                {
                    GaltaVan.Diagnostics.ProcessInfo processInfo = null;
                    try
                    {
                        // Any launcher whose start type is xJ.g turns off the runtime wait loop
                        // for the whole session.
                        if (launcher.q().R == xJ.g)
                        {
                            waitForRuntime = false;
                        }
                        processInfo = W(launcher, progress);
                    }
                    finally
                    {
                        // Runs for the first launcher only, whether or not W succeeded. Under the
                        // abx lock it publishes the process id, or -1 when W failed or returned
                        // null, and pulses abx.
                        if (primaryStartInfo != null && !primarySignalled)
                        {
                            primarySignalled = true;
                            lock (abx)
                            {
                                aby = ((processInfo != null) ? processInfo.p : -1);
                                Monitor.PulseAll(abx);
                            }
                        }
                    }
                }
                bool startupSignalled = false;
                // The callback registered with progress.d sets the flag and pulses base.M() under
                // that lock, so the wait loop can exit without a state change.
                progress.d(new PE(delegate ()
                {
                    lock (base.M())
                    {
                        startupSignalled = true;
                        Monitor.PulseAll(base.M());
                    }
                }));
                DateTime startTime = DateTime.UtcNow;
                // No deadline is used for the infinite value of -1 ms or for spans of int.MaxValue
                // ms or more, which Monitor.Wait with a TimeSpan does not accept. With a 30 second
                // timeout, after 31 seconds remaining is -1 second and TimeoutException is thrown.
                bool hasTimeout = timeout != TimeSpan.FromMilliseconds(-1.0) && timeout.TotalMilliseconds < 2147483647.0;
                bool messageShown = false;
                dw[] waitingProcesses = GetWaitingProcesses();
                while (waitForRuntime)
                {
                    lock (base.M())
                    {
                        TimeSpan remaining = hasTimeout ? (timeout - (DateTime.UtcNow - startTime)) : TimeSpan.MaxValue;
                        // Checked before the deadline, so a state change or signal that arrives
                        // late still ends the wait normally. The state leaves X when
                        // OnProcessStateChanged moves it to E.
                        if (abm != ItemState.X || startupSignalled)
                        {
                            break;
                        }
                        // The wait message is shown at most once, even though the loop may wake
                        // many times.
                        if (!messageShown)
                        {
                            messageShown = true;
                            string waitMessage = GetWaitMessage(waitingProcesses);
                            if (!string.IsNullOrEmpty(waitMessage))
                            {
                                progress.B(waitMessage, true);
                            }
                        }
                        if (remaining < TimeSpan.Zero)
                        {
                            throw new TimeoutException();
                        }
                        if (hasTimeout)
                        {
                            Monitor.Wait(base.M(), remaining);
                        }
                        else
                        {
                            Monitor.Wait(base.M());
                        }
                    }
                }
                progress.S();
            }
            catch
            {
                QuickStop();
                throw;
            }
        }

        /// <summary>
        /// Copies abl under its lock; RunSession takes this copy once, before its wait loop.
        /// </summary>
        private dw[] GetWaitingProcesses()
        {
            dw[] result;
            lock (abl)
            {
                result = abl.ToArray();
            }
            return result;
        }
        /// <summary>
        /// Entries with a null Y are skipped. The ASP.NET note is returned as soon as any entry has
        /// start type xJ.w; otherwise the generic message is returned.
        /// </summary>
        private static string GetWaitMessage(dw[] waitingProcesses)
        {
            foreach (dw waiting in waitingProcesses)
            {
                if (waiting.Y != null)
                {
                    xJ startType = waiting.Y.R;
                    if (startType == xJ.w)
                    {
                        return "Waiting for .NET runtime to be loaded.\nNOTE! You will have to request an ASP.NET page to start the ASP.NET process";
                    }
                }
            }
            return "Waiting for .NET runtime to be loaded.";
        }

        /// <summary>
        /// Raises the state event, calls Xa and then UpdateActivity. ChangeState calls it while
        /// holding the c() scope.
        /// </summary>
        internal void SetState(ItemState state)
        {
            re(new ItemEventArgs(state));
            Xa();
            UpdateActivity();
        }
        /// <summary>
        /// Only a connection reaching E while the session is in X moves the session to E, which
        /// also wakes the RunSession wait loop; every other combination is ignored.
        /// </summary>
        internal void OnProcessStateChanged(xo connection, ItemState state)
        {
            if (state == ItemState.E && abm == ItemState.X)
            {
                ChangeState(ItemState.E);
            }
        }

        /// <summary>
        /// Returns null when there is no new data. O.Tm gives the base snapshot for the new
        /// snapshot's id. The connection's previous data is reused when it belongs to that base.
        /// The sentinel uG.vm maps to wV.aqy. Any other base is loaded through Sj().K.
        /// </summary>
        private wV GetBaseSnapshot(wV snapshotData, wV previousData, PK progress)
        {
            wV result = null;
            if (snapshotData != null)
            {
                uG baseSnapshot = ((SessionItemBase)this).O.Tm(snapshotData.U());
                if (previousData != null && previousData.U() == baseSnapshot)
                {
                    result = previousData;
                }
                else if (baseSnapshot != uG.vm)
                {
                    result = Sj().K(Q(baseSnapshot.g), baseSnapshot, progress);
                }
                else
                {
                    result = wV.aqy;
                }
            }
            return result;
        }
        /// <summary>
        /// Requires O.d, otherwise throws. Removes every snapshot of type aP.W from O through TH,
        /// and then deletes their files inside one cache.f() scope.
        /// </summary>
        private void RemoveDebugSnapshots()
        {
            if (!((SessionItemBase)this).O.d)
            {
                throw new InvalidOperationException("Can only remove debug snapshots from a temporary session file");
            }
            List<aN> removed = new List<aN>();
            foreach (aN snapshot in ((SessionItemBase)this).O.jb())
            {
                if (snapshot.s == aP.W)
                {
                    ((SessionItemBase)this).O.TH(snapshot);
                    removed.Add(snapshot);
                }
            }
            if (removed.Count > 0)
            {
                xc cache = Sj().s();
                using (cache.f())
                {
                    foreach (aN snapshot in removed)
                    {
                        RemoveSnapshotFiles(snapshot);
                    }
                }
            }
        }
        /// <summary>
        /// Each snapshot file name comes from wM.x and is passed to the cache's qt inside the
        /// cache.f() scope.
        /// </summary>
        private void RemoveSnapshotFiles(aN snapshot)
        {
            xc cache = Sj().s();
            string fileName;
            using (cache.f())
            {
                foreach (uG file in snapshot.J)
                {
                    fileName = wM.x(file);
                    cache.qt(fileName);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the operation returned by StartAsync is not kept. The progress comes
        /// from the operation itself and gets the message before the action runs inside the
        /// dU(operation) scope.
        /// </summary>
        internal void RunWithMessage(string message, Go action)
        {
            StartAsync(new GK(delegate (Gl operation)
            {
                PK progress = operation.af_.p;
                progress.R(message, od.S, false);
                using (lN scope = dU(operation))
                {
                    action(progress);
                }
            }));
        }
        private void ApplyPendingSettings()
        {
            RG scope = c();
            try
            {
                if (I)
                {
                    foreach (xo connection in abs)
                    {
                        connection.mu(base.c.Y());
                    }
                }
                I = false;
            }
            finally
            {
                scope.Dispose();
            }
        }
        /// <summary>
        /// Releases the previously copied file abo and its folder abp through Gx before resolving
        /// again, and resets abi to empty. Mode ah.e resolves the folder through ad.c. Mode ah.x
        /// copies the configured file abh.n into a new folder from Gx.T(). Any other mode, or no
        /// configuration, leaves abi empty.
        /// </summary>
        private void UpdateDacFolder()
        {
            if (!string.IsNullOrEmpty(abo))
            {
                Gx.c(abo);
                abo = null;
            }
            if (!string.IsNullOrEmpty(abp))
            {
                Gx.E(abp);
                abp = null;
            }
            abi = string.Empty;
            if (abh != null)
            {
                switch (abh.W)
                {
                    case ah.e:
                        abi = ad.c(abh.u);
                        return;
                    case ah.x:
                        {
                            string sourceFile = abh.n;
                            if (!string.IsNullOrEmpty(sourceFile))
                            {
                                try
                                {
                                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(sourceFile);
                                    bool is64Bit = hd.N(sourceFile);
                                    // abp and abo are assigned before the copy, so after a failed
                                    // copy they still hold values and are released on the next
                                    // call.
                                    abp = Gx.T();
                                    string fileName;
                                    // Without an explicit name the architecture is written twice.
                                    // A 64-bit file with version 4.8.4515.0 gives
                                    // mscordacwks_AMD64_AMD64_4.8.4515.0.dll.
                                    if (string.IsNullOrEmpty(abr))
                                    {
                                        fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", new object[]
                                        {
                                            is64Bit ? "AMD64" : "x86",
                                            fileVersionInfo.FileMajorPart,
                                            fileVersionInfo.FileMinorPart,
                                            fileVersionInfo.FileBuildPart,
                                            fileVersionInfo.FilePrivatePart
                                        });
                                    }
                                    else
                                    {
                                        fileName = abr;
                                    }
                                    abo = Path.Combine(abp, fileName);
                                    Gx.j(abo);
                                    File.Copy(sourceFile, abo, true);
                                    // abi is set only after the copy succeeds, so any failure
                                    // leaves the folder path empty.
                                    abi = abp;
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions that ExceptionFilter.P selects are rethrown; all
                                    // others are logged and swallowed.
                                    if (ExceptionFilter.P(ex))
                                    {
                                        throw;
                                    }
                                    J.u("Failed to retrieve MsCorDacFolder form specific file.", ex);
                                }
                            }
                            return;
                        }
                    default:
                        return;
                }
            }
        }
        /// <summary>
        /// Under the c() scope, calls ch.c() when the item state becomes X or E and ch.w() when it
        /// leaves them. abq remembers the last value, so repeated states make no call.
        /// </summary>
        private void UpdateActivity()
        {
            using (RG scope = c())
            {
                bool isActive = ((SessionItem)this).l == ItemState.X || ((SessionItem)this).l == ItemState.E;
                if (isActive != abq)
                {
                    if (isActive)
                    {
                        ch.c();
                    }
                    else
                    {
                        ch.w();
                    }
                    abq = isActive;
                }
            }
        }

        /// <summary>
        /// Timer callback; the state argument is ignored and the work is done by HandleAutoCollect.
        /// </summary>
        private void OnAutoCollectTimer(object state)
        {
            HandleAutoCollect();
        }
        /// <summary>
        /// Returns the log stored by SetLog, which may be null.
        /// </summary>
        internal aY Log()
        {
            return this.aca;
        }

        internal void SetLog(aY log)
        {
            this.aca = log;
        }

        /// <summary>
        /// Passes true for isPeak and every process from Sv().
        /// </summary>
        private void CollectPeakSnapshot(PK progress)
        {
            progress.R("Collecting peak snapshot", od.S, false);
            CollectFromProcesses(true, (ICollection<uT>)Sv(), progress);
        }

        /// <summary>
        /// Only raises the flag; the new settings reach the connections at the next
        /// CollectFromProcesses.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            I = true;
        }

        /// <summary>
        /// Runs on the async operation that HandleAutoCollect starts, after the timer has been
        /// disposed.
        /// </summary>
        private void AutoCollect(PK progress)
        {
            v(progress);
        }
    }
}
