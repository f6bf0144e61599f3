/*
 * Drives a profiling session. It launches target processes, waits until they connect, and then
 * runs session work such as snapshot collection and stopping as background operations. It keeps
 * one pI per connected process in aaq and tears them down on stop. The session state lives in aal.
 * R(Op) changes it under the x() lock, raises the change through K(Op), and pulses the v() monitor
 * so that E, which waits on that monitor while the state is Op.T, can wake. Whenever the assigned
 * NJ changes, it also copies a .NET runtime data-access library into a folder of its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Collections;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler;

namespace D
{
    internal class JC : Jh
    {
        public override FR TN()
        {
            // Peak snapshot collection (Td) runs as queued work under the session lock that d
            // takes.
            return this.d( new FI( this.Td ) );
        }

        public override FU<int> U( string sa, Wz wz )
        {
            // The snapshot covers every process that Ig() returns at the time the work runs, and
            // the int from w becomes the operation's result.
            return this.h<int>( delegate( gh ghVar )
            {
                ghVar.e( "Collecting snapshot", CT.l, false );
                return this.w( sa, wz, ( ICollection<JF> )this.Ig(), ghVar );
            } );
        }

        public override FR TL( TimeSpan timeSpan )
        {
            return this.d( new FI( delegate ( gh ghVar )
            {
                ghVar.e( "Starting session", CT.l, false );
                this.E( timeSpan, ghVar );
            } ) );
        }

        /// <summary>
        /// The session lock from Bf() and tracker.S() are taken now, on the caller's thread.
        /// tracker.c(), the z() call on every pI in aaq and the work itself run later, when the
        /// operation executes. The lock is released in the finally after the work, so it stays held
        /// from scheduling until completion, including when the work throws.
        /// </summary>
        internal FU<C> h<C>( FW<C> work )
        {
            hS sessionLock = this.Bf();
            var tracker = this.Bq();
            tracker.S();

            return FR.Yw<C>( delegate ( gh ghVar )
            {
                tracker.c();
                try
                {
                    foreach ( pI pIVar in this.aaq )
                    {
                        pIVar.z();
                    }

                    return work( ghVar );
                }
                finally
                {
                    sessionLock.Dispose();
                }
            } );
        }

        /// <summary>
        /// Same sequence as h, for work with no result: the lock and tracker.S() on the calling
        /// thread, then tracker.c(), z() on every pI and the action inside the operation, with the
        /// lock released in the finally.
        /// </summary>
        internal FR d( FI action )
        {
            hS sessionLock = this.Bf();
            var tracker = this.Bq();
            tracker.S();

            return FR.Yr( new FI( delegate( gh ghVar )
            {
                tracker.c();
                try
                {
                    foreach( pI pIVar in this.aaq )
                    {
                        pIVar.z();
                    }

                    action( ghVar );
                }
                finally
                {
                    sessionLock.Dispose();
                }
            } ) );
        }

        private FR l( Fh work )
        {
            return FR.Yk( work );
        }

        public override FR Tm()
        {
            // Stopping at the user's request goes through Tl, which reports true once g has
            // returned.
            return this.h<bool>( new FW<bool>( this.Tl ) );
        }

        private object q()
        {
            return null;
        }

        private void i( object threadCookie, gh launcher )
        {
        }

        /// <summary>
        /// Runs once per type. The aar table pairs fourteen named steps, each with a number, and is
        /// handed to gD.o.
        /// </summary>
        static JC()
        {
            D = new gN();
            zw = vE.F( typeof( Jh ) );
            zx = new gN();
            zy = new int[4]
      {
        39,
        58,
        61,
        100
      };
            zz = new int[4]
      {
        40,
        60,
        0,
        100
      };
            aaa = new gN();
            e = new gN();
            aab = new gN();
            m = new gN();
            aac = new gN();
            aar = new gR[14]
      {
        new gR(new gN((object)"OpenDumpFile"), 0.064),
        new gR(new gN((object)"csTraverseHeap"), 4.5E-09),
        new gR(new gN((object)"csLocateInstances"), 4.7E-10),
        new gR(new gN((object)"csRetrieveHeapMemoryInfo"), 5.2E-11),
        new gR(new gN((object)"csRetrieveModules"), 5.2E-10),
        new gR(new gN((object)"csRetrieveTypeInfo"), 1.9E-09),
        new gR(new gN((object)"csReportingInstanceTypes"), 8.1E-10),
        new gR(new gN((object)"csReportingInstances"), -4.3),
        new gR(new gN((object)"csEvaluteStaticFields"), 1.8E-09),
        new gR(new gN((object)"csRetrieveNativeMemoryInfo"), 2.2E-10),
        new gR(new gN((object)"ReadSnapshotData"), -3.5),
        new gR(new gN((object)"InvestigatingReachableInstances"), 3.8E-10),
        new gR(new gN((object)"SavingTemporarySnapshotData"), 5.7E-10),
        new gR(new gN((object)"FinalizingSnapshotCollection"), 1.8E-09)
      };
            gD.o( ( IEnumerable<gR> )aar );
        }

        public override NJ Ts()
        {
            return this.aag;
        }

        /// <summary>
        /// Only a different reference triggers z(), so assigning the same NJ again does not delete
        /// and recopy the library files.
        /// </summary>
        public override void Tg( NJ value )
        {
            if ((object)this.aag != (object)value)
            {
                this.aag = value;
                this.z();
            }
        }

        /// <summary>
        /// TryGetValue leaves result false when tid is not a key of aau, so unknown thread ids
        /// report false. The lookup runs under the J() lock.
        /// </summary>
        public override bool TB( int tid )
        {
            bool result;
            using (Eg egVar = this.J())
            {
                this.aau.TryGetValue( tid, out result );
            }
            return result;
        }

        public override bool To()
        {
            return false;
        }

        /// <summary>
        /// After the base work, logs one "connected" line for each process for which aas.J returns
        /// true. Nothing is logged when S() returns null.
        /// </summary>
        internal override void TL()
        {
            base.TL();
            gz gzVar = this.S();
            if( gzVar != null )
            {
                lock( this.aas )
                {
                    foreach( JF jfVar in this.Ig() )
                    {
                        if( this.aas.J( jfVar ) )
                            gzVar.o( string.Format( (IFormatProvider)CultureInfo.InvariantCulture, "Process '{0}' connected.", new object[1]
            {
              (object) jfVar.ai_.q
            } ) );
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no pI is registered for the id. Both the lookup and p() run under the
        /// J() lock.
        /// </summary>
        public override ProcessInfo Tj( SessionProcessId bab )
        {
            ProcessInfo processInfo;
            using (Eg egVar = this.J())
            {
                pI pIVar = this.G( bab );
                processInfo = pIVar != null ? pIVar.p() : (ProcessInfo)null;
            }
            return processInfo;
        }

        public override Op Tr()
        {
            return this.aal;
        }

        public override string Tw()
        {
            return this.C;
        }

        public override Ka Tk()
        {
            return this.aat;
        }

        internal string y()
        {
            return this.aah;
        }

        /// <summary>
        /// Returns the ASP.NET hint as soon as any entry's j has kind pq.N. Entries with a null j
        /// are skipped, and an empty array gives the plain message.
        /// </summary>
        private static string b( OD[] odList )
        {
            foreach( OD odVar in odList )
            {
                if( odVar.j != null )
                {
                    pq pqVar = odVar.j.X;
                    if( pqVar == pq.N )
                        return "Waiting for .NET runtime to be loaded.\nNOTE! You will have to request an ASP.NET page to start the ASP.NET process";
                }
            }
            return "Waiting for .NET runtime to be loaded.";
        }

        /// <summary>
        /// The id is removed from aau only while the state is Op.K; in any other state the call
        /// does nothing.
        /// </summary>
        public override void TN( int baa )
        {
            using (Eg egVar = base.x())
            {
                if( ((Jh)this).U == Op.K )
                    this.aau.Remove( baa );
            }
        }

        internal string F()
        {
            if (this.aag == null)
                return string.Empty;
            else
                return this.aag.E;
        }

        /// <summary>
        /// Holds the same Bf() session lock that h and d take for as long as the quick stop runs.
        /// </summary>
        public override void TV()
        {
            using (hS hsVar = this.Bf())
            {
                this.b();
            }
        }

        /// <summary>
        /// Copies aaq under the J() lock and calls z() on the copy outside it, so pI code never
        /// runs while that lock is held. Then g ends the session with reason Ka.Y. The vX scope is
        /// disposed in the finally even when g throws.
        /// </summary>
        private void b()
        {
            vX.yg ygVar = vX.c( zw, "QuickStop" );
            try
            {
                pI[] pIVarArray;
                using (Eg egVar = this.J())
                {
                    pIVarArray = this.aaq.b();
                }
                foreach( pI pIVar in pIVarArray )
                    pIVar.z();
                this.g( true, Ka.Y, null, gh.U );
            }
            finally
            {
                ygVar.Dispose();
            }
        }

        /// <summary>
        /// Clears the qX of every process under the x() lock, then calls Vk on a copy of aaq taken
        /// under J(), outside that lock.
        /// </summary>
        public override void Te()
        {
            using (Eg egVar = base.x())
            {
                foreach( JF jfVar in this.Ig() )
                    jfVar.t( (qX)null );
            }
            pI[] pIVarArray;
            using (Eg egVar = this.J())
            {
                pIVarArray = this.aaq.b();
            }
            foreach( pI pIVar in pIVarArray )
                pIVar.Vk();
        }

        /// <summary>
        /// Throws when bah has no pI registered in aaq.
        /// </summary>
        public override void Tm(JF bah)
        {
            pI pIVar = this.p( bah );
            if( pIVar == null )
                throw new InvalidOperationException( "Cannot resume memory leaks report when leaks have not been reported." );
            pIVar.Vj();
        }

        /// <summary>
        /// A reason with no case here, such as Ka.Y, updates aat but leaves the previous C text in
        /// place. Only Ka.v embeds the error text.
        /// </summary>
        private void K( Ka reason, string error )
        {
            this.aat = reason;
            switch( reason )
            {
                case Ka.c:
                    this.C = "The profiled process has been terminated.";
                    break;
                case Ka.S:
                    this.C = "The connection to the profiled process was lost and profiling ended.";
                    break;
                case Ka.U:
                    this.C = "Startup of the profiler was cancelled.";
                    break;
                case Ka.M:
                    this.C = "Profiling session stopped due to an out-of-memory condition.";
                    break;
                case Ka.v:
                    this.C = string.Format( "The profiling session was stopped unexpectedly, with the error: \"{0}\".", (object)error );
                    break;
                case Ka.D:
                    this.C = "The profiling session was automatically stopped.";
                    break;
                case Ka.B:
                    this.C = "The profiling session was stopped by the user.";
                    break;
            }
        }

        /// <summary>
        /// Atomic increment that returns the new value, so concurrent callers never get the same
        /// number until the counter wraps past int.MaxValue.
        /// </summary>
        internal int W()
        {
            return Interlocked.Increment( ref this.aam );
        }

        /// <summary>
        /// Both lookups key aaq by the process id's value. Tj and Tm treat a null result as no
        /// registered process.
        /// </summary>
        private pI p( JF bah )
        {
            pI pIVar = this.aaq.y( bah.X.ToValue() );
            return pIVar;
        }

        private pI G( SessionProcessId processId )
        {
            pI pIVar = this.aaq.y( processId.ToValue() );
            return pIVar;
        }

        internal void K()
        {
            this.dA( EventArgs.Empty );
        }

        internal void l()
        {
            this.dG( EventArgs.Empty );
        }

        /// <summary>
        /// Teardown order matters. A session still starting or running (Op.T or Op.K) is
        /// quick-stopped first. Then aaq is emptied under the x() lock, and each non-null pI is
        /// disposed outside that lock. Base teardown runs last. A null aaq counts as empty.
        /// </summary>
        internal override void Tg()
        {
            bool stopSession = false;
            using (Eg egVar = this.J())
            {
                if( this.aal == Op.K || this.aal == Op.T )
                    stopSession = true;
            }
            if( stopSession )
                this.TV();
            pI[] pIVarArray;
            using (Eg egVar = base.x())
            {
                if( this.aaq != null )
                {
                    pIVarArray = this.aaq.b();
                    this.aaq.Clear();
                }
                else
                    pIVarArray = ArrayUtilities<pI>.Empty;
            }
            foreach( pI pIVar in pIVarArray )
            {
                if (pIVar != null)
                    pIVar.Dispose();
            }
            base.Tg();
        }

        internal void x( PeakSnapshotInfo peakSnapshotInfo )
        {
            this.Tr( ( EventArgs )new Oy( peakSnapshotInfo ) );
        }

        /// <summary>
        /// Returns null until E has created aae.
        /// </summary>
        public override string TU()
        {
            if( this.aae == null )
                return ( string )null;
            return this.aae.W();
        }

        /// <summary>
        /// Queues the stop as background work through o instead of stopping on the caller's thread.
        /// </summary>
        internal void l( pI lcPtr, Ka reason, string message )
        {
            this.o( "Stopping session", new FI( delegate ( gh ghVar )
            {
                this.H( lcPtr, reason, message, ghVar );
            } ) );
        }

        /// <summary>
        /// Lets handlers of dx set Cancel, and returns true when any of them did.
        /// </summary>
        internal bool x()
        {
            CancelEventArgs e = new CancelEventArgs();
            this.dx( e );
            return e.Cancel;
        }

        /// <summary>
        /// Starts the session. This is only allowed from Op.U and moves the state to Op.T. It
        /// launches every target through XI, then blocks until the state leaves Op.T, the launcher
        /// callback fires, or the timeout expires. A session already started is refused as it
        /// is; any other exception quick-stops the session through b() and is rethrown.
        /// </summary>
        internal void E( TimeSpan timeout, gh launcher )
        {
            if( this.aal != Op.U )
                throw new InvalidOperationException( "Session already started." );
            try
            {
                // Cleared when any launch has kind pq.X. In that case E skips the connection wait
                // entirely.
                bool waitForConnection = true;
                this.R( Op.T );
                XN singleTarget = ( XN )null;
                // Picks the one target of kind pq.T or pq.k. A second such target resets the
                // choice to null, so singleTarget is set only when exactly one exists.
                foreach( XN target in base.y )
                {
                    if( target.X == pq.T || target.X == pq.k )
                    {
                        if( singleTarget == null )
                            singleTarget = target;
                        else
                        {
                            singleTarget = ( XN )null;
                            break;
                        }
                    }
                }
                // aav is the monitor on which the single target's process id in aaw is published.
                if( singleTarget != null )
                    this.aav = new object();
                this.aae = new JK( new Jy( this.P ) );
                this.aae.b();
                List<XI> xiList = new List<XI>();
                // The single target is launched first so that its XI is the first entry in xiList.
                if( singleTarget != null )
                {
                    XI xi = XI.U( this, singleTarget, this.aae.W() );
                    xi.w( launcher );
                    xiList.Add( xi );
                }
                foreach( XN target in base.y )
                {
                    if( (object)target != (object)singleTarget )
                    {
                        XI xi = XI.U( this, target, this.aae.W() );
                        xi.w( launcher );
                        xiList.Add( xi );
                    }
                }
                bool singleTargetReported = false;
                foreach( XI xi in xiList )
                {
                    ProcessInfo processInfo = ( ProcessInfo )null;
                    try
                    {
                        if( xi.i().X == pq.X )
                            waitForConnection = false;
                        // processInfo stays null if l throws.
                        processInfo = this.l( xi, launcher );
                    }
                    finally
                    {
                        // Runs once, for the first XI, which is the single target's. aaw gets its
                        // process id, or -1 when the launch failed, and waiters on aav are woken
                        // even while an exception propagates.
                        if( singleTarget != null && !singleTargetReported )
                        {
                            singleTargetReported = true;
                            lock( this.aav )
                            {
                                this.aaw = processInfo != null ? processInfo.k_ : -1;
                                Monitor.PulseAll( this.aav );
                            }
                        }
                    }
                }
                bool launches = false;
                // The callback registered with the launcher sets launches under the v() monitor
                // and pulses it, which ends the wait loop below.
                launcher.P( new gB( () =>
                {
                    lock (this.v())
                    {
                        launches = true;
                        Monitor.PulseAll( this.v() );
                    }
                } ) );
                DateTime utcNow = DateTime.UtcNow;
                // An infinite timeout (-1 ms), or one too long for an int millisecond count, means
                // waiting without limit. For example, a 30 s timeout gives hasTimeout true, and
                // after 12 s the remaining delta is 18 s.
                bool hasTimeout = timeout != TimeSpan.FromMilliseconds( -1.0 ) && timeout.TotalMilliseconds < (double)int.MaxValue;
                bool logWaitingForConnect = false;
                OD[] odList = this.c();
                // Loops while the state is still Op.T and the callback has not fired. A pulse from
                // R(Op) or from the callback rechecks both, and the waiting message is reported
                // only once.
                while( waitForConnection )
                {
                    lock( this.v() )
                    {
                        TimeSpan delta = hasTimeout ? timeout - ( DateTime.UtcNow - utcNow ) : TimeSpan.MaxValue;
                        if( this.aal == Op.T && !launches )
                        {
                            if( !logWaitingForConnect )
                            {
                                logWaitingForConnect = true;
                                string msg = JC.b( odList );
                                if( !string.IsNullOrEmpty( msg ) )
                                    launcher.l( msg, true );
                            }
                            // An expired timeout throws, and the catch below turns that into a
                            // quick stop.
                            if( delta < TimeSpan.Zero )
                                throw new TimeoutException();
                            if( hasTimeout )
                                Monitor.Wait( this.v(), delta );
                            else
                                Monitor.Wait( this.v() );
                        }
                        else
                            break;
                    }
                }
                launcher.a();
            }
            catch
            {
                // Any failure in the launch or the wait quick-stops the session before it is
                // rethrown. The "already started" check sits outside this try, so that case leaves
                // the session untouched.
                this.b();
                throw;
            }
        }

        private OD[] c()
        {
            OD[] odArray;
            lock (this.I)
                odArray = this.I.ToArray();
            return odArray;
        }

        /// <summary>
        /// Each state change raises Ts, then runs n() and qU(), which switches Kv on or off.
        /// </summary>
        internal void K( Op baf )
        {
            this.Ts( new Kz( baf ) );
            this.n();
            this.qU();
        }

        /// <summary>
        /// A process reporting Op.K moves the whole session to Op.K, and only from Op.T; every
        /// other combination is ignored.
        /// </summary>
        internal void R( pI lcPtr, Op state )
        {
            if( state == Op.K && this.aal == Op.T )
                this.R( Op.K );
        }

        protected virtual void i()
        {
        }

        protected virtual void TD()
        {
            this.Bo().YP();
        }

        protected virtual void r( qX tActions, gh launcher )
        {
            this.Bo().A( tActions, launcher );
        }

        protected virtual void Y( WC options, WC oldOptions, gh launcher )
        {
            this.Bo().j( options, oldOptions, launcher );
        }

        protected virtual void Tw( gh launcher )
        {
        }

        /// <summary>
        /// Collects only when some process's pI reports Vn() while its an_ is set and am_ is false.
        /// If none qualifies, it returns at once and raises nothing. Otherwise each process with
        /// an_ set and am_ false goes through K(jf, false, launcher), followed by launcher.R() and
        /// i.
        /// </summary>
        internal void i( bool deferRequired, ICollection<JF> lcPtrs, gh launcher )
        {
            bool collecting = false;
            try
            {
                bool hasPending = false;
                foreach (JF jfVar in lcPtrs)
                {
                    pI pIVar = this.p( jfVar );
                    if (pIVar.Vn() && jfVar.an_ != null && !jfVar.am_)
                        hasPending = true;
                }
                JF primaryProcess = (JF)null;
                if (!hasPending)
                    return;
                collecting = true;
                this.a();
                this.i();
                object threadCookie = this.q();
                foreach (JF jfVar in lcPtrs)
                {
                    if ((object)jfVar != (object)primaryProcess && jfVar.an_ != null && !jfVar.am_)
                        this.K(jfVar, false, launcher);
                }
                if (primaryProcess == null || !this.K(primaryProcess, true, launcher))
                {
                    launcher.R();
                    this.i(threadCookie, launcher);
                }
            }
            finally
            {
                // Once collection has begun, Tw, the Tr event and uO run even if a step above
                // threw.
                if (collecting)
                {
                    this.Tw( launcher );
                    this.Tr( EventArgs.Empty );
                    this.uO();
                }
            }
        }

        internal virtual bool TI()
        {
            return true;
        }

        /// <summary>
        /// Changes the state only when it differs, raising K(Op) inside the x() lock. The v() pulse
        /// follows after that lock is released and wakes the wait loop in E. Setting the current
        /// state again does nothing.
        /// </summary>
        private void R( Op bai )
        {
            bool flag = false;
            using (Eg egVar = base.x())
            {
                if( this.aal != bai )
                {
                    this.aal = bai;
                    this.K( this.aal );
                    flag = true;
                }
            }
            if( !flag )
                return;
            lock( this.v() )
                Monitor.PulseAll( this.v() );
        }

        /// <summary>
        /// Runs from the timer callback y and aborts unless the session is Op.K and the timer aad
        /// still exists. The timer is then disposed and cleared under x(). Only the caller that
        /// actually disposed it queues the auto-collect, so two overlapping callbacks produce one
        /// collection.
        /// </summary>
        private void R()
        {
            zw.o( "autoCollect_Callback enter" );
            using (Eg egVar = this.J())
            {
                if (((Jh)this).U != Op.K || this.aad == null)
                {
                    zw.o("Session no longer running, aborting auto collect.");
                    return;
                }
            }
            bool flag = false;
            using (Eg egVar = base.x())
            {
                zw.o( "Disposing autocollect timer." );
                if( this.aad != null )
                {
                    flag = true;
                    this.aad.Dispose();
                }
                this.aad = null;
            }
            if( flag )
            {
                zw.o( "Preparing autocollect." );
                this.o( "Auto-collecting snapshot", new FI( this.Tp ) );
            }
            zw.o( "autoCollect_Callback leave" );
        }

        /// <summary>
        /// Queues an Fh operation that reports sa as its status and runs fiSrc inside the scope
        /// from db, which is disposed when fiSrc returns or throws.
        /// </summary>
        internal void o( string sa, FI fiSrc )
        {
            this.l( new Fh( delegate ( FR frVar )
            {
                gh ghVar = frVar.l.i;
                ghVar.e( sa, CT.l, false );
                using (hS hsVar = this.db( frVar ))
                {
                    fiSrc( ghVar );
                }
            } ) );
        }

        /// <summary>
        /// Rebuilds aah for the current aag. The previous copy in M and its folder aan are deleted
        /// first, and aah is reset to empty. Empty is also the result when aag is null or its kind
        /// matches no case.
        /// </summary>
        private void z()
        {
            if( !string.IsNullOrEmpty( this.M ) )
            {
                FK.W( this.M );
                this.M = ( string )null;
            }
            if( !string.IsNullOrEmpty(this.aan) )
            {
                FK.u( this.aan );
                this.aan = ( string )null;
            }
            this.aah = string.Empty;
            if( this.aag == null )
                return;
            switch( this.aag.x )
            {
                case Nv.i:
                    // For Nv.i the folder comes from NT.b applied to aag.X.
                    this.aah = NT.b( this.aag.X );
                    break;
                case Nv.A:
                    // For Nv.A the file at aag.S is copied into a new folder from FK.i(), and aah
                    // points to that folder only after the copy has succeeded.
                    string dacPath = this.aag.S;
                    if( !string.IsNullOrEmpty( dacPath ) )
                    {
                        try
                        {
                            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo( dacPath );
                            bool isAMD64 = yT.p( dacPath );
                            this.aan = FK.i();
                            string fileName;
                            // Unless aap supplies a name, the name repeats the architecture from
                            // yT.p and adds the file's four version parts. For example, an x86
                            // file with version 4.0.30319.1 gives
                            // mscordacwks_x86_x86_4.0.30319.1.dll.
                            if( string.IsNullOrEmpty( this.aap ) )
                                fileName = string.Format( (IFormatProvider)CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", new object[5]
              {
                (object) ( isAMD64 ? "AMD64" : "x86" ),
                (object) versionInfo.FileMajorPart,
                (object) versionInfo.FileMinorPart,
                (object) versionInfo.FileBuildPart,
                (object) versionInfo.FilePrivatePart
                              } );
                            else
                                fileName = this.aap;
                            this.M = Path.Combine( this.aan, fileName );
                            FK.a( this.M );
                            File.Copy( dacPath, this.M, true );
                            this.aah = this.aan;
                        }
                        catch( Exception ex )
                        {
                            // Exceptions that gM.b selects are rethrown. Others are logged, and
                            // aah stays empty.
                            if( gM.b( ex ) )
                                throw;
                            else
                                JC.zw.j( "Failed to retrieve MsCorDacFolder form specific file.", ex );
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// aao remembers whether the session counted as active (Op.T or Op.K) at the last check.
        /// Kv.a runs on the change to active and Kv.J on the change back, so repeated calls in the
        /// same state do nothing.
        /// </summary>
        private void qU()
        {
            bool flag;
            using (Eg egVar = base.x())
            {
                flag = ((Jh)this).U == Op.T || ((Jh)this).U == Op.K;
                if (flag != this.aao)
                {
                    if (flag)
                        Kv.a();
                    else
                        Kv.J();
                    this.aao = flag;
                }
            }
        }

        private void y( object state )
        {
            this.R();
        }

        internal NE qq()
        {
            return this.aax;
        }

        internal void Th( NE value )
        {
            this.aax = value;
        }

        private void Td( gh launcher )
        {
            launcher.e( "Collecting peak snapshot", CT.l, false );
            // Covers every process that Ig() returns at the time the work runs.
            this.i( true, ( ICollection<JF> )this.Ig(), launcher );
        }

        private bool Tl( gh launcher )
        {
            launcher.e( "Stopping session", CT.l, false );
            // Ka.B is the reason that K(Ka, string) words as a stop by the user.
            this.g( true, Ka.B, null, launcher );
            return true;
        }

        private void Q( object sender, EventArgs e )
        {
            this.aak = true;
        }

        private void Tp( gh ghVar )
        {
            this.W( ghVar );
        }
    }
}
