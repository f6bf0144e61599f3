/*
 * Keeps Wj entries keyed by a pair of ids and Wn processes keyed by one id, and sums their xQ
 * sizes into a hot total and a cold total. The reading constructor rebuilds both dictionaries from
 * a MetadataReader and registers every object with g. WriteTo emits the same layout: a count and
 * then records, entries first and processes second. g.Kp decides which total each entry feeds.
 */
using System.Collections.Generic;
using System.IO;
namespace Caching.Storage {
    public class ChunkCache : Wo {
        private int clientSide;
        private int serverSide;
        internal ChunkCache(cc a) : base(a) {
            this.entries = new Dictionary<UintPair, Wj>(250);
            Processes = new Dictionary<uint, Wn>();
        }
        internal Dictionary<UintPair, Wj> entries;
        /// <summary>
        /// Reads the layout WriteTo produces: an entry count, then two uints and a Wj payload per
        /// entry, then a process count, then a uint id and a Wn payload per process. The version is
        /// passed on so each object parses its own payload. A repeated key in the stream makes
        /// Dictionary.Add throw.
        /// </summary>
        internal ChunkCache(cc a, MetadataReader d2, int ver) : base(a) {
            jl g = a.bl_;
            int len = d2.f();
            this.entries = new Dictionary<UintPair, Wj>(len);
            for (int x = 0; x < len; x++) {
                uint psid = d2.E();
                uint id2 = d2.E();
                no perfCounter = g.u((MemberLayout)null, id2);
                meh strCounter = g.nK(psid);
                Wj perfProcess = new Wj(perfCounter, strCounter, d2, ver);
                this.entries.Add(new UintPair(psid, id2), perfProcess);
                base.g.d(perfProcess);
            }
            int num = d2.f();
            Processes = new Dictionary<uint, Wn>(num);
            for (int j = 0; j < num; j++) {
                uint id = d2.E();
                no procId = g.u((MemberLayout)null, id);
                Wn process = new Wn(procId, d2, ver);
                Processes.Add(id, process);
                base.g.Kl(process);
            }
        }
        /// <summary>
        /// Gets or creates the Wn under par.n(). A new Wn starts at tS and is registered with g.Kl
        /// only on creation, so repeated calls with one id return the same object.
        /// </summary>
        private Wn _lookLCreateProcessObject(int tS, no par) {
            uint id2 = par.n();
            Wn obj;
            if (!Processes.TryGetValue(id2, out obj)) {
                obj = new Wn(tS, par);
                Processes.Add(id2, obj);
                g.Kl(obj);
            }
            return obj;
        }
        public Dictionary<uint, Wn> Processes { get; private set; }
        /// <summary>
        /// Registers a with g.d, then stores it under (a.k.j(), a.Y().n()). The indexer replaces
        /// any entry already under that key rather than throwing as Add would.
        /// </summary>
        private void _handleSingleVC(Wj a) {

            g.d(a);
            this.entries[new UintPair(a.k.j(), a.Y().n())] = a;
        }
        internal override int HotSize() {
            return this.clientSide;
        }
        internal override int ColdSize() {
            return this.serverSide;
        }
        /// <summary>
        /// Both totals restart from zero. Processes are always evaluated at startTicks and counted
        /// as hot. Each entry is evaluated at startTicks when g.Kp holds and counted as hot;
        /// otherwise it is evaluated at endTicks and counted as cold.
        /// </summary>
        internal override void Recalculate(int startTicks, int endTicks) {
            this.clientSide = 0;
            this.serverSide = 0;
            foreach (Wn z in this.Processes.Values) {
                z.x(startTicks, 0, 0);
                this.clientSide += z.xQ();
            }

            foreach (Wj monitorcounter in this.entries.Values) {
                if (g.Kp(monitorcounter)) {
                    monitorcounter.x(startTicks, 0, 0);
                    this.clientSide += monitorcounter.xQ();
                } else {
                    monitorcounter.x(endTicks, 0, 0);
                    this.serverSide += monitorcounter.xQ();
                }
            }
        }
        /// <summary>
        /// Zeros only the total selected by ht and resets just the objects feeding it, so the other
        /// total keeps its value. Processes are touched only on the hot side.
        /// </summary>
        internal override void ResetCounters(bool ht) {
            if (ht) {
                this.clientSide = 0;
            } else {
                this.serverSide = 0;
            }
            if (ht) {
                foreach (Wn z in this.Processes.Values) {
                    z.xR();
                    this.clientSide += z.xQ();
                }
            }

            foreach (Wj monitorcounter in this.entries.Values) {
                if (g.Kp(monitorcounter) == ht) {
                    monitorcounter.xR();
                    if (ht) {
                        this.clientSide += monitorcounter.xQ();
                    } else {
                        this.serverSide += monitorcounter.xQ();
                    }
                }
            }
        }

        /// <summary>
        /// Counts and keys are written in the order the reading constructor consumes them, so
        /// changing one side alone breaks loading.
        /// </summary>
        internal void WriteTo(BinaryWriter cw) {
            int num = entries.Count;
            cw.Write(num);
            foreach (KeyValuePair<UintPair, Wj> kv in entries) {
                cw.Write(kv.Key.first);
                cw.Write(kv.Key.second);
                kv.Value.HD(cw);
            }
            int num2 = this.Processes.Count;
            cw.Write(num2);
            foreach (KeyValuePair<uint, Wn> kv in this.Processes) {
                cw.Write(kv.Key);
                kv.Value.HD(cw);
            }
        }
    }
}
