/*
 * Builds a map of a process's virtual address space and sums it into MemoryEntry records.
 * Construction turns known managed heaps and module segments into start and end events sorted by
 * address. On first use, InitWorkingSet reads and merges the resident page list.
 * InitCommittedRegions then walks the address space with region queries and splits each region
 * where heaps or modules begin and end, using a forward sweep over those events. It splits the
 * result again at working-set boundaries, so each piece records whether it is resident. GetEntries
 * groups the pieces by owner, kind and tag and totals their sizes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Definitions
{
    /// <summary>
    /// Holds process-wide totals behind internal setters. The nullable members stay null until
    /// something records them.
    /// </summary>
    public sealed class MemorySummary
    {
        private long capacity;
        private long allocated;
        private long? peakAllocated;
        private long? peakCommitted;
        private long? committed;
        private long? reserved;
        private long? freeSize;
        private int? regionCount;
        private int? threadCount;
        private long? maxTimeGap;
        private long? elapsedTicks;
        private long? managedSize;
        private long? totalSize;
        private long? managedTotal;

        internal MemorySummary() { }

        public long Capacity
        {
            get { return capacity; }
            internal set { capacity = value; }
        }
        public long Allocated
        {
            get { return allocated; }
            internal set { allocated = value; }
        }

        public long? PeakAllocated
        {
            get { return peakAllocated; }
            internal set { peakAllocated = value; }
        }
        public long? PeakCommitted
        {
            get { return peakCommitted; }
            internal set { peakCommitted = value; }
        }

        public long? Committed
        {
            get { return committed; }
            internal set { committed = value; }
        }

        public long? Reserved
        {
            get { return reserved; }
            internal set { reserved = value; }
        }

        public long? FreeSize
        {
            get { return freeSize; }
            internal set { freeSize = value; }
        }

        public int? RegionCount
        {
            get { return regionCount; }
            internal set { regionCount = value; }
        }
        public int? ThreadCount
        {
            get { return threadCount; }
            internal set { threadCount = value; }
        }
        public long? MaxTimeGap
        {
            get { return maxTimeGap; }
            internal set { maxTimeGap = value; }
        }
        public long? ElapsedTicks
        {
            get { return elapsedTicks; }
            internal set { elapsedTicks = value; }
        }

        public long? ManagedSize
        {
            get { return managedSize; }
            internal set { managedSize = value; }
        }
        public long? TotalSize
        {
            get { return totalSize; }
            internal set { totalSize = value; }
        }
        public long? ManagedTotal
        {
            get { return managedTotal; }
            internal set { managedTotal = value; }
        }

        /// <summary>
        /// Writes a presence flag and, only when a value exists, the value itself. The read helpers
        /// below consume the same layout.
        /// </summary>
        private static void WriteNullable(BinaryWriter writer, long? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }
        }

        private static void WriteNullable(BinaryWriter writer, int? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue)
            {
                writer.Write(value.Value);
            }
        }

        /// <summary>
        /// Mirrors WriteNullable: it reads the flag with v() and reads the value only when the flag
        /// is set, returning null otherwise.
        /// </summary>
        private static long? ReadNullableInt64(BinaryDataReader reader)
        {
            bool hasValue = reader.v();
            if (hasValue)
            {
                return reader.T();
            }
            return null;
        }

        private static int? ReadNullableInt32(BinaryDataReader reader)
        {
            bool hasValue = reader.v();
            if (hasValue)
            {
                return reader.r();
            }
            return null;
        }
    }

    public partial class MemoryTracker : IDisposable
    {
        /// <summary>
        /// Protection, state and type values compared against the fields of RegionInfo. AddRegion
        /// tests Protect with the flag constants and matches State exactly against the state
        /// constants.
        /// </summary>
        public const int ProtectNoAccess = 1;
        public const int ProtectReadOnly = 2;
        public const int ProtectReadWrite = 4;
        public const int ProtectExecute = 16;
        public const int ProtectExecuteRead = 32;
        public const int StatusPending = 259;
        public const int ExecuteFlag = 16;
        public const int ExecuteReadFlag = 32;
        public const int ExecuteReadWriteFlag = 64;
        public const int GuardFlag = 128;
        public const int NoAccessFlag = 1;
        public const int CommitState = 4096;
        public const int ReserveState = 8192;
        public const int ResetState = 16384;
        public const int WriteCombineFlag = 32768;
        public const int FreeState = 65536;
        public const int PrivateType = 131072;

        /// <summary>
        /// Source of region queries, module names and the working set. Dispose releases it only
        /// when ownsReader is set.
        /// </summary>
        private MemoryReaderBase reader;

        private bool isCurrentProcess;

        /// <summary>
        /// Exclusive upper end of the scan in InitCommittedRegions and of the points built by
        /// GetBoundaryPoints. AddRegion clips every region to it.
        /// </summary>
        private ulong addressLimit;

        /// <summary>
        /// Element 0 holds the entry count. Each entry from index 1 carries a page address above
        /// bit 11 and flags in the low 12 bits. After InitWorkingSet the entries are sorted and
        /// merged per page.
        /// </summary>
        private ulong[] workingSet;

        // Indicator of whether a snapshot has been taken of the working set of the analyzed process.
        private bool workingSetInitialized;

        /// <summary>
        /// Number of valid elements including the count slot, so entries occupy indexes 1 through
        /// workingSetCount - 1. It drops by one for each merged duplicate page.
        /// </summary>
        private int workingSetCount;

        /// <summary>
        /// Filled once by InitCommittedRegions in address order, then replaced by the finer list
        /// from UpdatePhysicalRegions. A non-empty list means the scan has already run.
        /// </summary>
        private List<MemoryRegion> regions = new List<MemoryRegion>();

        /// <summary>
        /// Managed heaps and module segments covering the current sweep position, kept in step with
        /// boundaryIndex by AdvanceBoundaries.
        /// </summary>
        private List<MemoryRegion> activeRegions = new List<MemoryRegion>();

        private bool ownsReader;

        private MemorySummary summary;

        private bool hasManagedHeaps;

        // Start and end points of the managed heaps and modules, sorted by address.
        private List<BoundaryEvent> boundaries = null;

        /// <summary>
        /// Index of the next boundary event not yet applied. It only moves forward, so FindRegion
        /// must be called with non-decreasing addresses.
        /// </summary>
        private int boundaryIndex;

        /// <summary>
        /// Position of the next unapplied boundary while some region is active, or UInt64.MaxValue
        /// when none is. FindRegion trims its result to this position.
        /// </summary>
        private ulong nextBoundary;

        private int sequence = 1;

        private StringBuilder scratch = new StringBuilder(256);

        private static readonly Logger log = LogManager.m(typeof(MemoryTracker));

        /// <summary>
        /// The scan in InitCommittedRegions starts at AllocationGranularity. AddressMask is the
        /// limit the process reader reports for a process other than the current one.
        /// </summary>
        internal static readonly uint AllocationGranularity = 65536u;
        internal static readonly ulong AddressMask = 0xFFFF0000UL;
        internal static readonly ulong KernelBoundary = 0x7FFFFFF0000UL;

        internal MemoryTracker(MemoryReaderBase process, MemoryRegion[] managedHeaps,
            LoadedModule[] managedModules)
        {
            Initialize(process, managedHeaps, managedModules);
        }

        /// <summary>
        /// Stores the reader, its address limit and whether it targets the current process. It then
        /// turns each non-empty managed heap and each module segment into a Start and an End event.
        /// Null arrays are treated as empty. hasManagedHeaps is true whenever at least one heap was
        /// passed, even one of size zero.
        /// </summary>
        private void Initialize(MemoryReaderBase process, MemoryRegion[] managedHeaps,
            LoadedModule[] managedModules)
        {
            log.B("Initializing unmanaged memory tracker");

            reader = process;

            isCurrentProcess = reader.IsCurrentProcess();
            addressLimit = reader.GetAddressLimit();
            hasManagedHeaps = managedHeaps != null && managedHeaps.Length > 0;

            if (managedHeaps == null)
            {
                managedHeaps = new MemoryRegion[0];
            }

            if (managedModules == null)
            {
                managedModules = new LoadedModule[0];
            }

            // The capacity assumes two events per heap and per module. A module with several
            // segments makes the list grow past it.
            boundaries = new List<BoundaryEvent>((managedHeaps.Length + managedModules.Length) * 2);

            foreach (MemoryRegion heapRegion in managedHeaps)
            {
                // A zero-size heap would put its Start and End at the same position, so it is
                // skipped.
                if (heapRegion.GetSize() > 0)
                {
                    boundaries.Add(new BoundaryEvent(heapRegion, BoundaryKind.Start));
                    boundaries.Add(new BoundaryEvent(heapRegion, BoundaryKind.End));
                }
            }

            for (int moduleIndex = 0; moduleIndex < managedModules.Length; moduleIndex++)
            {
                LoadedModule managedModule = managedModules[moduleIndex];
                if (managedModule != null)
                {
                    // Module regions get ItemKind.Item19 and use the module's file name as tag, or
                    // the placeholder text when the name cannot be reached.
                    const string unknownModuleFile = "<Unknown module>";
                    string fileName = unknownModuleFile;
                    if (managedModule.m != null && managedModule.m.P != null)
                    {
                        fileName = managedModule.m.P.d;
                    }

                    // Each segment becomes its own region, with segment.A and segment.w passed as
                    // start and size to the MemoryRegion constructor.
                    ModuleSegment[] range = managedModules[moduleIndex].E();
                    if (range != null)
                    {
                        foreach (ModuleSegment segment in range)
                        {
                            MemoryRegion moduleRegion = new MemoryRegion(MemoryOwner.Unmanaged, ItemKind.Item19,
                                (ulong)segment.A, (ulong)segment.w,
                                fileName, false);
                            boundaries.Add(new BoundaryEvent(moduleRegion, BoundaryKind.Start));
                            boundaries.Add(new BoundaryEvent(moduleRegion, BoundaryKind.End));
                        }
                    }
                }
            }

            // Orders events by address only, so AdvanceBoundaries can apply them with one forward
            // pass.
            boundaries.Sort(new EntryComparer());

            log.B("Unmanaged memory tracker initialized");
        }

        /// <summary>
        /// Gets the snapshot of the working set of the analyzed process.
        /// </summary>
        private void InitWorkingSet()
        {
            log.B("InitWorkingSet begin");

            // Runs once. Later calls keep the first snapshot. When the reader returns null, an
            // empty array with workingSetCount 1 is stored, so later loops see no entries.
            if (!workingSetInitialized)
            {
                workingSet = reader.GetWorkingSet();
                workingSetInitialized = true;

                if (workingSet != null)
                {
                    // Slot 0 holds the number of entries that follow it.
                    int count = (int)workingSet[0];
                    workingSetCount = count + 1;
                    if (count > 0)
                    {
                        // Sorting indexes 1 through count puts entries for the same page next to
                        // each other, so they can be merged in one pass.
                        Array.Sort(workingSet, 1, count);

                        // Coalesce entries
                        int niOut = 1;
                        // niOut is the write index and ni the read index. The compaction works in
                        // place because niOut never passes ni.
                        int ni = 1;
                        while (ni < count + 1)
                        {
                            workingSet[niOut] = workingSet[ni++];

                            // If equivalent, coalesce
                            while ((ni < count + 1) &&
                                ((workingSet[ni] & 0xFFFFFFFFFFFFF000) == (workingSet[niOut] & 0xFFFFFFFFFFFFF000)))
                            {
                                // Entries whose bits above the low 12 match describe the same
                                // page, so their flag bits are ORed into one entry. Example:
                                // 0x5003 followed by 0x5105 becomes 0x5107, and workingSetCount
                                // drops by one.
                                workingSet[niOut] |= workingSet[ni++];
                                workingSetCount--;
                            }

                            niOut++;
                        }
                    }
                }
                else
                {
                    workingSet = new ulong[0];
                    workingSetCount = 1;
                }
            }

            log.B("InitWorkingSet end");
        }

        /// <summary>
        /// Returns the managed heap or module that covers start, trimmed so it starts at start (or
        /// at its own start when that is later) and ends at the next boundary or its own end,
        /// whichever comes first. Returns null when nothing covers the address before end.
        /// </summary>
        private MemoryRegion FindRegion(ulong start, ulong end)
        {
            AdvanceBoundaries(start, end);

            // When several heaps or modules overlap, SelectRegion is applied pairwise, with the
            // candidate as first and the current winner as second.
            if (activeRegions.Count > 0)
            {
                MemoryRegion selected;
                if (activeRegions.Count > 1)
                {
                    selected = null;
                    foreach (MemoryRegion candidate in activeRegions)
                    {
                        if (selected != null)
                        {
                            selected = SelectRegion(candidate, selected);
                        }
                        else
                        {
                            selected = candidate;
                        }
                    }
                }
                else
                {
                    selected = activeRegions[0];
                }

                // Example of trimming: a region at 0x10000 of size 0x20000, with start 0x20000 and
                // nextBoundary 0x28000, gives a copy at 0x20000 of size 0x8000.
                if (selected.GetStart() == start && selected.GetStart() + selected.GetSize() == nextBoundary)
                {
                    return selected;
                }
                else
                {
                    ulong regionStart = Math.Max(start, selected.GetStart());
                    ulong size = (Math.Min(nextBoundary, selected.GetStart() + selected.GetSize()) - regionStart);
                    return new MemoryRegion(selected.GetOwner(), selected.GetRegionType(), regionStart, size, selected.GetTag(), selected.IsTransient());
                }
            }

            return null;
        }

        /// <summary>
        /// Decides which of two overlapping regions wins. Most kinds keep first. Item10 always
        /// yields to second. Item21 and Item22 yield to Item23, Item27 and Item21. Item27 yields
        /// only to Item23. Item23 yields to the listed heap and module kinds, but not to Item10,
        /// Item21, Item22, Item14 or Item27.
        /// </summary>
        private MemoryRegion SelectRegion(MemoryRegion first, MemoryRegion second)
        {
            ItemKind kind = first.GetRegionType();
            switch (kind)
            {
                case ItemKind.Item00:
                    return first;
                case ItemKind.Item01:
                    return first;
                case ItemKind.Item02:
                    return first;
                case ItemKind.Item19:
                    return first;
                case ItemKind.Item03:
                    return first;
                case ItemKind.Item04:
                    return first;
                case ItemKind.Item05:
                    return first;
                case ItemKind.Item06:
                    return first;
                case ItemKind.Item07:
                    return first;
                case ItemKind.Item08:
                    return first;
                case ItemKind.Item09:
                    return first;
                case ItemKind.Item15:
                    return first;
                case ItemKind.Item16:
                    return first;
                case ItemKind.Item17:
                    return first;
                case ItemKind.Item18:
                    return first;
                case ItemKind.Item20:
                    return first;
                case ItemKind.Item10:
                    return second;
                case ItemKind.Item21:
                case ItemKind.Item22:
                    {
                        if (second.GetRegionType() == ItemKind.Item23 || second.GetRegionType() == ItemKind.Item27 || second.GetRegionType() == ItemKind.Item21)
                        {
                            return second;
                        }
                        else
                        {
                            return first;
                        }
                    }
                case ItemKind.Item11:
                case ItemKind.Item12:
                case ItemKind.Item13:
                    return first;
                case ItemKind.Item14:
                    return first;
                case ItemKind.Item23:
                    {
                        switch (second.GetRegionType())
                        {
                            case ItemKind.Item10:
                            case ItemKind.Item21:
                            case ItemKind.Item22:
                                return first;
                            case ItemKind.Item00:
                            case ItemKind.Item01:
                            case ItemKind.Item02:
                            case ItemKind.Item19:
                            case ItemKind.Item03:
                            case ItemKind.Item04:
                            case ItemKind.Item05:
                            case ItemKind.Item06:
                            case ItemKind.Item07:
                            case ItemKind.Item08:
                            case ItemKind.Item09:
                            case ItemKind.Item15:
                            case ItemKind.Item16:
                            case ItemKind.Item17:
                            case ItemKind.Item18:
                            case ItemKind.Item20:
                            case ItemKind.Item25:
                            case ItemKind.Item26:
                                return second;
                            case ItemKind.Item23:
                                // Between two Item23 regions, second wins only when first's stack
                                // trace has scope Cancelled and second's scope differs. Both tags
                                // are read as ModuleIdentity here.
                                if (first.GetStackTrace().Scope != second.GetStackTrace().Scope && first.GetStackTrace().Scope == LoadStatus.Cancelled)
                                {
                                    return second;
                                }
                                return first;
                            case ItemKind.Item14:
                            case ItemKind.Item27:
                                return first;
                            default:
                                return first;
                        }
                    }
                case ItemKind.Item25:
                case ItemKind.Item26:
                    return first;
                case ItemKind.Item27:
                    {
                        if (second.GetRegionType() == ItemKind.Item23)
                        {
                            return second;
                        }
                        return first;
                    }
            }

            return first;
        }

        /// <summary>
        /// Applies, in order, every event at or before start: a Start adds its region and an End
        /// removes it. If nothing is left active, it jumps to the next event when that lies before
        /// end and applies all events at that same position, so a region that begins inside the
        /// range is still found. Finally it sets nextBoundary to the next unapplied event, or to
        /// UInt64.MaxValue when nothing is active.
        /// </summary>
        private void AdvanceBoundaries(ulong start, ulong end)
        {
            while (boundaryIndex < boundaries.Count)
            {
                BoundaryEvent boundary = boundaries[boundaryIndex];
                if (boundary.GetPosition() > start)
                {
                    break;
                }
                MemoryRegion region = boundary.Region;
                if (boundary.Kind == BoundaryKind.Start)
                {
                    activeRegions.Add(region);
                }
                else
                {
                    activeRegions.Remove(region);
                }
                boundaryIndex++;
            }

            if (activeRegions.Count == 0 && boundaryIndex < boundaries.Count)
            {
                BoundaryEvent next = boundaries[boundaryIndex];
                ulong position = next.GetPosition();
                if (position < end)
                {
                    activeRegions.Add(next.Region);
                    boundaryIndex++;
                    while (boundaryIndex < boundaries.Count)
                    {
                        next = boundaries[boundaryIndex];
                        if (next.GetPosition() != position)
                        {
                            break;
                        }
                        if (next.Kind == BoundaryKind.Start)
                        {
                            activeRegions.Add(next.Region);
                        }
                        else
                        {
                            activeRegions.Remove(next.Region);
                        }
                        boundaryIndex++;
                    }
                }
            }

            if (activeRegions.Count > 0)
            {
                nextBoundary = boundaries[boundaryIndex].GetPosition();
            }
            else
            {
                nextBoundary = UInt64.MaxValue;
            }
        }

        /// <summary>
        /// Classifies one queried region by state and protection, then cuts it along managed heaps
        /// and modules. Uncovered stretches keep the queried kind and file name. Covered stretches
        /// take a kind from GetMappedType and the covering region's tag. Pieces are appended to
        /// regions in address order.
        /// </summary>
        private void AddRegion(RegionInfo info)
        {
            string fileName = null;
            ItemKind regionType;
            switch (info.State)
            {
                case CommitState:
                    {
                        regionType = ItemKind.Item11;
                        // A committed region counts as Item12 when Protect has any execute or
                        // guard flag, and as Item11 otherwise.
                        if ((info.Protect & ExecuteFlag) != 0
                            || (info.Protect & ExecuteReadFlag) != 0
                            || (info.Protect & ExecuteReadWriteFlag) != 0
                            || (info.Protect & GuardFlag) != 0)
                        {
                            regionType = ItemKind.Item12;
                        }

                        // The module name is looked up at the allocation base. If it equals the
                        // compared file name, ignoring case, the region becomes Item14 with no
                        // name. Without a module name, the mapped file name is tried instead.
                        fileName = reader.GetModuleFileName(info.AllocationBase);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            if (string.Compare(fileName, "ProfilerCallback.dll", true) == 0)
                            {
                                fileName = null;
                                regionType = ItemKind.Item14;
                            }
                        }
                        else
                        {
                            fileName = reader.GetMappedFileName(info.AllocationBase);
                            if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".symcache"))
                            {
                                log.s(".symcache file found");
                            }
                        }

                        // Empty names become null, because MemoryEntry equality would otherwise
                        // keep an empty-string tag apart from a null tag in GetEntries.
                        if (string.IsNullOrEmpty(fileName))
                        {
                            fileName = null;
                        }

                        break;
                    }
                case ReserveState:
                    regionType = ItemKind.Item28;
                    break;
                case FreeState:
                    regionType = ItemKind.Item34;
                    break;
                // State is matched exactly, so the combined value needs its own case. Any other
                // value is logged and recorded as Item13.
                case FreeState | ReserveState:
                    regionType = ItemKind.Item35;
                    break;
                default:
                    log.j("Unexpected memory state");
                    regionType = ItemKind.Item13;
                    break;
            }

            // Owner is Unmanaged when the region's type has PrivateType set, and Private
            // otherwise.
            MemoryOwner owner = MemoryOwner.Private;
            if ((info.RegionType & PrivateType) != 0)
            {
                owner = MemoryOwner.Unmanaged;
            }

            ulong address = info.BaseAddress;
            // The end is clipped to addressLimit, so no piece reaches past the scanned range.
            ulong end = Math.Min(addressLimit, info.BaseAddress + info.RegionSize);

            MemoryRegion match = null;
            ulong matchStart = 0;
            ulong matchEnd = 0;
            ulong previousAddress = 0;

            // Parts of the region may be covered by known managed heaps or modules,
            // so the region is split at their boundaries.
            while (address < end)
            {
                previousAddress = address;

                // A new lookup is needed on the first pass and whenever the remembered match
                // started before address. If that match still reaches past address, it continues
                // from address. Otherwise FindRegion is called again, and a miss sets both bounds
                // to UInt64.MaxValue so the rest becomes one gap.
                if ((matchEnd == 0) || (matchStart < address))
                {
                    if (matchEnd > address)
                    {
                        matchStart = address;
                    }
                    else
                    {
                        match = FindRegion(address, end);

                        matchStart = (match != null) ? match.GetStart() : UInt64.MaxValue;
                        matchEnd = (match != null) ? (matchStart + match.GetSize()) : UInt64.MaxValue;
                    }
                }

                // Example: a region from 0x10000 to 0x50000 with a heap from 0x20000 to 0x30000
                // first adds a gap from 0x10000 to 0x20000 here and the heap piece below. The next
                // pass finds no match and adds a gap from 0x30000 to 0x50000.
                if (matchStart > address)
                {
                    ulong gapEnd = Math.Min(matchStart, end);
                    MemoryRegion gap = new MemoryRegion(owner, regionType, address,
                        gapEnd - address, fileName, false);
                    regions.Add(gap);
                    address = gapEnd;
                }

                // match is non-null here, because a miss sets matchStart to UInt64.MaxValue, which
                // is never below end.
                if (matchStart < end)
                {
                    MemoryOwner matchOwner = owner;
                    ulong matchLimit = Math.Min(matchEnd, end);
                    ItemKind matchType = GetMappedType(match, regionType);
                    regions.Add(new MemoryRegion(matchOwner, matchType, matchStart,
                        matchLimit - matchStart, match.GetTag(), false));
                    address = matchLimit;
                }

                // Each pass must advance address, or the loop would repeat forever, so it throws
                // instead.
                if (previousAddress >= address)
                {
                    log.j("committAddress has not increased in AddRegion");
                    throw new MemoryTrackingException("Failed to add committed region.");
                }
            }
        }

        /// <summary>
        /// Picks the kind of a covered piece. In a reserved region (Item28), certain covering kinds
        /// map to reserved variants and any other kind stays Item28. A free region (Item34) keeps
        /// its own kind after logging. Every other state takes the covering region's kind.
        /// </summary>
        private static ItemKind GetMappedType(MemoryRegion region, ItemKind type)
        {
            if (type == ItemKind.Item28)
            {
                switch (region.GetRegionType())
                {
                    case ItemKind.Item06:
                        return ItemKind.Item29;
                    case ItemKind.Item07:
                        return ItemKind.Item30;
                    case ItemKind.Item08:
                        return ItemKind.Item31;
                    case ItemKind.Item09:
                        return ItemKind.Item32;
                    case ItemKind.Item04:
                    case ItemKind.Item05:
                        return ItemKind.Item33;
                    default:
                        return ItemKind.Item28;
                }
            }
            else if (type == ItemKind.Item34)
            {
                log.j("Unexpected memory type for profiler region");
                return type;
            }

            return region.GetRegionType();
        }

        /// <summary>
        /// Walks the address space from AllocationGranularity up to addressLimit, one queried
        /// region at a time, and feeds committed, reserved and free regions to AddRegion. It runs
        /// only while regions is empty, so the scan happens once per tracker. InitWorkingSet must
        /// run first, because UpdatePhysicalRegions reads the working set at the end.
        /// </summary>
        private void InitCommittedRegions()
        {
            log.B("InitCommittedRegions begin");

            if (regions.Count == 0)
            {
                log.B("Initializing committed regions");

                ulong address = AllocationGranularity;
                bool newRegion = true;

                ulong lastValidAddress = 0;
                RegionInfo info = new RegionInfo();
                int failures = 0;

                while (address < addressLimit)
                {
                    if (reader.TryQueryRegion(address, info))
                    {
                        failures = 0;

                        // A zero-size answer cannot advance the walk, so it skips 64 KiB and marks
                        // the next region as new.
                        if (info.RegionSize == 0)
                        {
                            log.j("A zero size memInfo was reported.");

                            lastValidAddress = address + 4096;
                            address += 65536;

                            newRegion = true;
                            continue;
                        }

                        if (newRegion)
                        {
                            log.s(string.Format("New region found: {0}", info.BaseAddress));

                            // Scan forward from the last valid address to find the
                            // first page that can be queried.
                            if ((info.State != FreeState) &&
                               (info.AllocationBase != address) &&
                               (lastValidAddress < address))
                            {
                                // The rescan goes page by page from lastValidAddress up to address
                                // and stops at the first page that answers, leaving info
                                // describing that page. If no page answers, the walk ends with an
                                // exception.
                                ulong scanEnd = address;
                                address = lastValidAddress;
                                bool found = false;
                                for (; address <= scanEnd;
                                    address += 4096)
                                {
                                    if (reader.TryQueryRegion(address, info))
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    throw new MemoryTrackingException("Failed to identify region");
                                }
                            }

                            newRegion = false;
                        }

                        // States other than commit, reserve, free and their combination are not
                        // passed on and leave no region.
                        if (info.State == CommitState)
                        {
                            AddRegion(info);
                        }
                        else if (info.State == ReserveState || info.State == FreeState || info.State == (FreeState | ReserveState))
                        {
                            AddRegion(info);
                        }

                        // On to the next region
                        address += info.RegionSize;
                    }
                    else
                    {
                        // Only the first 16 consecutive failures are logged, and the 17th stops
                        // the walk. Any success resets the count.
                        if (failures < 16)
                        {
                            log.X(string.Format("VirtualQuery failed: {0:x}, {1:x}, {2:x}, {3:x}",
                                address, info.AllocationBase, info.BaseAddress, info.RegionSize));
                        }
                        else if (failures == 16)
                        {
                            log.X("Too many VirtualQuery failures reported");
                            break;
                        }
                        failures++;

                        // With ProcessMemoryReader, GetNextRegionAddress returns its argument, so
                        // the next address is the larger candidate, address + 64 KiB.
                        lastValidAddress = address + 4096;
                        ulong nextAddress =
                            reader.GetNextRegionAddress(lastValidAddress);

                        // A zero or backward answer means no further region is known, so the walk
                        // ends.
                        if (nextAddress != 0 && nextAddress >= lastValidAddress)
                        {
                            lastValidAddress = nextAddress;
                            address =
                                Math.Max(nextAddress, address + 65536);
                        }
                        else
                        {
                            log.B(string.Format("No next valid address found at {0:x}", lastValidAddress));
                            break;
                        }

                        newRegion = true;
                    }
                }

                log.B("Updating native memory statistics");

                UpdateStatistics();

                log.B("Updating physical regions");
                UpdatePhysicalRegions();
                log.B("Committed regions Initialized");
            }

            log.B("InitCommittedRegions end");
        }

        // Splits the regions at the working set boundaries.
        private void UpdatePhysicalRegions()
        {
            List<MemoryRegion> physicalRegions = new List<MemoryRegion>(regions.Count);

            // Each point marks the end of a stretch. An owned point closes a resident run whose
            // owner comes from the page flags. A non-owned point closes a non-resident gap.
            BoundaryPoint[] points =
                GetBoundaryPoints(workingSet, workingSetCount);

            int pointIndex = 0;
            BoundaryPoint point = points[pointIndex];
            foreach (MemoryRegion region in regions)
            {
                ulong next;
                for (ulong address = region.GetStart(); address < region.GetEnd(); address = next)
                {
                    // Advances to the first point beyond address, so the piece ends at that point
                    // or at the region end, whichever comes first. Regions are in address order,
                    // so pointIndex never goes back.
                    while (address >= point.Address)
                    {
                        point = points[++pointIndex];
                    }

                    // A resident piece takes its owner from the page flags unless the region is
                    // Unmanaged. The piece's IsTransient flag records whether it is resident.
                    MemoryOwner owner = (point.IsOwned && region.GetOwner() != MemoryOwner.Unmanaged) ?
                        point.Owner : region.GetOwner();
                    next = Math.Min(region.GetEnd(), point.Address);

                    MemoryRegion physicalRegion = new MemoryRegion(owner, region.GetRegionType(), address,
                        next - address, region.GetTag(), point.IsOwned);

                    physicalRegions.Add(physicalRegion);
                }
            }
            // The replacement list is non-empty whenever the scan found regions, which keeps
            // InitCommittedRegions from scanning again.
            regions = physicalRegions;
        }

        /// <summary>
        /// Turns the sorted, merged page list into boundary points. A non-owned point goes at each
        /// page not contiguous with the previous one, and an owned point at the end of each
        /// contiguous run with the same flags. Example: pages 0x1000 and 0x2000 with equal flags,
        /// then 0x5000, give 0x1000 off, 0x3000 on, 0x5000 off, 0x6000 on, then addressLimit off.
        /// </summary>
        private BoundaryPoint[] GetBoundaryPoints(ulong[] pages, int count)
        {
            List<BoundaryPoint> points = new List<BoundaryPoint>();

            ulong rangeStart = UInt64.MaxValue;
            uint lastFlags = 0;
            ulong last = 0;

            for (int i = 1; i < count; i++)
            {
                ulong entry = pages[i];

                ulong page = entry & ~4095UL;
                ulong pageEnd = page + 4096;
                uint flags = (uint)(entry & 4095);

                if (rangeStart != UInt64.MaxValue)
                {
                    // A gap, or a change of flags, closes the current run with an owned point at
                    // its end.
                    if (page > last || lastFlags != flags)
                    {
                        AddWorkingSetPoint(points, lastFlags, last);
                        rangeStart = page;
                    }
                }
                else
                {
                    rangeStart = page;
                }

                if (page > last)
                {
                    points.Add(new BoundaryPoint()
                    {
                        Address = page,
                        IsOwned = false
                    });
                }

                last = pageEnd;
                lastFlags = flags;
            }

            // Closes the last run, if there is one, with an owned point.
            if (rangeStart < last)
            {
                AddWorkingSetPoint(points, lastFlags, last);
            }

            // A final non-owned point at addressLimit gives addresses past the last resident page
            // a point to stop at.
            if (addressLimit > last)
            {
                points.Add(new BoundaryPoint()
                {
                    Address = addressLimit,
                    IsOwned = false
                });
            }

            return points.ToArray();
        }

        /// <summary>
        /// Creates the owned point that closes a resident run. Without bit 0x100 the owner is
        /// Unmanaged. With it, bits 5 to 7 give shareCount: a count above 1 makes the owner Stack,
        /// and anything else makes it Private. Example: flags 0x145 give shareCount 2 and owner
        /// Stack.
        /// </summary>
        private static void AddWorkingSetPoint(List<BoundaryPoint> points, uint flags, ulong address)
        {
            MemoryOwner owner = MemoryOwner.Unmanaged;
            if ((flags & 0x100) != 0)
            {
                uint shareCount = (flags & 0xE0) >> 5;
                if (shareCount > 1)
                {
                    owner = MemoryOwner.Stack;
                }
                else
                {
                    owner = MemoryOwner.Private;
                }
            }

            points.Add(new BoundaryPoint()
            {
                Address = address,
                IsOwned = true,
                Owner = owner
            });
        }

        /// <summary>
        /// Ensures the working set and the region scan exist, in that order, then groups regions by
        /// owner, kind and tag and adds up their sizes. With privateOnly it keeps only resident
        /// pieces, whatever their kind. Otherwise it keeps every kind that IsTrackedType accepts,
        /// resident or not. The returned array follows Hashtable order and is not sorted.
        /// </summary>
        private MemoryEntry[] GetEntries(bool privateOnly)
        {
            log.B("GetMemoryInfo begin");

            InitWorkingSet();
            InitCommittedRegions();

            if (privateOnly && workingSet == null)
            {
                return new MemoryEntry[0];
            }

            // One key is refilled per region through SetFields, so lookups allocate nothing. A new
            // entry is created only on a miss and stored as its own key, which works because
            // equality ignores the size.
            MemoryEntry key = new MemoryEntry();
            Hashtable entries = new Hashtable();

            for (int index = 0; index < regions.Count; index++)
            {
                MemoryRegion memRegion = regions[index];
                if (privateOnly && !memRegion.IsTransient())
                    continue;

                if (!privateOnly && !IsTrackedType(memRegion.GetRegionType()))
                    continue;

                key.SetFields(memRegion.GetOwner(), memRegion.GetRegionType(),
                    memRegion.GetTag());
                MemoryEntry entry = entries[key] as MemoryEntry;
                if (entry == null)
                {
                    entry = new MemoryEntry(memRegion.GetOwner(),
                        memRegion.GetRegionType(), memRegion.GetTag());
                    entries[entry] = entry;
                }
                entry.AddSize((long)memRegion.GetSize());
            }

            MemoryEntry[] result = new MemoryEntry[entries.Values.Count];
            entries.Values.CopyTo(result, 0);

            log.B("GetMemoryInfo end");
            return result;
        }

        /// <summary>
        /// Rejects the reserved and free kinds, Item28 through Item35, that AddRegion and
        /// GetMappedType produce. GetMemoryEntries therefore reports only the remaining kinds.
        /// </summary>
        public static bool IsTrackedType(ItemKind type)
        {
            switch (type)
            {
                case ItemKind.Item28:
                case ItemKind.Item29:
                case ItemKind.Item30:
                case ItemKind.Item31:
                case ItemKind.Item32:
                case ItemKind.Item33:
                case ItemKind.Item34:
                case ItemKind.Item35:
                    return false;
            }

            return true;
        }

        public MemoryEntry[] GetMemoryEntries()
        {
            return GetEntries(false);
        }

        public MemoryEntry[] GetPrivateEntries()
        {
            return GetEntries(true);
        }

        /// <summary>
        /// Triggers the same one-time initialization as GetEntries before returning the summary
        /// object.
        /// </summary>
        public MemorySummary Summary
        {
            get
            {
                InitWorkingSet();
                InitCommittedRegions();
                return summary;
            }
        }

        /// <summary>
        /// Releases the reader only when ownsReader is set, and leaves it open otherwise.
        /// </summary>
        public void Dispose()
        {
            if (ownsReader)
            {
                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
            }
        }

        /// <summary>
        /// Orders events by position alone. List.Sort is not stable, so events at equal positions
        /// may end up in any relative order.
        /// </summary>
        private sealed class EntryComparer : IComparer<BoundaryEvent>
        {
            public int Compare(BoundaryEvent x, BoundaryEvent y)
            {
                if (x.GetPosition() < y.GetPosition())
                {
                    return -1;
                }
                if (x.GetPosition() > y.GetPosition())
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Pairs a region with whether it marks that region's start or its end. GetPosition returns
        /// the start address or start + size accordingly.
        /// </summary>
        private struct BoundaryEvent
        {
            internal MemoryRegion Region;
            internal BoundaryKind Kind;

            internal BoundaryEvent(MemoryRegion region, BoundaryKind kind)
            {
                Region = region;
                Kind = kind;
            }

            internal ulong GetPosition()
            {
                if (Kind == BoundaryKind.Start)
                {
                    return Region.GetStart();
                }
                return Region.GetStart() + Region.GetSize();
            }
        }

        /// <summary>
        /// Accumulates byte counts and address marks into a MemorySummary. MarkStart and MarkEnd
        /// measure the span from the pending start to the next end into MaxTimeGap. FlushCounters
        /// adds the current counts to the totals and then resets them.
        /// </summary>
        private sealed class RegionAccumulator
        {
            private readonly MemorySummary summary;
            private ulong managedBytes;
            private ulong totalBytes;
            internal ulong firstMark = UInt64.MaxValue;
            internal ulong pendingMark = UInt64.MaxValue;

            internal RegionAccumulator(MemorySummary summary)
            {
                this.summary = summary;
            }

            internal void MarkStart(ulong address)
            {
                if (firstMark == UInt64.MaxValue)
                {
                    firstMark = address;
                }
                if (pendingMark == UInt64.MaxValue)
                {
                    pendingMark = address;
                }
            }

            internal void MarkEnd(ulong address)
            {
                if (firstMark == UInt64.MaxValue)
                {
                    firstMark = address;
                }
                // MaxTimeGap must already hold a value, since .Value throws when it is null.
                // Clearing the pending mark lets the next MarkStart open a new span.
                if (pendingMark != UInt64.MaxValue)
                {
                    long gap = (long)(address - pendingMark);
                    summary.MaxTimeGap = Math.Max(gap, summary.MaxTimeGap.Value);
                    pendingMark = UInt64.MaxValue;
                }
            }

            internal void AddBytes(ulong size, bool managed)
            {
                totalBytes += size;
                if (managed)
                {
                    managedBytes += size;
                }
            }

            internal void FlushCounters()
            {
                // Counts are added only when the total is above zero and below 85000, and are
                // cleared either way. The lifted nullable additions leave a total null if it was
                // null.
                if (totalBytes > 0 && totalBytes < 85000)
                {
                    summary.ManagedTotal = summary.ManagedTotal + (long)managedBytes;
                    summary.TotalSize = summary.TotalSize + (long)totalBytes;
                }
                totalBytes = 0;
                managedBytes = 0;
            }
        }

        /// <summary>
        /// End of a stretch of address space, as built by GetBoundaryPoints. Owner is set only on
        /// owned points.
        /// </summary>
        private struct BoundaryPoint
        {
            internal ulong Address;
            internal bool IsOwned;
            internal MemoryOwner Owner;
        }
    }

    /// <summary>
    /// Fixed description of one stretch of address space. GetStackTrace returns the tag only when
    /// the tag is a ModuleIdentity.
    /// </summary>
    internal sealed class MemoryRegion
    {
        private ItemKind type;
        private MemoryOwner owner;
        private ulong start;
        private ulong size;
        private object tag;
        private bool isTransient;

        internal MemoryRegion(MemoryOwner owner, ItemKind type, ulong start, ulong size, object tag, bool isTransient)
        {
            this.owner = owner;
            this.type = type;
            this.start = start;
            this.size = size;
            this.tag = tag;
            this.isTransient = isTransient;
        }

        internal MemoryOwner GetOwner()
        {
            return owner;
        }

        internal ItemKind GetRegionType()
        {
            return type;
        }

        internal ulong GetStart()
        {
            return start;
        }

        internal ulong GetEnd()
        {
            return start + size;
        }

        internal ulong GetSize()
        {
            return size;
        }

        internal object GetTag()
        {
            return tag;
        }

        internal ModuleIdentity GetStackTrace()
        {
            return tag as ModuleIdentity;
        }

        internal bool IsTransient()
        {
            return isTransient;
        }
    }

    /// <summary>
    /// SelectRegion checks Scope against Cancelled when it chooses between two Item23 regions.
    /// </summary>
    public enum LoadStatus
    {
        None = 0,
        Loaded = 1,

        Faulted = 130,

        Cancelled = 131
    }

    internal sealed class NameTables
    {
        internal static Dictionary<string, int> MemoryTypeNames;

        internal static Dictionary<string, int> ProtectionNames;

        internal static Dictionary<string, int> StateNames;

        internal static Dictionary<string, int> OwnerNames;

        internal static Dictionary<string, int> CategoryNames;
    }

    /// <summary>
    /// The masks overlap: ReadWrite includes the ReadOnly and NoAccess bits, so an &amp; test for
    /// ReadOnly also matches ReadWrite.
    /// </summary>
    [Flags]
    public enum ProtectionFlags
    {
        None = 0x0000,

        NoAccess = 0x0001,
        ReadOnly = 0x0003,
        ReadWrite = 0x0007,
        Guard = 0x0008,

        NoCache = 0x0010,
        WriteCopy = 0x0020,
        Execute = 0x0040,
        ExecuteMask = 0x0078,
        WriteCombine = 0x0080,

        Private = 0x0100,
        Mapped = 0x0200,
        Image = 0x0400,
        Committed = 0x0800,
        Reserved = 0x1000,

        AccessMaskA = 0x067F,
        AccessMaskB = 0x063F,
    }

    /// <summary>
    /// AddRegion assigns Unmanaged or Private. AddWorkingSetPoint can also give Stack, for pages
    /// with a share count above 1.
    /// </summary>
    public enum MemoryOwner
    {
        Unmanaged = 0,

        Private = 1,

        Stack = 2,
    }

    internal sealed class SymbolTable
    {
        internal static Dictionary<string, int> SymbolNames;
    }

    public enum MemoryCategory
    {
        Unknown = 0,
        Heap = 1,
        Code = 2,
        Data = 3,
        Image = 4,
    }
}
