/*
 * A session that never autosaves and instead pushes sync data to its Uploader on status updates,
 * data changes, connected-process reports and stop. Items from OnStoppingProcess queue in
 * pendingItems until an upload that collects streams takes them. Each upload covers the range from
 * lastUploadedPosition to the current sync position. The stamp fields record GetSyncStamp for each
 * kind of event.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Profiler.Remote;

namespace App.Profiling {
	internal sealed class SessionSyncUploader : ProfilerSession2 {
		internal override bool ShouldAutosave() {
			return false;
		}

		/// <summary>
		/// The pending list is swapped for a fresh one under the lock, so items arriving during
		/// collection go into the next batch. If Upload throws, lastUploadedPosition is not
		/// advanced and the next upload covers the same range again. isGenerating is cleared in
		/// every case, and a second call made while one is running throws.
		/// </summary>
		private void UploadSyncData(bool collectStreams) {
			List<SyncItem> items;
			lock (this.GetSyncRoot()) {
				if (isGenerating) {
					throw new InvalidOperationException("Session sync upload data is already being generated.");
				}

				isGenerating = true;
				items = collectStreams ? pendingItems : null;
				if (collectStreams) {
					pendingItems = new List<SyncItem>();
				}
			}

			try {
				SessionSyncStreamsInfo streamsInfo = null;
				SessionSyncStreams streams = null;
				if (collectStreams) {
					SyncStateInfo stateInfo = this.CollectSyncState(items, this.CurrentState == global::App.Profiling.SessionState.Stopped, SyncContext.None);
					streamsInfo = stateInfo.StreamsInfo;
					streams = stateInfo.Streams;
				}

				int syncPosition;
				SessionSyncData syncData;
				lock (this.GetSyncRoot()) {
					syncPosition = this.GetSyncPosition();
					syncData = this.BuildSyncData(streamsInfo, syncPosition, lastUploadedPosition);
					if (streamsInfo != null) {
						this.SyncedStreamsInfo = this.SyncedStreamsInfo.Merge(streamsInfo);
					}
				}

				this.Uploader.Upload(new SyncCompletedEventArgs(syncData, streams, null));
				// For example, with last 40 and current position 55, this upload covers 40 to 55,
				// and the next one starts at 55.
				lastUploadedPosition = syncPosition;
			} finally {
				isGenerating = false;
			}
		}

		/// <summary>
		/// Builds data from a caller-chosen start using the already merged stream info, under the
		/// read lock, and leaves lastUploadedPosition untouched.
		/// </summary>
		internal SessionSyncData CreateSyncData(int startPosition) {
			SessionSyncData syncData;
			using (SyncScope scope = this.AcquireReadLock()) {
				syncData = this.BuildSyncData(this.SyncedStreamsInfo, this.GetSyncPosition(), startPosition);
			}

			return syncData;
		}

		protected override void OnSessionStarted() {
			base.OnSessionStarted();
		}

		protected override void OnFinalize() {
		}

		protected override void OnStoppingProcess(SyncItem item, SyncContext context) {
			pendingItems.Add(item);
		}

		protected override void OnSnapshotCompared(SyncDelta first, SyncDelta second, SyncContext context) {
		}

		protected override void OnStopped(SyncContext context) {
			UploadSyncData(true);
		}

		internal override void OnSessionStatusUpdated(SessionStateEventArgs e) {
			statusStamp = this.GetSyncStamp();
			base.OnSessionStatusUpdated(e);
			// Streams are collected only when the session is currently Stopped.
			UploadSyncData(this.CurrentState == global::App.Profiling.SessionState.Stopped);
		}

		protected override void OnSessionDataChanged(EventArgs e) {
			this.DataChangedStamp = this.GetSyncStamp();
			base.OnSessionDataChanged(e);
			UploadSyncData(false);
		}

		internal override void ReportConnectedProcesses() {
			int stamp = this.GetSyncStamp();
			statusStamp = stamp;
			this.SyncMarkerStamp = stamp;
			base.ReportConnectedProcesses();
			UploadSyncData(false);
		}

		internal override void OnSyncPositionReset() {
			// A single stamp is shared, so the position and reset stamps always match.
			int stamp = this.GetSyncStamp();
			this.SyncPositionStamp = stamp;
			this.ResetStamp = stamp;
			base.OnSyncPositionReset();
		}

		internal override void OnSyncMarkerUpdated() {
			this.SyncMarkerStamp = this.GetSyncStamp();
		}

		private List<SyncItem> pendingItems = new List<SyncItem>();
		private bool isGenerating;
		private int lastUploadedPosition;
		private int statusStamp;

		private static readonly Log trace = LogFactory.Create("GaltaVan.Profiler.Remote.Server.RemoteSessionImpl");
	}
}
