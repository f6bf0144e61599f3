/*
 * Holds one memory snapshot: per-type object and type counters, class statistics, GC roots,
 * statics, duplicate-object results and held sizes, all loaded from and saved to per-snapshot
 * binary entries in a SnapshotStorage. A snapshot is built by copying an earlier one's counters,
 * by loading a stored package, or taken from the shared Empty instance. Counter updates go through
 * AddObjectCount and AddTypeCount, each of which replaces an entry with a new accumulated value.
 * Every Save method writes inside the scope returned by packageStreamSet.m(), and every Read
 * method lays out fields in the same order its matching Write uses. Object counts are interned
 * through a pool that exists only between BeginDuplicatesPass and EndDuplicatesPass.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using GaltaVan.Internal.Collections;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Metadata
{
    //
    // A snapshot, i.e. the statistics of a memory management space
    // at a given time (and the corresponding types and type allocation spaces)
    //
    internal sealed partial class Snapshot
    {
        /// <summary>
        /// Shared placeholder with profile number 0 and empty counters; GetClassInstanceCount
        /// returns 0 for it because of that number.
        /// </summary>
        public static readonly Snapshot Empty = new Snapshot();

        /// <summary>
        /// Header passed to FileNames.I to build the name of every per-snapshot entry this class
        /// reads or writes.
        /// </summary>
        private SnapshotInfo m_snapshotInfo;
        private ProfileSession m_session;
        private FinalizerStatus m_finalizerInfo;
        private TimeSpan m_totalRuntime;
        private DateTime m_time;
        /// <summary>
        /// Profile number of this snapshot; new counter entries are stamped with it, and a copied
        /// snapshot gets its source's number plus one.
        /// </summary>
        private int m_profileNo;
        /// <summary>
        /// Object counters keyed by (MemberToken, two uint ids); each value is replaced on update
        /// rather than mutated.
        /// </summary>
        private Dictionary<ObjectKey, ObjectCounts> m_snapshots;
        private StaticFieldValues m_staticFieldValues;
        private ExtraInfo m_extraInfo;
        /// <summary>
        /// Depth count, depth limit and completeness flag describe the duplicate search and are
        /// stored alongside the duplicate sets.
        /// </summary>
        private int m_depthCount;
        private int m_depthLimit;
        private bool m_isComplete;
        /// <summary>
        /// Type counters keyed by three ids; see FieldKey for how keys hash and compare.
        /// </summary>
        private Dictionary<FieldKey, TypeCounts> m_types;
        /// <summary>
        /// Interning pool for ObjectCounts; null except between BeginDuplicatesPass and
        /// EndDuplicatesPass.
        /// </summary>
        private ObjectCountPool<ObjectCounts> m_objectCountPool;
        /// <summary>
        /// Records collected by AddDuplicateRecord until TakeDuplicateRecords hands the list over.
        /// </summary>
        private List<DuplicateRecord> m_duplicateRecords;
        private string m_name = "";
        private ClassTable<ClassStatistics> m_classes = new ClassTable<ClassStatistics>();
        private StaticsTable m_statics = new StaticsTable();
        private CollectionTable m_collections = new CollectionTable();
        private MemoryInfoEntry[] m_roots = ArrayUtilities<MemoryInfoEntry>.Empty;
        private MemoryInfoEntry[] m_secondaryRoots = ArrayUtilities<MemoryInfoEntry>.Empty;
        private InstanceId[][] m_duplicateGroups = ArrayUtilities<InstanceId[]>.Empty;
        private DuplicateSet[] m_duplicateSets = ArrayUtilities<DuplicateSet>.Empty;
        /// <summary>
        /// Held sizes per HeldKey, filled from the duplicatessizes.bin entry or by SetHeldSizes.
        /// </summary>
        private Dictionary<HeldKey, HeldSize> m_heldSizes = new Dictionary<HeldKey, HeldSize>();
        /// <summary>
        /// Maps an instance id to a long value read with K(); filled from the
        /// verylargeinstances.bin entry.
        /// </summary>
        private Dictionary<InstanceId, long> m_veryLargeInstances = new Dictionary<InstanceId, long>();

        #region Constructors - Empty snapshot
        /// <summary>
        /// Builds the Empty instance only: empty counter dictionaries, the name "Empty",
        /// SnapshotInfo.Empty and a StaticFieldValues created with false. Its duplicate record list
        /// and object count pool stay null.
        /// </summary>
        private Snapshot()
            : base()
        {
            this.m_snapshots = new Dictionary<ObjectKey, ObjectCounts>();
            m_types = new Dictionary<FieldKey, TypeCounts>();
            this.m_name = "Empty";
            this.m_snapshotInfo = SnapshotInfo.Empty;
            m_staticFieldValues = new StaticFieldValues(false);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts a new snapshot from an earlier one: the two counter dictionaries are copied into
        /// new dictionaries, so entries added here do not appear in the original, while class
        /// tables, roots, duplicates and held sizes start empty.
        /// </summary>
        internal Snapshot(
            ProfileSource parent,
            Snapshot original,
            string name,
            SnapshotCollectionKind collection)
            : base()
        {
            this.m_name = "";

            this.m_classes = new ClassTable<ClassStatistics>();
            this.m_statics = new StaticsTable();
            this.m_collections = new CollectionTable();
            this.m_roots = ArrayUtilities<MemoryInfoEntry>.Empty;
            this.m_secondaryRoots = ArrayUtilities<MemoryInfoEntry>.Empty;
            this.m_duplicateGroups = ArrayUtilities<InstanceId[]>.Empty;
            this.m_duplicateSets = ArrayUtilities<DuplicateSet>.Empty;

            this.m_heldSizes = new Dictionary<HeldKey, HeldSize>();

            this.m_veryLargeInstances = new Dictionary<InstanceId, long>();

            m_session = parent;

            // The copy holds the same ObjectCounts values as the original; AddObjectCount then
            // replaces values here rather than changing them, so the original's counters keep
            // their values.
            this.m_snapshots = new Dictionary<ObjectKey, ObjectCounts>(original.m_snapshots);
            this.m_types = new Dictionary<FieldKey, TypeCounts>(original.m_types);
            // Numbers follow the source snapshot; copying from a snapshot numbered 2 gives number
            // 3.
            m_profileNo = original.GetSnapshotNo() + 1;
            this.m_time = DateTime.Now;

            // A null or empty name falls back to a generated one, e.g. "Snapshot 3 at " followed
            // by the current short date and short time, formatted with the current culture.
            if (name != null && name.Length > 0)
                m_name = name;
            else
                m_name = String.Format("Snapshot {0} at {1:d} {2:t}", m_profileNo, m_time, m_time);

            // The header is built only after the name is settled, because it stores the final name
            // and number.
            this.m_snapshotInfo = new SnapshotInfo(parent, m_profileNo, m_name, collection);
            this.m_staticFieldValues = new StaticFieldValues(parent.b);
            m_duplicateRecords = new List<DuplicateRecord>();
        }


        /// <summary>
        /// Loads a stored snapshot. Counter dictionaries passed in are used as-is (not copied);
        /// null ones are replaced with empty dictionaries. Type information is always loaded, and
        /// all other entries are skipped in FastLoad mode.
        /// </summary>
        internal Snapshot(
            ProfileSession parent,
            SnapshotInfo header,
            SnapshotStorage packageStreamSet,
            Dictionary<ObjectKey, ObjectCounts> snapshots,
            Dictionary<FieldKey, TypeCounts> types,
            SnapshotLoadMode loadingFlags)
            : base()
        {
            this.m_name = "";

            this.m_classes = new ClassTable<ClassStatistics>();
            this.m_statics = new StaticsTable();
            this.m_collections = new CollectionTable();
            this.m_roots = ArrayUtilities<MemoryInfoEntry>.Empty;
            this.m_secondaryRoots = ArrayUtilities<MemoryInfoEntry>.Empty;
            this.m_duplicateGroups = ArrayUtilities<InstanceId[]>.Empty;
            this.m_duplicateSets = ArrayUtilities<DuplicateSet>.Empty;

            this.m_heldSizes = new Dictionary<HeldKey, HeldSize>();

            this.m_veryLargeInstances = new Dictionary<InstanceId, long>();

            // Header and storage are both required: every entry name below is derived from the
            // header and read from the storage.
            Guard.l(header, "snapshotHeader");
            Guard.l(packageStreamSet, "streamProvider");

            m_session = parent;
            this.m_snapshotInfo = header;
            this.m_staticFieldValues = new StaticFieldValues(parent.b);

            // The caller's dictionaries become this snapshot's own state, so later counter updates
            // change the caller's instances too.
            if (snapshots != null)
            {
                m_snapshots = snapshots;
            }
            else
            {
                m_snapshots = new Dictionary<ObjectKey, ObjectCounts>();
            }

            if (types != null)
            {
                m_types = types;
            }
            else
            {
                m_types = new Dictionary<FieldKey, TypeCounts>();
            }

            // Runs in every load mode, before the optional entries below.
            this.LoadTypeInfos(packageStreamSet, loadingFlags);

            // FastLoad leaves duplicates, held sizes, very large instances and the static field
            // values created above at their initial state.
            if (loadingFlags != SnapshotLoadMode.FastLoad)
            {
                // The newer entry is tried first; only when duplicates2.bin is absent is the older
                // duplicates.bin read with the older layout, which has no stored depth limit.
                if (!this.ReadDuplicates(packageStreamSet, "duplicates2.bin", 1120))
                    this.ReadDuplicates(packageStreamSet, "duplicates.bin", 1105);

                this.ReadDuplicatesSizes(packageStreamSet);

                // Try to load the very large instances.
                using (var snapShotEntry = packageStreamSet.F(FileNames.I(m_snapshotInfo, "verylargeinstances.bin")))
                {
                    if (snapShotEntry != null)
                        ReadVeryLargeInstances(snapShotEntry);
                }

                // Runs last; when the entry is absent the StaticFieldValues created from parent.b
                // above is kept.
                this.ReadStaticFields(packageStreamSet);
            }
        }

        #endregion

        /// <summary>
        /// Creates the interning pool that AddObjectCount and ReadObjectCount index into; call it
        /// before either of them.
        /// </summary>
        internal void BeginDuplicatesPass()
        {
            this.m_objectCountPool = new ObjectCountPool<ObjectCounts>();
        }

        /// <summary>
        /// Drops the pool; object counts added after this point cannot be interned until
        /// BeginDuplicatesPass is called again.
        /// </summary>
        internal void EndDuplicatesPass()
        {
            this.m_objectCountPool = null;
        }

        /// <summary>
        /// Layout: an int count, then count pairs of (id read with B(), value read with K()).
        /// Dictionary.Add throws on a repeated id, and entries are added to any already present.
        /// </summary>
        internal void ReadVeryLargeInstances(ReportReader reader)
        {
            int count = reader.J();

            for (int i = 0; i < count; i++)
            {
                var id = reader.B();
                var address = reader.K();
                this.m_veryLargeInstances.Add(new InstanceId(id), address);
            }
        }

        /// <summary>
        /// Writes the layout ReadVeryLargeInstances expects: the entry count, then each key's C()
        /// value and its long value.
        /// </summary>
        internal void WriteVeryLargeInstances(BinaryWriter writer)
        {
            writer.Write(this.m_veryLargeInstances.Count);
            foreach (var pair in this.m_veryLargeInstances)
            {
                writer.Write(pair.Key.C());
                writer.Write(pair.Value);
            }

        }

        internal InstanceId[][] GetDuplicateGroups()
        {
            return this.m_duplicateGroups;
        }
        internal DuplicateSet[] GetDuplicateSets()
        {
            return this.m_duplicateSets;
        }

        internal Dictionary<HeldKey, HeldSize> GetHeldSizes()
        {
            return this.m_heldSizes;
        }

        internal int DepthCount()
        {
            return this.m_depthCount;
        }

        internal int DepthLimit()
        {
            return this.m_depthLimit;
        }

        internal bool IsComplete()
        {
            return this.m_isComplete;
        }

        /// <summary>
        /// Null arrays are replaced by empty ones, so GetDuplicateGroups and GetDuplicateSets never
        /// return null after this call.
        /// </summary>
        internal void SetDuplicates(InstanceId[][] duplicateGroups, DuplicateSet[] duplicateSets, int depthCount, int depthLimit, bool isComplete)
        {
            this.m_duplicateGroups = duplicateGroups ?? ArrayUtilities<InstanceId[]>.Empty;
            this.m_duplicateSets = duplicateSets ?? ArrayUtilities<DuplicateSet>.Empty;

            this.m_depthCount = depthCount;
            this.m_depthLimit = depthLimit;
            this.m_isComplete = isComplete;
        }

        /// <summary>
        /// Stores the caller's dictionary itself; the reference is kept as given, including null.
        /// </summary>
        internal void SetHeldSizes(Dictionary<HeldKey, HeldSize> heldSizes)
        {
            this.m_heldSizes = heldSizes;
        }

        /// <summary>
        /// Always writes the newer duplicates2.bin layout, which the load constructor tries first.
        /// </summary>
        internal void SaveDuplicates2(SnapshotStorage packageStreamSet)
        {
            using (packageStreamSet.m())
            {
                var filename = FileNames.I(m_snapshotInfo, "duplicates2.bin");
                packageStreamSet.uv(filename, WriteDuplicates2);
            }
        }

        /// <summary>
        /// Layout: depth count, depth limit only when version is at least 1120, completeness flag,
        /// set count with each set's w() id, id count and ids, then group count with each group's
        /// length and ids. A version below 1120 gives the layout ReadDuplicates reads for
        /// duplicates.bin.
        /// </summary>
        internal void WriteDuplicates(BinaryWriter writer, int version)
        {
            writer.Write(this.m_depthCount);
            if (version >= 1120)
                writer.Write(this.m_depthLimit);

            writer.Write(this.m_isComplete);

            writer.Write(this.m_duplicateSets.Length);
            foreach (var set in this.m_duplicateSets)
            {
                writer.Write(set.w());
                writer.Write(set.d().Length);
                foreach (InstanceId o in set.d())
                    writer.Write(o.C());
            }

            writer.Write(this.m_duplicateGroups.Length);
            foreach (var group in this.m_duplicateGroups)
            {
                writer.Write(group.Length);
                foreach (InstanceId o in group)
                    writer.Write(o.C());
            }

        }

        /// <summary>
        /// Reads a layout written by WriteDuplicates with the same version number and returns true
        /// only if the entry existed.
        /// </summary>
        private bool ReadDuplicates(SnapshotStorage packageStreamSet, string file, int version)
        {
            var filename = FileNames.I(m_snapshotInfo, file);
            bool loaded = false;
            using (var reader = packageStreamSet.F(filename))
            {
                if (reader != null)
                {
                    this.m_depthCount = reader.J();

                    // Older layouts store no depth limit, so the limit is taken to equal the depth
                    // count; e.g. a stored depth count of 4 gives limit 4.
                    if (version >= 1120)
                        m_depthLimit = reader.J();
                    else
                        this.m_depthLimit = this.m_depthCount;

                    this.m_isComplete = reader.a();

                    var setsLength = reader.J();
                    this.m_duplicateSets = new DuplicateSet[setsLength];
                    for (int i = 0; i < setsLength; i++)
                    {
                        var setId = reader.J();
                        var idsLength = reader.J();
                        var ids = new InstanceId[idsLength];
                        for (int j = 0; j < idsLength; j++)
                        {
                            ids[j] = new InstanceId(reader.B());
                        }
                        var set = new DuplicateSet(ids);
                        // The stored set id is applied after construction, since DuplicateSet is
                        // built from its ids alone.
                        set.a(setId);
                        this.m_duplicateSets[i] = set;
                    }

                    var groupsLength = reader.J();
                    m_duplicateGroups = new InstanceId[groupsLength][];
                    for (int i = 0; i < groupsLength; i++)
                    {
                        var idsLength = reader.J();
                        var ids = new InstanceId[idsLength];
                        for (int j = 0; j < idsLength; j++)
                        {
                            ids[j] = new InstanceId(reader.B());
                        }
                        m_duplicateGroups[i] = ids;
                    }
                    loaded = true;

                }
                else
                {
                    m_depthCount = 0;
                    m_isComplete = false;
                    m_duplicateSets = ArrayUtilities<DuplicateSet>.Empty;
                    m_duplicateGroups = ArrayUtilities<InstanceId[]>.Empty;
                }
            }
            return loaded;
        }

        /// <summary>
        /// Writes duplicatessizes.bin, which the load constructor reads back through
        /// ReadDuplicatesSizes.
        /// </summary>
        internal void SaveDuplicatesSizes(SnapshotStorage packageStreamSet)
        {
            using (packageStreamSet.m())
            {
                var filename = FileNames.I(m_snapshotInfo, "duplicatessizes.bin");
                packageStreamSet.uv(
                    filename, OnWriteDuplicatesSizes);
            }
        }

        /// <summary>
        /// Layout: entry count, then per entry the key's N() and R(), then the value's h and W, in
        /// the order ReadDuplicatesSizes reads them.
        /// </summary>
        private void WriteDuplicatesSizes(BinaryWriter writer)
        {
            writer.Write(this.m_heldSizes.Count);
            foreach (var pair in this.m_heldSizes)
            {
                writer.Write(pair.Key.N());
                writer.Write(pair.Key.R());
                writer.Write(pair.Value.h);
                writer.Write(pair.Value.W);
            }
        }

        /// <summary>
        /// Clears first, so the result holds only the stored entries and stays empty when the entry
        /// is absent.
        /// </summary>
        private void ReadDuplicatesSizes(SnapshotStorage packageStreamSet)
        {
            this.m_heldSizes.Clear();
            var filename = FileNames.I(m_snapshotInfo, "duplicatessizes.bin");
            using (var reader = packageStreamSet.F(filename))
            {
                if (reader != null)
                {
                    var count = reader.J();
                    for (int i = 0; i < count; i++)
                    {
                        var p1 = reader.f();
                        var p2 = reader.f();
                        // The two values read with f() rebuild the key in the order N() and R()
                        // were written.
                        var key = new HeldKey(p1, p2);
                        var objCount = reader.J();
                        var size = reader.K();

                        // Dictionary.Add throws if the stored data repeats a key.
                        this.m_heldSizes.Add(key, new HeldSize(objCount, size));
                    }
                }
            }
        }

        /// <summary>
        /// Each filter combination has its own entry name (see GetTypesHeldSizesFileName), so
        /// results for different filters are kept side by side.
        /// </summary>
        internal void SaveTypesHeldSizes(ClassSelector typeFilter, Dictionary<ManagedType, HeldSize> heldSizes, SnapshotStorage packageStreamSet)
        {
            using (packageStreamSet.m())
            {
                var filename = GetTypesHeldSizesFileName(m_snapshotInfo, typeFilter);
                packageStreamSet.uv(
                    filename,
                    writer => this.WriteTypesHeldSizes(heldSizes, writer));
            }
        }

        /// <summary>
        /// Returns null when no entry exists for this filter, which tells the caller nothing was
        /// stored, as opposed to an empty dictionary for a stored count of 0.
        /// </summary>
        internal Dictionary<ManagedType, HeldSize> LoadTypesHeldSizes(ClassSelector typeFilter, SnapshotStorage packageStreamSet)
        {
            Dictionary<ManagedType, HeldSize> heldSizes = null;

            var filename = GetTypesHeldSizesFileName(m_snapshotInfo, typeFilter);
            using (var reader = packageStreamSet.F(filename))
            {
                if (reader != null)
                {
                    var count = reader.J();
                    heldSizes = new Dictionary<ManagedType, HeldSize>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var moduleId = reader.B();
                        var objCount = reader.J();
                        var size = reader.K();
                        // Types are looked up through the session by the stored module value;
                        // entries whose type no longer resolves are dropped, so the result can
                        // hold fewer than count entries.
                        var type = this.GetSession().hQ(new ModuleKey(moduleId));
                        if (type != null)
                            heldSizes.Add(type, new HeldSize(objCount, size));
                    }
                }
            }

            return heldSizes;
        }

        /// <summary>
        /// Layout: entry count, then per type its ModuleHandle value, held count h and size W, in
        /// the order LoadTypesHeldSizes reads them.
        /// </summary>
        private void WriteTypesHeldSizes(Dictionary<ManagedType, HeldSize> heldSizes, BinaryWriter writer)
        {
            writer.Write(heldSizes.Count);
            foreach (var pair in heldSizes)
            {
                writer.Write(pair.Key.ModuleHandle.GetValue());
                writer.Write(pair.Value.h);
                writer.Write(pair.Value.W);
            }
        }

        /// <summary>
        /// Builds a file name from the two filter parts, each "(any)" when unset. With both unset
        /// this yields "typesheldsizes-(any)-(any).bin"; with an assembly value of 5 and no type
        /// filter, "typesheldsizes-5-(any).bin". Invariant culture keeps the digits the same on
        /// every machine.
        /// </summary>
        private static string GetTypesHeldSizesFileName(SnapshotInfo header, ClassSelector typeFilter)
        {
            ClassHandle asDefn = typeFilter.w;
            string assemblyFilter = asDefn == null ? "(any)" : asDefn.h().ToString(CultureInfo.InvariantCulture);
            TypeRefInfo typeDefn = typeFilter.R;
            string typeFilterString = typeDefn == null ? "(any)" : typeDefn.C.V().ToString(CultureInfo.InvariantCulture);

            string filename = String.Format(CultureInfo.InvariantCulture,
                "typesheldsizes-{0}-{1}.bin", assemblyFilter, typeFilterString);
            return FileNames.I(header, filename);
        }

        /// <summary>
        /// Same layout as duplicatessizes.bin but in cachedheldsizes.bin; returns null when the
        /// entry is absent.
        /// </summary>
        internal Dictionary<HeldKey, HeldSize> LoadCachedHeldSizes(ClassSelector typeFilter, SnapshotStorage packageStreamSet)
        {
            Dictionary<HeldKey, HeldSize> cachedHeldSizes = null;

            var filename = FileNames.I(m_snapshotInfo, "cachedheldsizes.bin");
            using (var reader = packageStreamSet.F(filename))
            {
                if (reader != null)
                {
                    var count = reader.J();
                    cachedHeldSizes = new Dictionary<HeldKey, HeldSize>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var pd1 = reader.f();
                        var pd2 = reader.f();
                        var key = new HeldKey(pd1, pd2);
                        var objCount = reader.J();
                        var size = reader.K();

                        cachedHeldSizes.Add(key, new HeldSize(objCount, size));
                    }
                }
            }

            return cachedHeldSizes;
        }

        /// <summary>
        /// Writes the layout LoadCachedHeldSizes reads: count, then each key's N() and R() and the
        /// value's h and W.
        /// </summary>
        internal void SaveCachedHeldSizes(Dictionary<HeldKey, HeldSize> cachedHeldSizes, ClassSelector typeFilter, SnapshotStorage packageStreamSet)
        {
            using (packageStreamSet.m())
            {
                var filename = FileNames.I(m_snapshotInfo, "cachedheldsizes.bin");
                packageStreamSet.uv(
                    filename,
                    writer =>
                    {
                        writer.Write(cachedHeldSizes.Count);
                        foreach (var pair in cachedHeldSizes)
                        {
                            writer.Write(pair.Key.N());
                            writer.Write(pair.Key.R());
                            writer.Write(pair.Value.h);
                            writer.Write(pair.Value.W);
                        }
                    });
            }
        }


        // Static fields are stored in a separated file
        private void ReadStaticFields(SnapshotStorage packageStreamSet)
        {
            // If the entry is absent, the StaticFieldValues set by the constructor stays in place.
            var filename = FileNames.I(m_snapshotInfo, "staticfieldvalues.bin");
            using (var reader = packageStreamSet.F(filename))
            {
                if (reader != null)
                {
                    this.m_staticFieldValues = new StaticFieldValues(this.GetSession().b, reader);
                }
            }
        }

        /// <summary>
        /// Returns the live table; it is replaced wholesale by ReadStatics.
        /// </summary>
        internal StaticsTable GetStatics()
        {
            return this.m_statics;
        }

        internal StaticFieldValues GetStaticFields()
        {
            return this.m_staticFieldValues;
        }

        /// <summary>
        /// Returns the live map, so changes made through it affect this snapshot.
        /// </summary>
        internal IDictionary<InstanceId, long> GetInstanceIds()
        {
            return this.m_veryLargeInstances;
        }

        internal CollectionTable GetCollections()
        {
            return this.m_collections;
        }

        internal ProfileSession GetSession()
        {
            return m_session;
        }

        /// <summary>
        /// Adds to the counters for one key: a new key starts from the given values, an existing
        /// one gets a new ObjectCounts holding the sums, e.g. 10 instances of 400 bytes plus 5 of
        /// 200 becomes 15 of 600. The pool must exist, so call this only between
        /// BeginDuplicatesPass and EndDuplicatesPass.
        /// </summary>
        internal void AddObjectCount(MemberToken snapshotType, uint assemblyId, uint typeId, int instance, long heapSize, int attachedEvents, int resurrectionCount)
        {
            ObjectKey key = new ObjectKey(snapshotType, assemblyId, typeId);
            ObjectCounts newSnapshot;
            ObjectCounts existing;
            if (!this.m_snapshots.TryGetValue(key, out existing))
            {
                // The result is stamped with this snapshot's number even when the previous entry
                // came from an earlier snapshot.
                newSnapshot = new ObjectCounts(
                    this.m_profileNo,
                    instance,
                    heapSize,
                    attachedEvents,
                    resurrectionCount);
            }
            else
            {
                newSnapshot = new ObjectCounts(
                    this.m_profileNo,
                    existing.w() + instance,
                    existing.h() + heapSize,
                    existing.T() + attachedEvents,
                    existing.y() + resurrectionCount);
            }
            // Stores the pooled instance the indexer returns, so equal counts can share one
            // object.
            this.m_snapshots[key] = this.m_objectCountPool[newSnapshot];
        }

        /// <summary>
        /// TryGetValue leaves result at the default value of ObjectCounts when the key is absent.
        /// </summary>
        internal ObjectCounts GetObjectCount(MemberToken type, uint assemblyId, uint typeId)
        {
            ObjectCounts result;
            this.m_snapshots.TryGetValue(new ObjectKey(type, assemblyId, typeId), out result);
            return result;
        }

        internal Dictionary<ObjectKey, ObjectCounts> GetObjectCounts()
        {
            return this.m_snapshots;
        }

        /// <summary>
        /// Works like AddObjectCount but on type counters and without pooling: the stored
        /// TypeCounts is replaced by one holding the summed values and this snapshot's number.
        /// </summary>
        internal void AddTypeCount(uint dscriptorAssemblyId, uint descriptorTypeId, uint staticTypeId, int instance, long heapSize, int attachedEvents, long resurrectionCount)
        {
            FieldKey key = new FieldKey(dscriptorAssemblyId, descriptorTypeId, staticTypeId);
            TypeCounts tsc;
            if (!this.m_types.TryGetValue(key, out tsc))
            {
                this.m_types[key] = new TypeCounts(
                    this.m_profileNo,
                    dscriptorAssemblyId,
                    descriptorTypeId,
                    staticTypeId,
                    instance,
                    heapSize,
                    attachedEvents,
                    resurrectionCount);
            }
            else
            {
                this.m_types[key] =
                    new TypeCounts(
                        this.m_profileNo,
                        dscriptorAssemblyId,
                        descriptorTypeId,
                        staticTypeId,
                        tsc.U() + instance,
                        tsc.h() + heapSize,
                        tsc.C() + attachedEvents,
                        tsc.B() + resurrectionCount);
            }
        }

        internal SnapshotInfo GetHeader()
        {
            return this.m_snapshotInfo;
        }

        /// <summary>
        /// Yields the default value of TypeCounts when no entry matches the three ids.
        /// </summary>
        internal TypeCounts GetTypeCount(uint assemblyId, uint descriptorTypeId, uint typeId)
        {
            TypeCounts t;
            this.m_types.TryGetValue(new FieldKey(assemblyId, descriptorTypeId, typeId), out t);
            return t;
        }

        internal Dictionary<FieldKey, TypeCounts> GetTypeCounts()
        {
            return this.m_types;
        }

        /// <summary>
        /// Only the name field changes; the header built in the constructor still holds the earlier
        /// name.
        /// </summary>
        public void SetName(string name)
        {
            this.m_name = name;
        }

        public FinalizerStatus GetFinalizerInfo()
        {
            return this.m_finalizerInfo;
        }

        public int GetSnapshotNo()
        {
            return this.m_profileNo;
        }

        public TimeSpan GetRuntime()
        {
            return this.m_totalRuntime;
        }

        internal void SetRuntime(TimeSpan total, FinalizerStatus finalizerInfo)
        {
            this.m_totalRuntime = total;
            this.m_finalizerInfo = finalizerInfo;
        }

        /// <summary>
        /// Classes are indexed by type id cast to int; a type id above int.MaxValue becomes a
        /// negative index.
        /// </summary>
        internal void AddClass(ClassStatistics classStatistics)
        {
            this.m_classes.h((int)classStatistics.TypeId(), classStatistics);
        }

        internal ClassStatistics GetClass(uint typeId)
        {
            return this.m_classes.P((int)typeId);
        }

        /// <summary>
        /// Returns 0 for a snapshot numbered 0 (such as Empty), -1 when the type id has no class
        /// statistics, otherwise the stored instance count.
        /// </summary>
        internal int GetClassInstanceCount(uint typeId)
        {
            if (this.m_profileNo == 0)
                return 0;

            ClassStatistics ads = this.m_classes.P((int)typeId);
            if (ads != null)
                return ads.InstanceCount();
            else
                return -1;
        }

        /// <summary>
        /// Keeps the array reference itself, including null; GetRoots and WriteSnapshot both handle
        /// null.
        /// </summary>
        internal void SetRoots(MemoryInfoEntry[] roots)
        {
            this.m_roots = roots;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored roots; a null array yields a new
        /// empty array.
        /// </summary>
        public MemoryInfoEntry[] GetRoots()
        {
            if (this.m_roots == null)
                return new MemoryInfoEntry[0];

            MemoryInfoEntry[] modules = new MemoryInfoEntry[m_roots.Length];
            this.m_roots.CopyTo(modules, 0);
            return modules;
        }

        internal void SetSecondaryRoots(MemoryInfoEntry[] roots)
        {
            this.m_secondaryRoots = roots;
        }

        /// <summary>
        /// Same copy-on-read rule as GetRoots, applied to the secondary roots.
        /// </summary>
        public MemoryInfoEntry[] GetSecondaryRoots()
        {
            if (this.m_secondaryRoots == null)
                return new MemoryInfoEntry[0];

            MemoryInfoEntry[] modules = new MemoryInfoEntry[m_secondaryRoots.Length];
            this.m_secondaryRoots.CopyTo(modules, 0);
            return modules;
        }

        public ExtraInfo ExtraInfoValue()
        {
            return this.m_extraInfo;
        }

        internal void SetExtraInfo(ExtraInfo extraInfo)
        {
            this.m_extraInfo = extraInfo;
        }

        /// <summary>
        /// Layout: class count and classes, then object counts, type counts, roots, secondary roots
        /// and an extra info block. Each counter block is counted first because its count must come
        /// before its entries, and both passes use the same s() or w() test so the count matches
        /// what is written.
        /// </summary>
        public void WriteSnapshot(BinaryWriter writer, int version)
        {
            writer.Write(this.m_classes.Count);
            foreach (ClassStatistics classStatistics in this.m_classes)
            {
                classStatistics.Write(writer);
            }


            var validObjectCounts = 0;
            foreach (var counts in this.m_snapshots.Values)
            {
                // Only entries whose s() value is greater than version are kept; s() is the value
                // WriteObjectCount writes first and ReadObjectCount reads back as the profile
                // number.
                if (counts.s() > version)
                    ++validObjectCounts;
            }

            writer.Write(validObjectCounts);
            foreach (var pair in this.m_snapshots)
            {
                if (pair.Value.s() > version)
                    WriteObjectCount(writer, pair);
            }

            // Write the Type statistics

            var validTypeCounts = 0;
            foreach (var typeCounts in this.m_types.Values)
            {
                if (typeCounts.w() > version)
                    ++validTypeCounts;
            }

            writer.Write(validTypeCounts);
            foreach (var typeCounts in this.m_types.Values)
            {
                if (typeCounts.w() > version)
                    typeCounts.C(writer);
            }

            {
                // A null roots array is written as count 0, which reads back as no roots.
                int count = (this.m_roots != null ? this.m_roots.Length : 0);
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    var root = m_roots[i];
                    root.Write(writer);
                }

                count = (this.m_secondaryRoots != null ? this.m_secondaryRoots.Length : 0);
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    var root = m_secondaryRoots[i];
                    root.Write(writer);
                }
            }

            // Written last, after the roots, so it comes after every other block in the layout.
            this.WriteExtraInfo(writer);
        }

        /// <summary>
        /// A leading bool records whether extra info follows; when false nothing else is written.
        /// </summary>
        private void WriteExtraInfo(BinaryWriter writer)
        {
            var doIt = (this.m_extraInfo != null);
            writer.Write(doIt);
            if (doIt)
            {
                this.m_extraInfo.PC(writer);
            }
        }

        /// <summary>
        /// Writes s(), the three key parts, then w(), h(), T() and y(), the same order
        /// ReadObjectCount reads them for current formats.
        /// </summary>
        private void WriteObjectCount(BinaryWriter writer, KeyValuePair<ObjectKey, ObjectCounts> pair)
        {
            ObjectCounts counts = pair.Value;
            writer.Write(counts.s());
            writer.Write(pair.Key.o().GetValue());
            writer.Write(pair.Key.y());
            writer.Write(pair.Key.F());
            writer.Write(counts.w());
            writer.Write(counts.h());
            writer.Write(counts.T());
            writer.Write(counts.y());
        }

        /// <summary>
        /// Fields added in later formats are read only for versions at or above 800, 512 and 849;
        /// for older versions they default to 0. Requires the pool, since the counts are interned.
        /// </summary>
        private void ReadObjectCount(ReportReader reader, int profileFormatVersion, Dictionary<ObjectKey, ObjectCounts> snapshots)
        {
            int profileNo = reader.J();
            MemberToken type = new MemberToken(reader.B());
            uint assemblyID = reader.B();
            uint asmblyID2 = 0;
            if (profileFormatVersion >= 800)
                asmblyID2 = reader.B();
            int count = reader.J();
            long size = reader.K();
            int attachedEvents = 0;
            if (profileFormatVersion >= 512)
                attachedEvents = reader.J();
            int resurrectionCount = 0;
            if (profileFormatVersion >= 849)
                resurrectionCount = reader.J();

            // Even when snapshots is null every field has already been read, so the reader stays
            // positioned at the next record.
            if (snapshots != null)
            {
                ObjectCounts counts = new ObjectCounts(profileNo, count, size, attachedEvents, resurrectionCount);
                ObjectKey key = new ObjectKey(type, assemblyID, asmblyID2);
                snapshots[key] = this.m_objectCountPool[counts];
            }
        }

        /// <summary>
        /// Statics are read before collections, the same order WriteStatics writes them.
        /// </summary>
        internal void ReadStatics(BinaryReader reader, int version)
        {
            this.m_statics = new StaticsTable(reader, version, m_session, m_staticFieldValues);
            this.m_collections = new CollectionTable(reader, version);
        }

        internal void WriteStatics(BinaryWriter writer)
        {
            this.m_statics.x(writer);
            this.m_collections.B(writer);
        }

        internal void AddDuplicateRecord(uint instanceId, int depth)
        {
            m_duplicateRecords.Add(new DuplicateRecord(instanceId, depth));
        }

        /// <summary>
        /// Hands the list to the caller and clears the field, so all records must be added before
        /// this is called.
        /// </summary>
        internal IList<DuplicateRecord> TakeDuplicateRecords()
        {
            var list = this.m_duplicateRecords;
            this.m_duplicateRecords = null;
            return list;
        }

        /// <summary>
        /// Passes 1121, which is at least 1120, so the depth limit is included as ReadDuplicates
        /// expects for duplicates2.bin.
        /// </summary>
        private void WriteDuplicates2(BinaryWriter writer)
        {
            WriteDuplicates(writer, 1121);
        }

        private void OnWriteDuplicatesSizes(BinaryWriter writer)
        {
            this.WriteDuplicatesSizes(writer);
        }
    }

    /// <summary>
    /// Immutable pair of an instance id and depth, added to the list through AddDuplicateRecord.
    /// </summary>
    internal struct DuplicateRecord
    {
        internal readonly uint InstanceId;
        internal readonly int Depth;

        internal DuplicateRecord(uint instanceId, int depth)
        {
            InstanceId = instanceId;
            Depth = depth;
        }
    }

    /// <summary>
    /// Per-type statistics: type id, execution time, instance count and size; the reading
    /// constructor and Write use the same field order, with the time stored as ticks.
    /// </summary>
    internal sealed class ClassStatistics
    {
        private uint typeId;
        private TimeSpan executionTime;
        private int instanceCount;
        private int size;

        internal ClassStatistics(
            uint typeId,
            TimeSpan executionTime,
            int instanceCount,
            int size)
        {
            this.typeId = typeId;
            this.executionTime = executionTime;
            this.instanceCount = instanceCount;
            this.size = size;
        }

        internal ClassStatistics(ReportReader readStream)
        {
            this.typeId = readStream.B();
            // The time is stored as a tick count, the same value Write takes from Ticks.
            this.executionTime = TimeSpan.FromTicks(readStream.K());
            this.instanceCount = readStream.J();
            this.size = readStream.J();
        }

        internal uint TypeId()
        {
            return this.typeId;
        }

        internal int InstanceCount()
        {
            return this.instanceCount;
        }

        internal int Size()
        {
            return this.size;
        }

        internal void Write(BinaryWriter writeStream)
        {
            writeStream.Write(this.typeId);
            writeStream.Write(this.executionTime.Ticks);
            writeStream.Write(this.instanceCount);
            writeStream.Write(this.size);
        }
    }

    /// <summary>
    /// Key made of three uint ids; two keys are equal when all three ids match.
    /// </summary>
    internal sealed class FieldKey
    {
        private uint m_firstId, m_secondId, m_thirdId;
        private int m_hashCode;

        /// <summary>
        /// Leaves all ids and the hash at 0, so it equals any other key made from three zero ids.
        /// </summary>
        internal FieldKey()
        {

        }
        internal FieldKey(uint descriptorAssemblyId,
            uint descriptorTypeId,
            uint staticTypeId)
        {
            this.m_firstId = descriptorAssemblyId;
            this.m_secondId = descriptorTypeId;
            this.m_thirdId = staticTypeId;

            // The hash is the sum of the three id hashes, so keys with the same ids in another
            // order collide: (1,2,3) and (3,2,1) both hash to 6, and Equals then tells them apart.
            this.m_hashCode = descriptorAssemblyId.GetHashCode() + descriptorTypeId.GetHashCode() + staticTypeId.GetHashCode();
        }



        internal uint FirstId()
        {
            return this.m_firstId;
        }

        internal uint SecondId()
        {
            return this.m_secondId;
        }


        internal uint ThirdId()
        {
            return this.m_thirdId;
        }

        public override int GetHashCode()
        {
            return this.m_hashCode;
        }

        /// <summary>
        /// Compares ids in order and returns false for null or any object that is not a FieldKey.
        /// </summary>
        public override bool Equals(object obj)
        {
            var t = obj as FieldKey;
            return t != null && t.m_firstId == this.m_firstId && t.m_secondId == this.m_secondId && t.m_thirdId == this.m_thirdId;
        }
    }
}
