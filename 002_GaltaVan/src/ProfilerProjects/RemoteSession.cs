/*
 * A session subclass that reports no live update support and instead batches data items, added
 * through OnDataAdded, into sync upload data handed to S.v. Lifecycle overrides store values from
 * ha() in fields and call NotifySessionSyncThread. A flush, or a state update while y equals hZ.i,
 * consumes the pending items; the other triggers send upload data without newly generated content.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Profiler.Remote;

namespace ProfilerProjects {

    internal sealed class RemoteSession : sl
    {
        /// <summary>
        /// Pending items; swapped out under the hp() lock when a batch is consumed, so later
        /// additions go to the next batch.
        /// </summary>
        private List<EK> sessionParameters = new List<EK>();
        private SessionSyncStreamsInfo accumSessionBlob;
        private int offset;
        /// <summary>
        /// Set under the lock and cleared in finally; a second call while it is set throws
        /// InvalidOperationException.
        /// </summary>
        private bool generatingSyncEvents;

        internal override bool SupportsLiveUpdates()
        {
            return false;
        }

        internal override void OnSessionStopping()
        {
            base.OnSessionStopping();
            this.S.o(this.p.D);
        }

        private void NotifySessionSyncThread(bool lastThread)
        {
            List<EK> sessionParameterCopy;

            lock (this.hp())
            {
                if (this.generatingSyncEvents)
                    throw new InvalidOperationException("Session sync upload data is already being generated.");
                this.generatingSyncEvents = true;
                // Without lastThread the copy is the live list reference and the items stay
                // pending for a later call.
                sessionParameterCopy = this.sessionParameters;
                if (lastThread)
                    this.sessionParameters = new List<EK>();
            }

            try
            {
                SessionSyncStreamsInfo syncData = null;
                KO snapshot = null;

                if (lastThread)
                {
                    Rv generationResult = G(sessionParameterCopy, this.y == hZ.i, xM.M);

                    syncData = generationResult.M;
                    snapshot = generationResult.aax;
                }


                int peakOffset;
                SessionSyncData upload;

                lock (this.hp())
                {
                    peakOffset = this.YR();
                    // Read and merge happen under the same lock as the swap; accumSessionBlob
                    // keeps the merged result that GetSyncData reads later.
                    upload = v(syncData, peakOffset, this.offset);
                    if (syncData != null)
                        this.accumSessionBlob = this.accumSessionBlob == null ? syncData : this.accumSessionBlob.Merge(syncData);
                }
                this.S.v(new xv(upload, snapshot, null));

         
                // Advanced only after S.v returns, so the next upload passes peakOffset as its
                // previous offset; if S.v throws, offset keeps its old value.
                this.offset = peakOffset;
            }
            finally
            {
                this.generatingSyncEvents = false;
            }
        }

        internal SessionSyncData GetSyncData(int offset)
        {
            SessionSyncData result;
            // Uses the caller's offset and accumSessionBlob, leaving this.offset and the pending
            // list untouched.
            using (cs sessionLock = ((sf)this).Yw())
            {
                result = v(this.accumSessionBlob, this.YR(), offset);
            }
            return result;
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnResume()
        {
        }

        protected override void OnDataAdded(EK obj, xM generationType)
        {
            // Added under the same lock that the swap in NotifySessionSyncThread holds.
            lock (this.hp())
            {
                this.sessionParameters.Add(obj);
            }
        }

        protected override void OnDataChanged(Os oldSessionBlob, Os newSessionBlob, xM generationType)
        {
        }

        protected override void OnDataFlushed(xM generationType)
        {
            this.NotifySessionSyncThread(true);
        }

        internal override void OnStateUpdated(hc e)
        {
            this.P = this.ha();
            base.OnStateUpdated(e);
            // A batch is consumed here only when y equals hZ.i.
            this.NotifySessionSyncThread(this.y == hZ.i);
        }

        protected override void OnStopped(EventArgs e)
        {
            this.s = this.ha();
            base.OnStopped(e);
            this.NotifySessionSyncThread(false);
        }

        internal override void OnStarted()
        {
            // ha() is read once so P and i get the same value.
            int peakCount = this.ha();
            this.P = peakCount;
            this.i = peakCount;
            base.OnStarted();
            this.NotifySessionSyncThread(false);
        }

        internal override void OnPaused()
        {
            int peakCount = this.ha();
            this.c = peakCount;
            this.x = peakCount;
            base.OnPaused();
        }

        /// <summary>
        /// Only refreshes i; no sync data is sent.
        /// </summary>
        internal override void OnProgress()
        {
            this.i = this.ha();
        }
    }
}
