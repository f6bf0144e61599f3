/*
 * Runs a profiling run across per-process sessions kept in vd. Public entry points wrap their work
 * in tasks built by O or l. Each of these takes a scope from oB and a guard before the task
 * exists, then calls t on every session and runs the work inside the task. Snapshot and peak
 * collection look up each Ve item's session through FindSession, call XD before the work and o
 * after it, and record results per process in k under the xH lock. SetStopReason turns a DH reason
 * into the text that XV returns. UpdateDacFolder rebuilds the folder that l() returns whenever a
 * sets a new xB value.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Collections;
using GaltaVan.Profiler;
using System.ComponentModel;
using System.Threading;

using LogSource = J.rw.xZ;
using System.Diagnostics;
using System.Globalization;
using GaltaVan.Diagnostics;
using System.IO;

namespace J {
	internal class VF : VO {
		public override CA XP() {
			return this.l(new Cs(this.CollectPeak));
		}

		/// <summary>
		/// The task result is the snapshot id returned by i. lO runs inside the task, after every
		/// session has had t and before xx supplies the items.
		/// </summary>
		public override CB<int> T(string name, xs kind) {
			return this.O< int >(
				delegate(rM progress) {
					progress.f("Collecting snapshot", BB.W, false);
					this.lO();
					return this.i(name, kind, this.xx(), progress);
				});
		}

		public override CA Q(TimeSpan duration) {
			return this.l(
				delegate(rM progress) {
					progress.f("Starting session", BB.W, false);
					this.s(duration, progress);
				});
		}

		/// <summary>
		/// The scope and guard are taken on the calling thread. The task calls guard.v first and
		/// disposes the scope in finally, so the scope is released even when action throws.
		/// </summary>
		internal CB<TResult> O< TResult>(CM< TResult> action) {
			YM scope = this.oB();
			var guard = this.ov();
			guard.q();
			return CA.K< TResult>(
				delegate(rM progress) {
					guard.v();
					try {
						foreach (sw session in this.vd) {
							session.t();
						}
						return action(progress);
					} finally {
						scope.Dispose();
					}
				});
		}

		/// <summary>
		/// Does the same setup as O, but for work with no result, so it builds the task through
		/// CA.q instead of CA.K.
		/// </summary>
		internal CA l(Cs action) {
			YM scope = this.oB();
			var guard = this.ov();
			guard.q();
			return CA.q(
				delegate(rM progress) {
					guard.v();
					try {
						foreach (sw session in this.vd) {
							session.t();
						}
						action(progress);
					} finally {
						scope.Dispose();
					}
				});
		}

		private CA StartTask(CF task) {
			return CA.m(task);
		}

		public override CA XC() {
			return this.O< bool>(this.StopSession);
		}

		private object CaptureState() {
			return null;
		}

		private void RestoreState(object state, rM progress) {}

		public override xB XR() {
			return this.ul;
		}
		
		/// <summary>
		/// The check is by reference. Assigning the same object again does nothing, so
		/// UpdateDacFolder runs only on a real change, including a change to or from null.
		/// </summary>
		public override void a(xB value) {
			if(!object.ReferenceEquals(this.ul, value)) {
				this.ul = value;
				this.UpdateDacFolder();
			}
		}
	
		/// <summary>
		/// TryGetValue leaves result false when processId has no entry, so unknown processes read
		/// as false. CollectSnapshot writes each entry as kind == xs.w.
		/// </summary>
		public override bool L(int processId) {
			bool result;
			lock(this.xH()) {
				this.k.TryGetValue(processId, out result);
				return result;
			}
		}
		
		/// <summary>
		/// Returns true as soon as one item has peak info in ad_ with ac_ unset.
		/// CollectPeakSnapshots uses the same test to decide whether any peak work is pending.
		/// </summary>
		public override bool Xk() {
			lock(this.xH()) {
				foreach(Ve v in this.xx()) {
					if(v.ad_ != null && !v.ac_) {
						return true	;
					}
				}
			}
			return false;
		}
		
		public override bool Xh() {
			return false;
		}

		/// <summary>
		/// Keeps the peak info with the largest b. The comparison is strict, so on a tie the first
		/// item met wins. Returns null when no item has peak info.
		/// </summary>
		public override PeakSnapshotInfo XT() {
			lock(this.xH()) {
				PeakSnapshotInfo r = null;
				foreach(Ve v in this.xx()) {
					PeakSnapshotInfo psi = v.ad_;
					if(psi != null) {
						if(r == null || psi.b > r.b) {
							r = psi;
						}
					}
				}
				return r;
			}
		}

		public override ProcessInfo M(VP process) {
			lock(this.xH()) {
				sw session = this.FindSession(process);
				return (session != null) ? session.p() : null;
			}
		}

		public override ii XW() {
			return this.uv;
		}
		
		public override string XV() {
			return this.ve;
		}
		
		public override DH XS() {
			return this.vf;
		}
		
		internal string l() {
			return this.um;
		}
		
		internal string p() {
			return this.ul != null ? this.ul.B : string.Empty;
		}
		
		/// <summary>
		/// Removes the entry only while n equals ii.K; in any other state the call does nothing.
		/// </summary>
		public override void h(int processId) {
			lock(this.xH()) {
				if(this.n == ii.K) {
					this.k.Remove(processId);
				}
			}
		}
		
		public override void Xb() {
			using(YM y = this.oB()) {
				this.QuickStop();
			}
		}

		/// <summary>
		/// Calls t on every session before calling L with reason DH.g and rM.h_ as progress. Xb
		/// holds an oB scope around this call.
		/// </summary>
		private void QuickStop() {
			using(rH.yy scope = rH.N(log, "QuickStop")) {
				foreach(sw session in this.vd) {
					session.t();
				}
				this.L(true, DH.g, null, rM.h_);
			}
		}
		
		/// <summary>
		/// Clears each item with L(null) under the lock, then calls Sl on each session outside the
		/// lock.
		/// </summary>
		public override void XQ() {
			lock(this.xH()) {
				foreach(Ve item in this.xx()) {
					item.L(null);
				}
			}
			foreach(sw session in this.vd) {
				session.Sl();
			}
		}
		
		public override void D(Ve item) {
			sw session = this.FindSession(item);
			if(session == null) {
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			}
			session.Sm();
		}
		
		/// <summary>
		/// Sets vf and, for each listed reason, ve. For DH.k the message is quoted in the text:
		/// "disk full" gives ...with the error: "disk full". A reason that is not listed leaves ve
		/// unchanged.
		/// </summary>
		private void SetStopReason(DH reason, string message) {
			this.vf = reason;
			switch (reason) {
				case DH.f:
					this.ve = "The profiled process has been terminated.";
					break;
				case DH.J:
					this.ve = "The connection to the profiled process was lost and profiling ended.";
					break;
				case DH.W:
					this.ve = "Startup of the profiler was cancelled.";
					break;
				case DH.q:
					this.ve = "Profiling session stopped due to an out-of-memory condition.";
					break;
				case DH.k:
					this.ve = string.Format("The profiling session was stopped unexpectedly, with the error: \"{0}\".", message);
					break;
				case DH.L:
					this.ve = "The profiling session was automatically stopped.";
					break;
				case DH.O:
					this.ve = "The profiling session was stopped by the user.";
					break;
				default:
					break;
			}
		}
		
		/// <summary>
		/// Interlocked keeps ids unique across threads. Starting from 0, the first id is 1.
		/// </summary>
		internal int I() {
			return Interlocked.Increment(ref this.uy);
		}
		
		/// <summary>
		/// q runs before the try, so if it throws, j, LG and xZ are skipped. Inside, the id is
		/// taken first, and uo grows for every kind except xs.w. The xM snapshot is registered with
		/// ah_.Lv before any item is collected. The finally block runs j, LG and xZ whether
		/// collection succeeds or fails.
		/// </summary>
		internal int i(string name, xs kind, ICollection< Ve> sessions, rM progress) {
			this.q();
			
			int snapshotId;
			try {
				snapshotId = this.I();

				this.B();
				if(kind != xs.w) {
					this.uo++;
				}

				string snapshotName = this.w(name, kind);
				xM snapshot = new xM(this.ah_, snapshotId, snapshotName, kind);
				this.ah_.Lv(snapshot);

				Ve lastSession = null;
				foreach(Ve v in sessions) {
					if(!object.ReferenceEquals(v, lastSession)) {
						this.CollectSnapshot(v, snapshot, kind, false, progress);
					}
				}
				if(lastSession != null) {
					this.CollectSnapshot(lastSession, snapshot, kind, true, progress);
				}
				
				return snapshotId;
			} catch {
				throw;
			} finally {
				this.j(progress);
				this.LG();
				this.xZ();
			}
		}

		/// <summary>
		/// Returns null with no side effects unless the item's session exists and its u() is ii.K.
		/// When r() is TZ.r, kind becomes xs.Q, and that value then also decides the k entry. The
		/// finally block undoes A.x with A.s, calls SH and hands collected and comparison to o.
		/// </summary>
		private ig CollectSnapshot(Ve item, xM snapshot, xs kind, bool compare, rM progress) {
			sw session = this.FindSession(item);
			if(session != null && session.u() == ii.K) {
				this.XD();
				session.t(progress);
				
				xC collected = null;
				xC comparison = null;
				try {
					if(base.A != null) {
						base.A.x(session.p().a_);
					}

					log.X("Collecting snapshot");

					log.X("Preparing tables");
					// The previous data is read before c replaces it, so ResolveComparison can
					// reuse it if it still matches.
					xC previous = session.c();
					if(session.r() == TZ.r) {
						kind = xs.Q;
					}
					ig result = session.c(progress, snapshot, kind);
					result.A().v();
					

					this.W(result, progress);
					lock(this.xH()) {
						this.k[session.p().a_] = kind == xs.w;
					}

					if(compare) {
						collected = result.t();
						comparison = this.ResolveComparison(collected, previous, progress);
					}
					return result;
				} finally {
					if(base.A != null) {
						base.A.s();
					}
					session.SH();
					this.o(collected, comparison, progress);
				}
			} else {
				return null;
			}
		}

		/// <summary>
		/// Sessions are keyed by the N() value of the process. A null result means that process has
		/// no session.
		/// </summary>
		private sw FindSession(Ve item) {
			sw session = this.vd.s(item.U.N());
			return session;
		}

		private sw FindSession(VP process) {
			sw session = this.vd.s(process.N());
			return session;
		}

		internal void t() {
			this.ON(EventArgs.Empty);
		}
		
		internal void N() {
			this.OE(EventArgs.Empty);
		}

		/// <summary>
		/// Disposes each session, then swaps in an empty vd before the base cleanup, so later
		/// lookups find no sessions.
		/// </summary>
		internal override void Xo() {
			foreach(sw session in this.vd) {
				if(session != null) {
					session.Dispose();
				}
			}
			this.vd = new eF<sw>(false);
			base.Xo();
		}
		
		internal void t(PeakSnapshotInfo info) {
			this.Ot(new iQ(info));
		}

		/// <summary>
		/// Blocks the caller until base.l signals done. When base.l is null, nothing is handed off
		/// and the call returns at once.
		/// </summary>
		internal override void F(CA task) {
			if(base.l != null) {
				using(ManualResetEvent done = new ManualResetEvent(false)) {
					base.l.a(task, done);
					done.WaitOne();
				}
			}
		}
		
		public override string XU() {
			if(this.G == null) {
				return null;
			}
			return this.G.N();
		}
		
		/// <summary>
		/// Runs W for the session in a background task titled "Stopping session"; the caller does
		/// not wait for it.
		/// </summary>
		internal void c(sw session, DH reason, string message) {
			this.l("Stopping session",
				delegate(rM progress) {
					this.W(session, reason, message, progress);
				});
		}

		internal bool E() {
			CancelEventArgs cea = new CancelEventArgs();
			this.Oz(cea);
			return cea.Cancel;
		}

		/// <summary>
		/// The entry goes into ut before the launch starts. On success abq receives the result; on
		/// failure the entry is removed before rethrowing. Either way PulseAll wakes the threads
		/// waiting on ut.
		/// </summary>
		private ProcessInfo LaunchProcess(sx startInfo, rM progress) {
			Tg launcher = Tg.i(this, startInfo, this.G.N());
			launcher.K(base.A);
			iD entry = new iD(startInfo, launcher);
			lock(ut) {
				ut.Add(entry);
			}

			ProcessInfo r;
			try {
				ProcessInfo info = launcher.N(progress);
				lock(ut) {
					entry.abq = info;
					Monitor.PulseAll(ut);
				}
				r = info;
			} catch(System.Exception) {
				lock(ut) {
					ut.Remove(entry);
					Monitor.PulseAll(ut);
				}
				throw;
			}

			return r;
		}

		internal void N(ii state) {
			this.y(new Dw(state));
			this.z();
			this.UpdateRunningState();
		}
		
		internal void A(sw session, ii state) {
			// Moves to ii.K only when the reported state is ii.K and the current state is ii.s.
			if(state == ii.K && this.uv == ii.s) {
				this.SetState(ii.K);
			}
		}
						
		protected virtual void q() {}
		protected virtual void XD() { this.@or().ea(); }
		protected virtual void W(ig b, rM e) { this.@or().F(b, e); }
		protected virtual void o(xC b, xC e, rM aa) { this.@or().R(b, e, aa); }
		protected virtual void j(rM b) {}
				
		/// <summary>
		/// Returns false outside ii.s and ii.K. With vg set, it waits under the vg lock until vh is
		/// nonzero, rechecking after each wake. It then returns true when MC.U is Mu.B or vh equals
		/// expectedCount; for example, expectedCount 2 with vh 2 gives true. Without vg, it returns
		/// true when MC.U is Mu.B or vd is empty.
		/// </summary>
		private bool AreProcessesStarted(int expectedCount) {
			if(this.uv == ii.s || this.uv == ii.K) {
				if(this.vg != null) {
					lock(this.vg) {
						while(this.vh == 0) {
							Monitor.Wait(this.vg);
						}
					}
					return Mu.B == this.MC.U || expectedCount == this.vh;
				} else {
					return Mu.B == this.MC.U || this.vd.Count == 0;
				}
			} else {
				return false;
			}
		}

		/// <summary>
		/// If no item has a session where Sw() is true plus pending peak info, the method returns
		/// before q. In that case started stays false, so j and xZ are skipped. Otherwise each item
		/// with ad_ set and ac_ unset is collected without comparison.
		/// </summary>
		private void CollectPeakSnapshots(bool peak, ICollection< Ve> sessions, rM progress) {
			bool started = false;
			
			try {
				bool hasPeak = false;
				foreach(Ve v in sessions) {
					sw collected = this.FindSession(v);
					if(collected != null && collected.Sw() && v.ad_ != null && !v.ac_) {
						hasPeak = true;
					}
				}
				if(!hasPeak) {
					return;
				}
				
				started = true;
				q();
				
				object state = this.CaptureState();
				
				Ve s = null;
				foreach(Ve v in sessions) {
					if(!object.ReferenceEquals(v, s)) {
						if(v.ad_ != null && !v.ac_) {
							this.CollectPeakSnapshot(v, false, progress);
						}
					}
				}
				
				bool wasCollected = false;
				if(s != null) {
					wasCollected = this.CollectPeakSnapshot(s, true, progress);
				}
				
				if(!wasCollected) {
					this.RestoreState(state, progress);
				}
			} finally {
				if(started) {
					j(progress);
					this.xZ();
				}
			}
		}

		/// <summary>
		/// Returns false at once when the item has no session. Otherwise the snapshot from g is
		/// registered and passed to W only if it is non-null and ac_ is still unset. The finally
		/// block always calls o, and the result is true only when compare is set and g returned a
		/// snapshot.
		/// </summary>
		private bool CollectPeakSnapshot(Ve item, bool compare, rM progress) {
			ig snapshot = null;
			sw session = this.FindSession(item);
			if(session == null) {
				return false;
			}
			session.t(progress);
			if(base.A != null) {
				base.A.x(session.p().a_);
			}
			bool r = false;
			this.XD();
			try {
				try {
					snapshot = item.g();
					if(snapshot != null && !item.ac_) {

						item.r();
						xC data = snapshot.t();
						this.ah_.Lv(data.r());
						this.W(snapshot, progress);
						session.SV();
					}
				} catch {
					throw;
				}
			} finally {
				if(base.A != null) {
					base.A.s();
				}
				
				session.SH();

				if(compare && snapshot != null) {
					this.o(snapshot.t(), null, progress);
					r = true;
				} else {
					this.o(null, null, progress);
				}
			}
			return r;
		}
		
		internal virtual bool Xy() {
			return true;
		}
		
		/// <summary>
		/// Does nothing when the state is unchanged. Otherwise it stores the new state, raises the
		/// change through N and wakes every thread waiting on the xH lock.
		/// </summary>
		private void SetState(ii state) {
			lock(this.xH()) {
				if(this.uv != state) {
					this.uv = state;
					this.N(this.uv);
					Monitor.PulseAll(this.xH());
				}
			}
		}
		
		/// <summary>
		/// The first check quits when n is not ii.K or the timer is gone. The second lock disposes
		/// uh and clears it. Only the callback that still found a timer starts AutoCollect, so two
		/// callbacks that both pass the first check start it at most once.
		/// </summary>
		private void OnAutoCollect() {
			CF autoCollect = null;
			log.X("autoCollect_Callback enter");
			lock(this.xH()) {
				if(this.n != ii.K || this.uh == null) {
					log.X("Session no longer running, aborting auto collect.");
					return;
				}
			}

			bool w = false;
			lock(this.xH()) {
				log.X("Disposing autocollect timer.");
				if(this.uh != null) {
					w = true;
					this.uh.Dispose();
				}
				this.uh = null;
			}
			if(w) {
				log.X("Preparing autocollect.");
				if(autoCollect == null) {
					autoCollect = new CF(this.AutoCollect);
				}
				this.StartTask(autoCollect);
			}
			log.X("autoCollect_Callback leave");
		}
		
		/// <summary>
		/// Returns null when current is null. If previous already points at the target fb, previous
		/// is reused. If fb is not Tw.X, the target is loaded through xY().b; otherwise xC.d is
		/// returned.
		/// </summary>
		private xC ResolveComparison(xC current, xC previous, rM progress) {
			xC r = null;
			if(current != null) {
				Tw fb = this.ah_.Lj(current.J());
				if(previous != null && object.ReferenceEquals(previous.J(), fb)) {
					r = previous;
				} else if(!object.ReferenceEquals(fb, Tw.X)) {
					r = this.xY().b(this.u(fb.u_), fb, progress);
				} else {
					r = xC.d;
				}
			}
			return r;
		}
		
		/// <summary>
		/// Sets the progress title, then runs action while holding the fc scope for the task.
		/// </summary>
		internal void l(string title, Cs action) {
			this.StartTask(new CF(
				delegate(CA task) {
					rM progress = task.am_.o;
					progress.f(title, BB.W, false);
					using(YM scope = this.fc(task)) {
						action(progress);
					}
				}));
		}
		
		private void UpdateDacFolder() {
			if(!string.IsNullOrEmpty(this.uz)) {
				CC.v(this.uz);
				this.uz = null;
			}
			if(!string.IsNullOrEmpty(this.va)) {
				CC.s(this.va);
				this.va = null;
			}
			
			this.um = string.Empty;
			if(this.ul != null) {
				switch (this.ul.L) {
					case xY.l:
						this.um = xN.G(this.ul.X);
						break;
					case xY.p:
						string dacPath = this.ul.c;
						if(!string.IsNullOrEmpty(dacPath)) {
							try {
								FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(dacPath);

								bool is64Bit = this.uT.K(dacPath);
								this.va = CC.J();
								string s;
								if(string.IsNullOrEmpty(this.vc)) {
									s = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", is64Bit ? "AMD64" : "x86", fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart, fileVersion.FilePrivatePart);
								} else {
									s = this.vc;
								}
								this.uz = Path.Combine(this.va, s);
								CC.A(this.uz);
								File.Copy(dacPath, this.uz, true);
								this.um = this.va;
							} catch(Exception exc) {
								if(rx.X(exc)) {
									throw;
								}
								log.C("Failed to retrieve MsCorDacFolder form specific file.", exc);
								return;
							}
						}
						break;
					default:
						break;
				}
			}
		}
		
		/// <summary>
		/// Calls De.H or De.x only when running (n is ii.s or ii.K) differs from vb, so repeated
		/// calls with no change do nothing.
		/// </summary>
		private void UpdateRunningState() {
			lock(this.xH()) {
				bool isRunning = this.n == ii.s || this.n == ii.K;
				if(isRunning != this.vb) {
					if(isRunning) {
						De.H();
					} else {
						De.x();
					}
					this.vb = isRunning;
				}
			}
		}
		
		private void OnAutoCollectTimer(object state) {
			this.OnAutoCollect();
		}
		
		internal xF lK() {
			return this.vi;
		}
		
		internal void z(xF value) {
			this.vi = value;
		}
		
		private void CollectPeak(rM progress) {
			progress.f("Collecting peak snapshot", BB.W, false);
			this.lO();
			this.CollectPeakSnapshots(true, this.xx(), progress);
		}
		
		/// <summary>
		/// Stops with DH.O, the reason whose text says the user stopped the session. Returns true
		/// as the task result.
		/// </summary>
		private bool StopSession(rM progress) {
			progress.f("Stopping session", BB.W, false);
			this.L(true, DH.O, null, progress);
			return true;
		}

		private void HandleEvent(object sender, EventArgs args) {
			this.uq = true;
		}
		
		private void AutoCollect(CA task) {
			this.v(task.am_.o);
		}

		private static rs stateA = new rs();
		private static LogSource log = rw.H(typeof(VO));
		
		private static rs stateB = new rs();
		
		private static int[] thresholdsA = new int[] { 39, 58, 61, 100 };
		
		private static int[] thresholdsB = new int[] { 40, 60, 0, 100 };
		
		private static rs stateC = new rs();
		
		private static rs stateD = new rs();
		
		private static rs stateE = new rs();
		
		private static rs stateF = new rs();

		static VF() {
		}
		
		private static rs stateG = new rs();
	}
}
