/*
 * Holds the data of one snapshot: object records, instance and type statistics, two root arrays,
 * duplicate sets and several held-size caches. A new snapshot copies the statistics dictionaries
 * of the snapshot before it and takes the next index, so AddInstanceStats and AddTypeStats add
 * onto totals carried forward. The loading constructor instead reads each part from a separate
 * named entry of the stream provider, with each path built by oQ.u from v. CreateInterner must run
 * before statistics are added or read into a dictionary.
 */
namespace MemoryProfiler {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// A snapshot.
    internal sealed partial class MemorySnapshot {
        private TP heapSource;
        private string name;
        private string description;
        private SnapshotFlags flags;
        private TimeSpan elapsedTime;
        private DateTime timestamp;
        private int snapshotIndex;
        private Jw<lll> objectRecords;
        private Dictionary<llJ, rT> instanceStats;
        private hk rootTable;
        private hU staticFieldValues;
        private MZ threadData;
        private lJn[] primaryRoots;
        private lJn[] secondaryRoots;
        private InstanceRecord[][] objectGroups;
        private dZ[] duplicateSets;
        private int objectCount;
        private int objectCountLimit;
        private bool isComplete;
        private Dictionary<by, ZA> heldSizes;
        private Dictionary<InstanceRecord, long> objectSizes;
        private Dictionary<llb, fA> typeStats;
        private JZ<rT> interner;
        
        /// <summary>
        /// Shared placeholder with index 0, the name Empty, empty collections and no heap source.
        /// </summary>
        public static readonly MemorySnapshot EmptySnapshot = new MemorySnapshot();

        private MemorySnapshot() {
            name = "";
            description = "";
            objectRecords = new Jw<lll>();
            rootTable = new hk();
            threadData = new MZ();
            primaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            secondaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            objectGroups = GaltaVan.Internal.Collections.ArrayUtilities<InstanceRecord[]>.Empty;
            duplicateSets = GaltaVan.Internal.Collections.ArrayUtilities<dZ>.Empty;
            heldSizes = new Dictionary<by, ZA>();
            objectSizes = new Dictionary<InstanceRecord, long>();
            instanceStats = new Dictionary<llJ, rT>();
            typeStats = new Dictionary<llb, fA>();
            name = "Empty";
            v = ObjectTable.f;
            staticFieldValues = new hU(false);
        }

        /// <summary>
        /// Starts the snapshot that follows i. The statistics go into new dictionaries, so
        /// additions here leave i's dictionaries unchanged. Without j, the name is built from the
        /// index and the current time in the current culture, for example Snapshot 3 at followed by
        /// the short date and time.
        /// </summary>
        internal MemorySnapshot(TT c, MemorySnapshot i, string j, lln l) {
            name = "";
            description = "";
            objectRecords = new Jw<lll>();
            rootTable = new hk();
            threadData = new MZ();
            primaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            secondaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            objectGroups = GaltaVan.Internal.Collections.ArrayUtilities<InstanceRecord[]>.Empty;
            duplicateSets = GaltaVan.Internal.Collections.ArrayUtilities<dZ>.Empty;
            heldSizes = new Dictionary<by, ZA>();
            objectSizes = new Dictionary<InstanceRecord, long>();
            heapSource = c;
            instanceStats = new Dictionary<llJ, rT>(i.instanceStats);
            typeStats = new Dictionary<llb, fA>(i.typeStats);
            snapshotIndex = i.GetSnapshotIndex() + 1;
            timestamp = DateTime.Now;
            if (j != null && j.Length > 0) {
                name = j;
            } else {
              name = String.Format("Snapshot {0} at {1:d} {2:t}", snapshotIndex, timestamp, timestamp);
            }
            v = new ObjectTable(c, snapshotIndex, name, l);
            staticFieldValues = new hU(c.F);
        }

        /// <summary>
        /// Loads a stored snapshot. Statistics dictionaries passed in are used as they are, not
        /// copied, and null ones are replaced with new empty dictionaries. Duplicates, sizes and
        /// static field values are read only when z is not llV.d.
        /// </summary>
        internal MemorySnapshot(TP c, ObjectTable i, on j, Dictionary<llJ, rT> l, Dictionary<llb, fA> s, llV z) {
            name = "";
            description = "";
            objectRecords = new Jw<lll>();
            rootTable = new hk();
            threadData = new MZ();
            primaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            secondaryRoots = GaltaVan.Internal.Collections.ArrayUtilities<lJn>.Empty;
            objectGroups = GaltaVan.Internal.Collections.ArrayUtilities<InstanceRecord[]>.Empty;
            duplicateSets = GaltaVan.Internal.Collections.ArrayUtilities<dZ>.Empty;
            heldSizes = new Dictionary<by, ZA>();
            objectSizes = new Dictionary<InstanceRecord, long>();
            Guard.y(i, "snapshotHeader");
            Guard.y(j, "streamProvider");
            heapSource = c;
            v = i;
            staticFieldValues = new hU(c.F);
            if (l != null) {
                instanceStats = l;
            } else {
                instanceStats = new Dictionary<llJ, rT>();
                l = instanceStats;
            }
            if (s != null) {
                typeStats = s;
            } else {
              typeStats = new Dictionary<llb, fA>();
              s = typeStats;
            }
            x(j, z);
            if (z != llV.d) {
                // The newer duplicates2.bin, read as format 1120 with an object count limit, is
                // tried first. The older duplicates.bin is read as format 1105 only when the newer
                // entry is absent.
                if (!ReadDuplicates(j, "duplicates2.bin", 1120)) {
                    ReadDuplicates(j, "duplicates.bin", 1105);
                }
                LoadDuplicateSizes(j);
                // This entry is optional; when it is missing, the object sizes stay empty.
                using (bi @as = j.S(oQ.u(v, "verylargeinstances.bin"))) {
                    if (@as != null) {
                        ReadObjectSizes(@as);
                    }
                }
                LoadStaticFieldValues(j);
            }
        }

        /// <summary>
        /// Must run before AddInstanceStats, or before ReadInstanceStatsEntry with a target
        /// dictionary, because both index interner, which is null until then.
        /// </summary>
        internal void CreateInterner() {
            interner = new JZ<rT>();
        }

        internal void ClearInterner() {
            interner = null;
        }

        /// <summary>
        /// Reads a count, then that many pairs of instance id and size. Dictionary.Add throws on an
        /// id already present, so repeated ids in the stream, or a second call with the same ids,
        /// fail.
        /// </summary>
        internal void ReadObjectSizes(bi c) {
            for (int i = c.C(), j = 0; j < i; j++) {
                uint l = c.R();
                long s = c.k();
                objectSizes.Add(new InstanceRecord(l), s);
            }
        }

        /// <summary>
        /// Mirrors ReadObjectSizes: the count first, then an id and a size for each entry.
        /// </summary>
        internal void WriteObjectSizes(System.IO.BinaryWriter c) {
            c.Write(objectSizes.Count);
            foreach (KeyValuePair<InstanceRecord, long> i in objectSizes) {
                c.Write(i.Key.y());
                c.Write(i.Value);
            }
        }

        internal InstanceRecord[][] GetObjectGroups() {
            return objectGroups;
        }

        internal dZ[] GetDuplicateSets() {
            return duplicateSets;
        }

        internal Dictionary<by, ZA> GetHeldSizes() {
            return heldSizes;
        }
            
        internal int GetObjectCount() {
            return objectCount;
        }
            
        internal int GetObjectCountLimit() {
            return objectCountLimit;
        }
            
        internal bool GetIsComplete() {
            return isComplete;
        }

        internal void SetObjectSets(InstanceRecord[][] c, dZ[] i, int j, int l, bool s) {
            // Null arrays are swapped for empty ones so WriteDuplicates can read Length without a
            // null check.
            objectGroups = c ?? GaltaVan.Internal.Collections.ArrayUtilities<InstanceRecord[]>.Empty;
            duplicateSets = i ?? GaltaVan.Internal.Collections.ArrayUtilities<dZ>.Empty;
            objectCount = j;
            objectCountLimit = l;
            isComplete = s;
        }

        internal void SetHeldSizes(Dictionary<by, ZA> c) {
            heldSizes = c;
        }

        internal void SaveDuplicates(on c) {
            using (c.F()) {
                // Always saves under duplicates2.bin in format 1120, the name the loading
                // constructor tries first.
                c.jj(oQ.u(v, "duplicates2.bin"), new sn(WriteCurrentDuplicates));
            }
        }

        /// <summary>
        /// The layout is: count, limit, completeness flag, then each duplicate set as v(), its
        /// member count and member ids, then each group as its length and ids. Format numbers below
        /// 1120 leave out the limit, matching ReadDuplicates.
        /// </summary>
        internal void WriteDuplicates(BinaryWriter c, int i) {
            c.Write(objectCount);
            if (i >= 1120) {
                c.Write(objectCountLimit);
            }
            c.Write(isComplete);
            c.Write(duplicateSets.Length);
            foreach (dZ j in duplicateSets) {
                c.Write(j.v());
                c.Write(j.x().Length);
                foreach (InstanceRecord l in j.x()) {
                    c.Write(l.y());
                }
            }
            c.Write(objectGroups.Length);
            foreach (InstanceRecord[] s in objectGroups) {
                c.Write(s.Length);
                foreach (InstanceRecord z in s) {
                    c.Write(z.y());
                }
            }
        }
            
        /// <summary>
        /// Returns false when the named entry is absent and empties count, flag and both arrays, so
        /// the caller can try another name. Data in a format below 1120 has no limit field, so the
        /// limit is set equal to the object count.
        /// </summary>
        private bool ReadDuplicates(on c, string i, int j) {
            string l = oQ.u(v, i);
            bool s = false;
            using (bi z = c.S(l)) {
                if (z != null) {
                    objectCount = z.C();
                    if (j >= 1120) {
                        objectCountLimit = z.C();
                    } else {
                        objectCountLimit = objectCount;
                    }
                    isComplete = z.T();
                    int @as = z.C();
                    duplicateSets = new dZ[@as];
                    for (int bd = 0; bd < @as; bd++) {
                        int bm = z.C();
                        int bq = z.C();
                        InstanceRecord[] cp = new InstanceRecord[bq];
                        for (int cx = 0; cx < bq; cx++) {
                            cp[cx] = new InstanceRecord(z.R());
                        }
                        dZ[] du = duplicateSets;
                        int dv = bd;
                        dZ da = new dZ(cp);
                        // bm is the first value read for each set, the one WriteDuplicates takes
                        // from v(); it is handed to p on the new set.
                        da.p(bm);
                        du[dv] = da;
                    }
                    int de = z.C();
                    objectGroups = new InstanceRecord[de][];
                    for (int dg = 0; dg < de; dg++) {
                        int dm = z.C();
                        InstanceRecord[] dq = new InstanceRecord[dm];
                        for (int dt = 0; dt < dm; dt++) {
                            dq[dt] = new InstanceRecord(z.R());
                        }
                        objectGroups[dg] = dq;
                    }
                    s = true;
                } else {
                    objectCount = 0;
                    isComplete = false;
                    duplicateSets = GaltaVan.Internal.Collections.ArrayUtilities<dZ>.Empty;
                    objectGroups = GaltaVan.Internal.Collections.ArrayUtilities<InstanceRecord[]>.Empty;
                }
            }
            return s;
        }

        internal void SaveDuplicateSizes(on c) {
            using (c.F()) {
                c.jj(oQ.u(v, "duplicatessizes.bin"), new sn(WriteDuplicateSizesData));
            }
        }

        private void WriteDuplicateSizes(BinaryWriter c) {
            c.Write(heldSizes.Count);
            // For each entry, both key parts x() and R() are written, then the value's u and e, in
            // the order LoadDuplicateSizes reads them back.
            foreach (KeyValuePair<by, ZA> i in heldSizes) {
                c.Write(i.Key.x());
                c.Write(i.Key.R());
                c.Write(i.Value.u);
                c.Write(i.Value.e);
            }
        }

        private void LoadDuplicateSizes(on c) {
            // Cleared first because Dictionary.Add throws on a key that is already present.
            heldSizes.Clear();
            using (bi i = c.S(oQ.u(v, "duplicatessizes.bin"))) {
                if (i != null) {
                    for (int j = i.C(), l = 0; l < j; l++) {
                        ulong s = i.D();
                        ulong z = i.D();
                        by @as = new by(s, z);
                        int bd = i.C();
                        long bm = i.k();
                        heldSizes.Add(@as, new ZA(bd, bm));
                    }
                }
            }
        }

        internal void SaveTypeHeldSizes(nJ c, Dictionary<ManagedType, ZA> i, on j) {
            using (j.F()) {
                j.jj(GetTypeHeldSizesPath(v, c), delegate (BinaryWriter arg) {
                    o(i, arg);
                });
            }
        }

        /// <summary>
        /// Returns null when no entry exists for this combination, and an empty dictionary when the
        /// entry exists but holds no items. Entries whose type id GD cannot resolve are skipped,
        /// but their values are still read so the next entry starts in the right place.
        /// </summary>
        internal Dictionary<ManagedType, ZA> LoadTypeHeldSizes(nJ c, on i) {
            Dictionary<ManagedType, ZA> j = null;
            using (bi l = i.S(GetTypeHeldSizesPath(v, c))) {
                if (l != null) {
                    int s = l.C();
                    j = new Dictionary<ManagedType, ZA>(s);
                    for (int z = 0; z < s; z++) {
                        uint @as = l.R();
                        int bd = l.C();
                        long bm = l.k();
                        ManagedType bq = GetHeapSource().GD(new ObjectIdentity(@as));
                        if (bq != null) {
                            j.Add(bq, new ZA(bd, bm));
                        }
                    }
                }
            }
            return j;
        }

        /// <summary>
        /// Builds the file name with invariant culture so it does not vary with locale, and a null
        /// part becomes (any). With both parts null the name is typesheldsizes-(any)-(any).bin.
        /// </summary>
        private static string GetTypeHeldSizesPath(ObjectTable c, nJ i) {
            ArgumentBlock j = i.f;
            string l = ((j == null) ? "(any)" : j.C().ToString(CultureInfo.InvariantCulture));
            CheckpointSet s = i.x;
            string z = ((s == null) ? "(any)" : s.w.o().ToString(CultureInfo.InvariantCulture));
            string @as = String.Format(CultureInfo.InvariantCulture, "typesheldsizes-{0}-{1}.bin", l, z);
            return oQ.u(c, @as);
        }

        /// <summary>
        /// Null means no cache entry was saved; the entry layout matches SaveCachedHeldSizes.
        /// </summary>
        internal Dictionary<by, ZA> LoadCachedHeldSizes(nJ c, on i) {
            Dictionary<by, ZA> j = null;
            using (bi l = i.S(oQ.u(v, "cachedheldsizes.bin"))) {
                if (l != null) {
                    int s = l.C();
                    j = new Dictionary<by, ZA>(s);
                    for (int z = 0; z < s; z++) {
                        ulong @as = l.D();
                        ulong bd = l.D();
                        by bm = new by(@as, bd);
                        int bq = l.C();
                        long cp = l.k();
                        j.Add(bm, new ZA(bq, cp));
                    }
                }
            }
            return j;
        }

        internal void SaveCachedHeldSizes(Dictionary<by, ZA> c, nJ i, on j) {
            using (j.F()) {
                j.jj(oQ.u(v, "cachedheldsizes.bin"), delegate (BinaryWriter arg) {
                    arg.Write(c.Count);
                    foreach (KeyValuePair<by, ZA> entry in c) {
                        arg.Write(entry.Key.x());
                        arg.Write(entry.Key.R());
                        arg.Write(entry.Value.u);
                        arg.Write(entry.Value.e);
                    }
                });
            }
        }

        private void LoadStaticFieldValues(on c) {
            using (bi i = c.S(oQ.u(v, "staticfieldvalues.bin"))) {
                if (i != null) {
                    // If the entry is missing, the empty table set by the constructor stays in
                    // place.
                    staticFieldValues = new hU(GetHeapSource().F, i);
                }
            }
        }

        internal hk GetRootTable() {
            return rootTable;
        }

        internal hU GetStaticFieldValues() {
            return staticFieldValues;
        }

        internal IDictionary<InstanceRecord, long> GetObjectSizes() {
            return objectSizes;
        }

        internal MZ GetThreadData() {
            return threadData;
        }
        internal TP GetHeapSource() {
            return heapSource;
        }

        internal void AddInstanceStats(lli c, uint i, uint j, int l, long s, int z, int @as) {
            llJ bd = new llJ(c, i, j);
            rT bm;
            rT bq;
            if (!instanceStats.TryGetValue(bd, out bq)) {
                bm = new rT(snapshotIndex, l, s, z, @as);
            } else {
                bm = new rT(snapshotIndex, bq.b() + l, bq.I() + s, bq.p() + z, bq.v() + @as);
            }
            instanceStats[bd] = interner[bm];
        }

        /// <summary>
        /// Gives the default value of rT when the key is absent.
        /// </summary>
        internal rT FindInstanceStats(lli c, uint i, uint j) {
            rT l;
            instanceStats.TryGetValue(new llJ(c, i, j), out l);
            return l;
        }

        internal Dictionary<llJ, rT> GetInstanceStats() {
            return instanceStats;
        }
        /// <summary>
        /// Sums values the same way AddInstanceStats does, but for type keys and without the
        /// interner.
        /// </summary>
        internal void AddTypeStats(uint c, uint i, uint j, int l, long s, int z, long @as) {
            llb bd = new llb(c, i, j);
            fA bm;
            if (!typeStats.TryGetValue(bd, out bm)) {
                typeStats[bd] = new fA(snapshotIndex, c, i, j, l, s, z, @as);
            } else {
                typeStats[bd] = new fA(snapshotIndex, c, i, j, bm.Xa() + l, bm.Xf() + s, bm.XT() + z, bm.Xr() + @as);
            }
        }

        internal ObjectTable GetSnapshotInfo() {
            return v;
        }

        internal fA FindTypeStats(uint c, uint i, uint j) {
            fA l;
            typeStats.TryGetValue(new llb(c, i, j), out l);
            return l;
        }

        internal Dictionary<llb, fA> GetTypeStats() {
            return typeStats;
        }

        public void SetSnapshotName(string c) {
            name = c;
        }

        public SnapshotFlags GetFlags() {
            return flags;
        }

        public int GetSnapshotIndex() {
            return snapshotIndex;
        }

        public TimeSpan GetElapsedTime() {
            return elapsedTime;
        }

        internal void SetElapsed(TimeSpan c, SnapshotFlags i) {
            elapsedTime = c;
            flags = i;
        }

        internal void AddObjectRecord(lll c) {
            objectRecords.w((int)c.x(), c);
        }

        internal lll FindObjectRecord(uint c) {
            return objectRecords.y((int)c);
        }

        /// <summary>
        /// Returns 0 for the snapshot with index 0, -1 when no record exists for id c, and
        /// otherwise the record's R().
        /// </summary>
        internal int GetObjectRecordCount(uint c) {
            if (snapshotIndex == 0) {
                return 0;
            }
            lll i = objectRecords.y((int)c);
            if (i != null) {
                return i.R();
            }
            return -1;
        }

        internal void SetPrimaryRoots(lJn[] c) {
            primaryRoots = c;
        }

        /// <summary>
        /// Returns a copy so callers cannot change the stored array; a null array gives a new empty
        /// one.
        /// </summary>
        public lJn[] GetPrimaryRoots() {
            if (primaryRoots == null) {
                return new lJn[0];
            }
            lJn[] c = new lJn[primaryRoots.Length];
            primaryRoots.CopyTo(c, 0);
            return c;
        }

        internal void SetSecondaryRoots(lJn[] c) {
            secondaryRoots = c;
        }

        public lJn[] GetSecondaryRoots() {
            if (secondaryRoots == null) {
                return new lJn[0];
            }
            lJn[] c = new lJn[secondaryRoots.Length];
            secondaryRoots.CopyTo(c, 0);
            return c;
        }

        /// <summary>
        /// Writes the object records, then the instance and type statistics, then both root arrays,
        /// each preceded by its count. Only statistics whose L() or XE() exceeds i are written, so
        /// each dictionary is walked twice: once to count the matches and once to write them.
        /// </summary>
        public void WriteSnapshot(BinaryWriter c, int i) {
            c.Write(objectRecords.Count);
            foreach (lll j in objectRecords) {
                j.L(c);
            }
            int l = 0;
            foreach (rT s in instanceStats.Values) {
                if (s.L() > i) {
                    l++;
                }
            }
            c.Write(l);
            foreach (KeyValuePair<llJ, rT> z in instanceStats) {
                if (z.Value.L() > i) {
                    WriteInstanceStatsEntry(c, z);
                }
            }
            int @as = 0;
            foreach (fA bd in typeStats.Values) {
                if (bd.XE() > i) {
                    @as++;
                }
            }
            c.Write(@as);
            foreach (fA bm in typeStats.Values) {
                if (bm.XE() > i) {
                    bm.x(c);
                }
            }
            int bq = ((primaryRoots != null) ? primaryRoots.Length : 0);
            c.Write(bq);
            for (int cp = 0; cp < bq; cp++) {
                lJn cx = primaryRoots[cp];
                cx.S(c);
            }
            bq = ((secondaryRoots != null) ? secondaryRoots.Length : 0);
            c.Write(bq);
            for (int da = 0; da < bq; da++) {
                lJn de = secondaryRoots[da];
                de.S(c);
            }
        }

        /// <summary>
        /// Always writes every field, so its output lines up with ReadInstanceStatsEntry only for
        /// formats of 849 and above.
        /// </summary>
        private void WriteInstanceStatsEntry(BinaryWriter c, KeyValuePair<llJ, rT> i) {
            rT j = i.Value;
            c.Write(j.L());
            c.Write(i.Key.t().C());
            c.Write(i.Key.q());
            c.Write(i.Key.g());
            c.Write(j.b());
            c.Write(j.I());
            c.Write(j.p());
            c.Write(j.v());
        }
        
        /// <summary>
        /// Optional fields depend on the format i: the third key part is present from 800, the
        /// third count from 512 and the fourth count from 849, and an absent field is 0. For i =
        /// 600 it reads l, two key parts, two counts and a third count, and sets the fourth count
        /// to 0. Every value is read even when j is null, so the next entry starts at the right
        /// position.
        /// </summary>
        private void ReadInstanceStatsEntry(bi c, int i, Dictionary<llJ, rT> j) {
            int l = c.C();
            lli s = new lli(c.R());
            uint z = c.R();
            uint @as = 0u;
            if (i >= 800) {
                @as = c.R();
            }
            int bd = c.C();
            long bm = c.k();
            int bq = 0;
            if (i >= 512) {
                bq = c.C();
            }
            int cp = 0;
            if (i >= 849) {
                cp = c.C();
            }
            if (j != null) {
                rT cx = new rT(l, bd, bm, bq, cp);
                llJ da = new llJ(s, z, @as);
                j[da] = interner[cx];
            }
        }

        internal void ReadState(BinaryReader c, int i) {
            // Reads the root table before the thread data, the same order WriteState uses. The
            // root table is built from heapSource and staticFieldValues, so both must already be
            // set.
            rootTable = new hk(c, i, heapSource, staticFieldValues);
            threadData = new MZ(c, i);
        }

        internal void WriteState(BinaryWriter c) {
            rootTable.I(c);
            threadData.M(c);
        }

        private void WriteCurrentDuplicates(BinaryWriter c) {
            WriteDuplicates(c, 1120);
        }

        private void WriteDuplicateSizesData(BinaryWriter c) {
            WriteDuplicateSizes(c);
        }
    }
}
