/*
 * Builds per-interval usage figures from trace snapshots. Each Ingest or IngestSamples call
 * appends one time value to the timeline and folds every record into a per-app cR keyed by a meo.
 * It then attaches each app to a WU session keyed by the app's Y().n() and sums xm and xQ into hot
 * and cold totals split by g.Kp. Ingest also extends the kernel series and the cpu data, and, for
 * flagged snapshots, the user series and the disk data. Recalculate repositions those series for a
 * tick window and recomputes the xQ totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Caching.Storage {

    public partial class SampleCache : Wo {
        private MemberLayout actualWMI;
        private Dictionary<meo, cR> Apps;
        private Dictionary<uint, WU> Sessions;
        private Yl samples;
        private Yx kernelsamples;
        private Yx usersamples;
        private WS cpudata;
        private Wf diskdata;
        private Wl diskpertimeslice;
        /// <summary>
        /// RAMO and DKO hold the hot sums of xm and xQ; RAMW and DKW hold the cold sums. Sessions
        /// and diskpertimeslice always count as hot. Recalculate and ResetCounters leave the xm
        /// sums alone.
        /// </summary>
        private int RAMO;
        private int RAMW;
        private int DKO;
        private int DKW;

        public MemberLayout Origin { get { return this.actualWMI; } }
        public override Yl Timeline { get { return this.samples; } }
        public We<int> Indices { get { return this.kernelsamples; } }
        public We<int> Levels { get { return this.usersamples; } }
        public Wl Summary { get { return this.diskpertimeslice; } }
        public WS Items { get { return this.cpudata; } }
        public Wf DiskData { get { return this.diskdata; } }
        /// <summary>
        /// The timeline is sized from maxsamples_plus_one minus one and seeded with 0.0 before any
        /// snapshot arrives. diskpertimeslice is built over the cpu and disk data created just
        /// above.
        /// </summary>
        internal SampleCache(cc a, MemberLayout actualwmi, MetadataResolver htable, int maxsamples_plus_one) : base(a) {
            this.actualWMI = actualwmi;
            this.Apps = new Dictionary<meo, cR>(1000);
            this.Sessions = new Dictionary<uint, WU>();
            this.samples = new Yl(maxsamples_plus_one - 1);
            this.samples.w(0.0);
            this.cpudata = new WS(0);
            this.kernelsamples = new Yx(0);
            this.diskdata = new Wf(0);
            this.usersamples = new Yx(0);
            this.diskpertimeslice = new Wl(actualwmi, cpudata, diskdata);
        }

        /// <summary>
        /// Reads Save's layout in the same order: origin id; then the kernel, user, timeline, cpu
        /// and disk series; then apps (a TypeToken value, a uint and a payload); then sessions (a
        /// uint and a payload). A repeated key makes Dictionary.Add throw.
        /// </summary>
        internal SampleCache(cc a, MetadataReader d, int ver) : base(a) {
            jl g = a.bl_;
            int len;
            int i;
            TypeToken name2;
            uint pid2;
            no name;
            ManagedType auname;
            cR x;
            int z;
            no x0;
            WU x2;
            uint rangeId, worktimeInTicks = d.E();
            actualWMI = g.pL(worktimeInTicks);
            this.kernelsamples = new Yx(d, ver);
            this.usersamples = new Yx(d, ver);
            this.samples = new Yl(d, ver);
            this.cpudata = new WS(d, ver);
            this.diskdata = new Wf(d, ver);
            this.diskpertimeslice = new Wl(actualWMI, cpudata, diskdata);
            len = d.f();
            this.Apps = new Dictionary<meo, cR>(len);
            for (i = 0; i < len; i++) {
                name2 = new TypeToken(d.E());
                pid2 = d.E();
                name = g.u(actualWMI, pid2);
                auname = g.nR(name2);
                x = new cR(name, auname, d, ver);
                Apps.Add(new meo(name2, pid2), x);
                base.g.d(x);
            }
            z = d.f();
            this.Sessions = new Dictionary<uint, WU>(z);
            for (i = 0; i < z; i++) {
                rangeId = d.E();
                x0 = base.g.bl_.u(actualWMI, rangeId);
                x2 = new WU(x0, d, ver);
                Sessions.Add(rangeId, x2);
                base.g.F(x2);
            }
        }
        internal void Save(BinaryWriter cw) {
            cw.Write(actualWMI.a());
            this.kernelsamples.n(cw);
            this.usersamples.n(cw);
            this.samples.n(cw);
            this.cpudata.n(cw);
            this.diskdata.n(cw);
            int num = this.Apps.Count;
            cw.Write(num);
            foreach (KeyValuePair<meo, cR> kv in this.Apps) {
                cw.Write(kv.Key.j.GetValue());
                cw.Write(kv.Key.bui);
                kv.Value.HD(cw);
            }
            int dlcount = this.Sessions.Count;
            cw.Write(dlcount);
            foreach (KeyValuePair<uint, WU> x in this.Sessions) {
                cw.Write(x.Key);
                x.Value.HD(cw);
            }
        }
        /// <summary>
        /// Runs before a snapshot's records are applied. When cpudata is empty (h is 0 and its t
        /// flag is unset), it adds a blank co and records samples.F minus one in kernelsamples.
        /// Disk data is seeded the same way through usersamples, but only for flagged snapshots.
        /// </summary>
        private void _createEntriesAndReturnTcKernelSample(bool shouldbeverboseifpaerenthct) {
            int ntt = samples.F;
            if (this.cpudata.h == 0 && !((xY<WG>)this.cpudata).t) {
                this.cpudata.U(new co());
                kernelsamples.w(ntt - 1);
            }
            if (shouldbeverboseifpaerenthct && diskdata.h == 0 && !((xY<WP>)diskdata).t) {
                diskdata.t(0);
                usersamples.w(ntt - 1);
            }
        }
        internal void Ingest(ie eventTrace2, List<Wv> ao) {


            TimeSpan r = eventTrace2.H;
            double en64 = r.TotalSeconds;
            // The flag bit with value 2 switches on the user series and disk data for this call
            // only.
            bool shouldbeverboseifparenthct = (eventTrace2.x & (im)(2)) != ((im)0);
            _createEntriesAndReturnTcKernelSample(shouldbeverboseifparenthct);
            // stT, ktStP and UsaT are the F values taken before the append. stT is the start given
            // to new apps and sessions. paT is read after the append.
            int stT = samples.F;
            int ktStP = kernelsamples.F;
            int UsaT = usersamples.F;
            samples.w(en64);
            int paT = samples.F;
            for (int i = 0; i < eventTrace2.U.Length; i++) {
                cY ci = eventTrace2.U[i];

                var pid = ci.xD();
                var name2 = ci.xA();
                cR temp;
                // An unseen key creates a cR starting at stT. The cR is added to ao and registered
                // through C before the record is applied, so ao receives only apps first seen in
                // this call.
                if (!Apps.TryGetValue(new meo(pid, name2), out temp)) {
                    var UnameCached = g.bl_.nR(pid);
                    var UD = g.bl_.u(actualWMI, name2);
                    temp = new cR(UnameCached, stT, UD);
                    ao.Add(temp);
                    C(temp);
                }
                temp.e<cY>(ref ci);
                temp.q(ref ci, ktStP);
                if (shouldbeverboseifparenthct) {
                    temp.j(ref ci, UsaT);
                }
            }
            // stT is stored in the kernel series, and under the flag in the user series, in the
            // same step that appends the cpu and disk data.
            kernelsamples.w(stT);
            this.cpudata.U(eventTrace2.bkz);
            if (shouldbeverboseifparenthct) {
                usersamples.w(stT);
                this.diskdata.t(eventTrace2.bkz.r());
            }
            RAMO = RAMW = DKO = DKW = 0;
            // Apps whose H.W is below paT get xp and the Hc/Hv updates with the pre-append counts.
            // Every app is then attached to its session, and its xm and xQ go to the hot or cold
            // sums according to g.Kp.
            foreach (cR monitorApp in this.Apps.Values) {
                if (monitorApp.H.W < paT) {
                    monitorApp.xp();
                    monitorApp.Hc(ktStP);
                    if (shouldbeverboseifparenthct) {
                        monitorApp.Hv(UsaT);
                    }
                }
                no onc = monitorApp.Y();
                WU parent = LookupSession(stT, onc);
                parent.a(monitorApp);
                parent.G(monitorApp);
                if (shouldbeverboseifparenthct) {
                    parent.h(monitorApp);
                }
                if (g.Kp(monitorApp)) {

                    RAMO += monitorApp.xm();
                    DKO += monitorApp.xQ();
                } else {
                    RAMW += monitorApp.xm();
                    DKW += monitorApp.xQ();
                }
            }
            foreach (WU ux in Sessions.Values) {
                ux.a();
                ux.t(ktStP);
                if (shouldbeverboseifparenthct) {
                    ux.M(UsaT);
                }
                RAMO += ux.xm();
                DKO += ux.xQ();

            }

            RAMO += diskpertimeslice.xm();
            DKO += diskpertimeslice.xQ();
        }
        /// <summary>
        /// A lighter variant of Ingest. It appends a time value and applies records but leaves the
        /// kernel and user series and the cpu and disk data untouched. It also passes every
        /// record's xA() to g.Km and adds its xf() to cpuwork.
        /// </summary>
        internal void IngestSamples(iq eventTrace2, List<Wv> ao) {
            TimeSpan r = eventTrace2.b;
            double en64 = r.TotalSeconds;

            int stT = samples.F;
            samples.w(en64);
            int paT = samples.F;
            for (int i = 0; i < eventTrace2.y.Length; i++) {
                ch ci = eventTrace2.y[i];

                var pid = ci.xD();
                var name2 = ci.xA();
                g.Km(name2);
                cR temp;
                if (!Apps.TryGetValue(new meo(pid, name2), out temp)) {
                    var UnameCached = g.bl_.nR(pid);
                    var UD = g.bl_.u(actualWMI, name2);
                    temp = new cR(UnameCached, stT, UD);
                    ao.Add(temp);
                    C(temp);
                }
                temp.e<ch>(ref ci);
                this.cpuwork += ci.xf();
            }
            RAMO = RAMW = DKO = DKW = 0;
            foreach (cR monitorApp in this.Apps.Values) {
                if (monitorApp.H.W < paT) {
                    monitorApp.xp();
                }
                no onc = monitorApp.Y();
                WU parent = LookupSession(stT, onc);
                parent.a(monitorApp);
                if (g.Kp(monitorApp)) {

                    RAMO += monitorApp.xm();
                    DKO += monitorApp.xQ();
                } else {
                    RAMW += monitorApp.xm();
                    DKW += monitorApp.xQ();
                }
            }
            foreach (WU ux in Sessions.Values) {
                ux.a();
                RAMO += ux.xm();
                DKO += ux.xQ();
            }
            RAMO += diskpertimeslice.xm();
            DKO += diskpertimeslice.xQ();
        }
        /// <summary>
        /// Gets or creates the WU under par.n(). A new WU starts at tS and is registered with g.F
        /// once, so apps sharing that id share one session.
        /// </summary>
        private WU LookupSession(int tS, no par) {
            uint id2 = par.n();
            WU obj;
            if (!Sessions.TryGetValue(id2, out obj)) {
                obj = new WU(tS, par);
                Sessions.Add(id2, obj);
                g.F(obj);
            }
            return obj;
        }
        internal int Total() {
            return RAMO;
        }
        internal override int HotSize() {
            return DKO;
        }
        internal int Cold() {
            return RAMW;
        }
        internal override int ColdSize() {
            return DKW;
        }
        /// <summary>
        /// Zeros only the selected xQ total and resets the objects feeding it. Sessions and
        /// diskpertimeslice are reset only on the hot side.
        /// </summary>
        internal override void ResetCounters(bool ht) {

            if (ht) {
                DKO = 0;
            } else {
                DKW = 0;
            }
            if (ht) {
                foreach (WU ux in Sessions.Values) {
                    ux.xR();
                    DKO += ux.xQ();

                }
                diskpertimeslice.xR();
                DKO += diskpertimeslice.xQ();
            }
            foreach (cR monitorApp in this.Apps.Values) {
                if (g.Kp(monitorApp) == ht) {
                    monitorApp.xR();

                    if (ht) {
                        DKO += monitorApp.xQ();
                    } else {
                        DKW += monitorApp.xQ();
                    }
                }
            }
        }

        /// <summary>
        /// The timeline's y is only ever raised, up to startTicks, and never lowered.
        /// </summary>
        internal override void Recalculate(int startTicks, int endTicks) {
            DKO = 0;
            DKW = 0;
            if (startTicks > samples.y) {
                ((xY<double>)samples).y = startTicks;
            }
            // Moves the kernel series' stored start past values below startTicks, saving y at each
            // step. v2 then scans forward to the first value at or above endTicks. For example,
            // values 0, 3, 7, 12 from y 0, with E positive throughout, a start of 5 and an end of
            // 10 give v = 2 and v2 = 3.
            int v = kernelsamples.y;
            while (kernelsamples.E > 0 && kernelsamples[v] < startTicks) {
                v++;
                ((xY<int>)kernelsamples).y = v;
            }
            int v2 = kernelsamples.y;
            while (v2 < kernelsamples.F) {
                if (kernelsamples[v2] >= endTicks) break;
                v2++;
            }
            // The same scan on the user series gives tsv and ts2v.
            int tsv = usersamples.y;
            while (usersamples.E > 0 && usersamples[tsv] < startTicks) {
                tsv++;
                ((xY<int>)usersamples).y = tsv;
            }
            int ts2v = usersamples.y;
            while (ts2v < usersamples.F) {
                if (usersamples[ts2v] >= endTicks) break;
                ts2v++;
            }
            // Hot objects are evaluated at startTicks with the start positions; cold apps are
            // evaluated at endTicks with the end positions.
            this.diskpertimeslice.x(startTicks, v, tsv);
            DKO += this.diskpertimeslice.xQ();
            foreach (WU superx in this.Sessions.Values) {
                superx.x(startTicks, v, tsv);
                DKO += superx.xQ();
            }

            foreach (cR v2x in this.Apps.Values) {
                if (g.Kp(v2x)) {
                    v2x.x(startTicks, v, tsv);
                    DKO += v2x.xQ();
                } else {
                    v2x.x(endTicks, v2, ts2v);
                    DKW += v2x.xQ();
                }
            }
        }
        public ICollection<cR> Entries { get { return this.Apps.Values; } }
    }
}
