/*
 * Takes the sync data chunks that the base class hands to AddSyncDataChunk, builds session sync
 * data from them, and sends it through the session callback. Lifecycle overrides record timestamps
 * and then trigger a send: starting does a full upload only when the session is already stopped,
 * stopping and stopped do not, and a sync request always does. The generate step swaps out the
 * pending chunks under the sync root and refuses to run twice at once, using
 * isGeneratingSessionSyncData. sentSymbolsCount records how far symbols have already been sent.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Profiler.Remote;

namespace App.Remoting.Tcp
{
    internal sealed partial class SessionSyncUploader : SessionSyncBase
    {
        internal override bool ShouldSkipSync()
        {
            return false;
        }

        private void GenerateSessionInfoServiceCommands(bool forceFullUpload)
        {
            List<SyncDataChunk> syncBlocks;
            SessionSyncStreamsInfo symbols;
            SyncFileContext fileRequest;

            lock (this.GetSyncRoot())
            {
                // A second call while one is running throws InvalidOperationException. The flag is
                // cleared in the finally block, so a failed run does not block later ones.
                if (this.isGeneratingSessionSyncData)
                    throw new InvalidOperationException("Session sync upload data is already being generated.");

                this.isGeneratingSessionSyncData = true;
                // The pending list is swapped for a fresh one, so chunks added after this point go
                // to the next run and are not processed twice.
                syncBlocks = this.newSessionBlocks;
                this.newSessionBlocks = new List<SyncDataChunk>();
            }

            try
            {
                symbols = null;
                fileRequest = null;

                if (forceFullUpload)
                {
                    // Merges the taken chunks into upload data; the second argument is true when
                    // the session is stopped.
                    SyncMergeResult loadedSyncData = this.GenerateSessionSyncUploadData(syncBlocks,
                        ((ISessionContext)this).SessionState == ActiveSessionState.Stopped, 
                        SyncRequestContext.Default);
                    symbols = loadedSyncData.SessionSyncStreams;
                    fileRequest = loadedSyncData.FileRequest;
                }

                int syncBlockStart;
                SessionSyncData sessionSyncData;
                lock (this.GetSyncRoot())
                {
                    // The current distinct-symbol count and the last sent count are both passed
                    // in. For example, with sentSymbolsCount 10 and a current count of 15, the
                    // call gets (symbols, 15, 10), and after a successful send sentSymbolsCount
                    // becomes 15. If the callback throws, the count stays at 10 and that range
                    // goes out again on the next run.
                    syncBlockStart = this.GetDistinctSymbolsGeneratedCount();
                    sessionSyncData = this.GenerateSyncData(symbols, syncBlockStart, this.sentSymbolsCount);
                    if (symbols != null)
                    {
                        // Only a full upload yields streams, and only those are merged into the
                        // accumulated snapshotCollection.
                        this.snapshotCollection = this.snapshotCollection.Merge(symbols, Trace);
                    }
                }

                // The callback is made outside the lock, so the sync root is not held during the
                // send.
                this.ProfilerSessionCallback.NewSessionSyncData(new SessionSyncCompletedArgs(sessionSyncData, fileRequest, null));
                this.sentSymbolsCount = syncBlockStart;
            }
            finally
            {
                this.isGeneratingSessionSyncData = false;
            }
        }

        /// <summary>
        /// Builds sync data from the accumulated snapshotCollection under the scope lock, using the
        /// caller's start as the third argument. It does not change sentSymbolsCount.
        /// </summary>
        internal SessionSyncData BuildSessionSyncData(int syncBlockStart)
        {
            SessionSyncData sessionInfo;
            using (SyncLockScope instance = ((IScopeProvider)this).EnterScope())
            {
                sessionInfo = this.GenerateSyncData(this.snapshotCollection, this.GetDistinctSymbolsGeneratedCount(), syncBlockStart);
            }
            return sessionInfo;
        }

        protected override void ResetSessionState()
        {
            base.ResetSessionState();
        }

        protected override void OnSessionStarting()
        { }

        protected override void AddSyncDataChunk(SyncDataChunk syncBlock, SyncRequestContext context)
        {
            this.newSessionBlocks.Add(syncBlock);
        }

        protected override void OnSyncStateChanged(SyncStateInfo oldState, SyncStateInfo newState, SyncRequestContext context)
        { }

        protected override void OnSyncRequested(SyncRequestContext context)
        {
            this.GenerateSessionInfoServiceCommands(true);
        }

        internal override void OnSessionStarted(SessionStartArgs e)
        {
            // The state-change time is taken before the base handler runs.
            this.lastStateChangeTime = this.GetTimestamp();
            base.OnSessionStarted(e);
            // A full upload happens here only if the session is already stopped by the time it
            // starts.
            this.GenerateSessionInfoServiceCommands(((ISessionContext)this).SessionState == ActiveSessionState.Stopped);
        }

        protected override void OnSessionStopping(EventArgs e)
        {
            this.stopRequestedTime = this.GetTimestamp();
            base.OnSessionStopping(e);
            this.GenerateSessionInfoServiceCommands(false);
        }

        internal override void OnSessionStopped()
        {
            int now = this.GetTimestamp();
            this.lastStateChangeTime = now;
            this.pauseTime = now;
            base.OnSessionStopped();
            this.GenerateSessionInfoServiceCommands(false);
        }

        internal override void OnSessionResumed()
        {
            int now = this.GetTimestamp();
            this.resumeTime = now;
            this.lastResumeTime = now;
            base.OnSessionResumed();
        }

        internal override void OnSessionPaused()
        {
            // Only the pause time is recorded; the base handler is not called and nothing is sent.
            this.pauseTime = this.GetTimestamp();
        }

        static SessionSyncUploader()
        {
            Trace = TypeLoader.GetTrace("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
        }
    }
}
