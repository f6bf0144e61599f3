using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using Metadata;

namespace Metadata {
/// <summary>
/// The UnmanagedMemoryTracker object wraps unmanaged memory access to identify raw
/// unmanaged memory usage.
/// </summary>
/// <remarks>
/// This object provides the basic infrastructure to walk
/// over interesting regions of the address space and determine who owns
/// each section.
/// </remarks>
public class UnmanagedMemoryTracker : IDisposable {
    public const int PageNoAccess = 1;
    public const int PageReadOnly           = 2;
    public const int PageReadWrite         = 4;
    public const int PageExecute         = 16;
    public const int PageExecuteRead         = 32;
    public const int StatusPending       = 259;
    public const int PageExecuteOnly = 16; 
    public const int PageExecuteReadOnly = 32;
    public const int PageExecuteReadWrite = 64;
    public const int PageExecuteWriteCopy = 128;
    public const int PageNoAccessAlt = 1;
    public const int MemCommit = 4096;
    public const int MemReserve = 8192;
    public const int MemPhysical = 16384; 
    public const int MemReset = 32768;
    public const int MemFree = 65536;
    public const int MemPrivate = 131072;

    private static readonly Logger2 log = LogFactory.g(typeof(UnmanagedMemoryTracker));

    /// <summary>
    /// Scanning starts at 64 KB, so the lowest 64 KB of the address space is never queried.
    /// </summary>
    internal static readonly uint firstRegionAddress = 65536; // 0x00010000
    internal static readonly ulong highAddressCutoff = 0x0000000FFFF0000;
    internal static readonly ulong addressSpaceLimit = 8796092956672ul;
    bool sourceFlag;
    ulong maxAddress;
    ulong[] workingSet;
    bool workingSetLoaded;
    int workingSetCount;
    private MemoryQuerySource querySource;
    private bool ownsSource;

    private List<RegionEdge> edges;
    private int mode = 1;
    private bool hasManagedRegions;
    private StringBuilder buffer = new StringBuilder(256);

    private List<MemoryRegion> committedRegions = new List<MemoryRegion>();
    private List<MemoryRegion> activeRegions = new List<MemoryRegion>();
    private int edgeIndex;
    private ulong activeEnd;
    private ExtraInfo stats;

    /// <summary>
    /// Sort comparer used to sort region edges by address.
    /// </summary>
    private sealed class RegionAddressComparer : IComparer<RegionEdge> {
        public int Compare(RegionEdge left, RegionEdge right) {
            if (left.GetAddress() < right.GetAddress()) {
                return -1;
            }
            if (left.GetAddress() > right.GetAddress()) {
                return 1;
            } else {
                return 0;
            }
        }
    }

    /// <summary>
    /// Utility structure containing start and endpoints of regions.
    /// </summary>
    private struct RegionEdge {
        internal MemoryRegion Region;
        internal RegionEdgeKind Edge;

        internal RegionEdge(MemoryRegion region, RegionEdgeKind edge) {
            Region = region;
            Edge = edge;
        }

        internal ulong GetAddress() {
            if (Edge == RegionEdgeKind.Start) {
                return Region.GetStart();
            } else {
                return (Region.GetStart() + Region.GetSize());
            }
        }
    }

    /// <summary>
    /// Identifies whether an edge starts or ends a region.
    /// </summary>
    private enum RegionEdgeKind {
        Start = 0,
        End = 1
    }

    /// <summary>
    /// Creates and populates the UnmanagedMemoryTracker object.
    /// </summary>
    /// <param name="source">Source implementing the required memory access</param>
    /// <param name="managedRegions">An array of MemoryRegion objects containing the managed regions</param>
    /// <param name="modules">An array containing the process loaded modules.</param>
    internal UnmanagedMemoryTracker(MemoryQuerySource source,
                                   MemoryRegion[] managedRegions,
                                   ModuleRecord2[] modules) {
        Initialize(source, managedRegions, modules);
    }


    /// <summary>
    /// Populates the UnmanagedMemoryTracker object.
    /// </summary>
    /// <param name="source">Source implementing the required memory access</param>
    /// <param name="managedRegions">An array of MemoryRegion objects containing the managed regions</param>
    /// <param name="modules">An array containing the process loaded modules.</param>
    private void Initialize(MemoryQuerySource source,
                                       MemoryRegion[] managedRegions,
                                       ModuleRecord2[] modules) {
        log.H("Initializing unmanaged memory tracker");

        querySource = source;
        sourceFlag = querySource.M();
        maxAddress = querySource.p();
        hasManagedRegions = managedRegions !=  null && managedRegions.Length > 0;
        if (managedRegions == null) {
            managedRegions = new MemoryRegion[0];
        }

        if (modules == null) {
            modules = new ModuleRecord2[0];
        }

        // Capacity covers two edges per managed region and per module; modules with several
        // segments can push the list past it.
        edges = new List<RegionEdge>((managedRegions.Length + modules.Length) * 2);

        // Load the managed regions into the universe of regions. 
        foreach (MemoryRegion region in managedRegions) {
            // Zero-size managed regions are skipped, so their start and end edges never enter the
            // sorted list.
            if (region.GetSize() > 0UL) {
                edges.Add(new RegionEdge(region, RegionEdgeKind.Start));
                edges.Add(new RegionEdge(region, RegionEdgeKind.End));
            }
        }

        // Load the DLLs and their code segments into regions. 
        for (int i = 0; i < modules.Length; i++) {
            ModuleRecord2 module = modules[i];
            if (module != null) {
                string moduleName = "<Unknown module>";
                if (module.Q != null && module.Q.V != null)
                    moduleName = ((ModuleDescriptor) module.Q.V).y;
                ModuleSegment[] segments = modules[i].x();
                if (segments !=  null) {
                    foreach (ModuleSegment segment in segments) {
                        MemoryRegion
                          region =
                          new MemoryRegion(RegionOwner.g, RegionKind.W, segment.R, segment.u, moduleName, false);
                        edges.Add(new RegionEdge(region, RegionEdgeKind.Start));
                        edges.Add(new RegionEdge(region, RegionEdgeKind.End));
                    }
                }
            }
        }
        // The sweep in AdvanceTo depends on this order. A start and an end edge at the same
        // address compare equal, so their relative order after this sort is not fixed.
        edges.Sort(new RegionAddressComparer());

        log.H("Unmanaged memory tracker initialized");
    }

    /// <summary>
    /// Initializes the working set.
    /// </summary>
    private void InitWorkingSet() {
        log.H("InitWorkingSet begin");

        if (!workingSetLoaded) {
            workingSet = querySource.f();
            workingSetLoaded = true;

            if (workingSet != null) {
                // Cell 0 holds the entry count and the entries follow from cell 1, so the used
                // length is count + 1.
                int count = (int) workingSet[0];
                workingSetCount = count + 1;
                if (count > 0) {
                    // Sorting cells 1..count groups entries for the same 4 KB page next to each
                    // other, which the merge loop below needs.
                    Array.Sort(workingSet, 1, count);
                    int target = 1;
                    int k = 1;
                    while (k < count + 1) {
                        workingSet[target] = workingSet[k++];
                        // Entries whose upper bits (the page address) match are ORed into one
                        // cell, so their low 12 flag bits combine. For example, 0x5003 and 0x5100
                        // merge into 0x5103.
                        while (k < count + 1 && ((workingSet[k] & 0xFFFFFFFFFFFFF000) == (workingSet[target] & 0xFFFFFFFFFFFFF000))) {
                            // Apply the properties to the current range and coalesce
                            workingSet[target] |= workingSet[k++];
                            // Each merged duplicate shrinks the used length by one, so BuildRanges
                            // reads only the compacted prefix.
                            workingSetCount--;
                        }
                        target++;
                    }
                }
            }
            else {
                // With no working set, BuildRanges gets only the terminator cell and returns one
                // unsplit range up to maxAddress.
                workingSet = new ulong[0];
                workingSetCount = 1; // only the terminator
            }
        }
        log.H("InitWorkingSet end");
    }

    /// <summary>
    /// Identify the block ownership for a given memory range.
    /// </summary>
    /// <param name="start"> The base address for the region for which ownership information is desired. </param>
    /// <param name="end"> Endpoint + 1 of the range of memory</param>
    /// <returns>
    /// MemoryRegion object which identifies the block containing the requested blocks.  The returned block starts no earlier
    /// than the starting address.  Null if the block is not found.
    /// </returns>
    private
        MemoryRegion
        FindOwner(ulong start, ulong end) {
        AdvanceTo(start, end);

        if (activeRegions.Count > 0) {
            MemoryRegion owner;
            if (activeRegions.Count > 1) {
                owner = null;

                for (int n = 0; n < activeRegions.Count; n++) {
                    MemoryRegion
                        candidate =
                        activeRegions[n];
                    if (owner !=  null) {
                        owner = SelectOwner(candidate, owner);
                    }
                    else {
                        owner = candidate;
                    }
                }
            }
            else {
                owner = activeRegions[0];
            }
            // The stored region is returned as is only when it matches the queried span exactly.
            // Otherwise a clipped copy is made, starting at the later of start and the owner's
            // start and ending at the earlier of activeEnd and the owner's end.
            if (owner.GetStart() == start && ((owner.GetStart() + owner.GetSize()) == activeEnd))
                return owner;
            else return new MemoryRegion(owner.GetSource(), owner.GetKind(), Math.Max(start, owner.GetStart()), Math.Min(activeEnd, (owner.GetStart() + owner.GetSize())) - Math.Max(start, owner.GetStart()), owner.GetTag(), owner.IsSynthetic());
        }
        return null;
    }

    /// <summary>
    /// Determines which MemoryRegion object is associated and appropriate for the provided region
    /// </summary>
    /// <param name="candidate"> The region being considered as owner. </param>
    /// <param name="current"> The owner chosen so far.</param>
    private MemoryRegion SelectOwner(MemoryRegion candidate,
                                       MemoryRegion current) {
        RegionKind kind = candidate.GetKind();
        switch (kind) {
        case RegionKind.p:
        case RegionKind.r:
        case RegionKind.k:
        case RegionKind.f:
        case RegionKind.m:
        case RegionKind.Y:
        case RegionKind.E:
        case RegionKind.X:
        case RegionKind.D:
        case RegionKind.C:
        case RegionKind.g:
        case RegionKind.A:
        case RegionKind.u:
        case RegionKind.T:
            return candidate;
        case RegionKind.W:
            return candidate;
        case RegionKind.Q:
            return candidate;
        case RegionKind.v:
            return current;
        case RegionKind.l: 
        case RegionKind.S:    
            switch (current.GetKind()) {
            case RegionKind.i:
            case RegionKind.pr:
            case RegionKind.l:
                return current;
            default:
                return candidate;
            }
        case RegionKind.n:
        case RegionKind.b:
        case RegionKind.o:
            return candidate;
        case RegionKind.J:
            return candidate;
        case RegionKind.i:
            switch (current.GetKind()) {
            case RegionKind.i:
                // When two regions of kind i overlap, the newer one loses only if its flags differ
                // and equal AllocationGroup.T. A null symbol record on either side throws here.
                if (candidate.GetSymbolData().Flags != current.GetSymbolData().Flags &&
                    candidate.GetSymbolData().Flags == AllocationGroup.T)
                    return current;
                return candidate;
            case RegionKind.ph:
            case RegionKind.pp:
                return current;
            case RegionKind.p:
            case RegionKind.r:
            case RegionKind.k:
            case RegionKind.f:
            case RegionKind.m:
            case RegionKind.Y:
            case RegionKind.E:
            case RegionKind.X:
            case RegionKind.D:
            case RegionKind.C:
            case RegionKind.g:
            case RegionKind.A:
            case RegionKind.u:
            case RegionKind.T:
            case RegionKind.W:
            case RegionKind.Q:
                return current;
            case RegionKind.l:
            case RegionKind.v:
            case RegionKind.S:
                return candidate;
            case RegionKind.J:
                return candidate;
            default:
                return candidate;
            }
        case RegionKind.ph:
        case RegionKind.pp:
            return candidate;
        case RegionKind.pr:
            switch (current.GetKind()) {
            case RegionKind.i:
                return current;
            default:
                return candidate;
            }
        default:
            return candidate;
        }
    }

    /// <summary>
    /// Returns the result of walking the sorted list from the previous position to the most current region
    /// </summary>
    /// <param name="start"> The base address for the region for which ownership information is desired. </param>
    /// <param name="end"> Endpoint+1 for search range</param>
    /// <remarks> Only advances the active region list </remarks>
    private void AdvanceTo(ulong start,
                                       ulong end) {
        while (edgeIndex < edges.Count) {
            RegionEdge
                edge =
                edges[edgeIndex];
            // Edges at or before start are consumed. An end edge exactly at start therefore closes
            // a region that ends where the query begins.
            if (edge.GetAddress() > start)
                break;

            MemoryRegion region = edge.Region;
            if (edge.Edge == RegionEdgeKind.Start) {
                activeRegions.Add(region);
            }
            else {
                activeRegions.Remove(region);
            }
            edgeIndex++;
        }

        // When nothing covers start, the next edge before end is consumed eagerly, along with
        // every other edge at the same address. The caller sees the owner's real start beyond
        // start and emits a gap first.
        if (activeRegions.Count == 0 && edgeIndex < edges.Count) {
            RegionEdge
                next =
                edges[edgeIndex];
            // Want to load active so use endpoints too, which will
            // occur only at the boundary of a region
            ulong address = next.GetAddress();
            if (address < end) {
                activeRegions.Add(next.Region);
                edgeIndex += 1;
                while (edgeIndex < edges.Count) {
                    next = edges[edgeIndex];
                    if (next.GetAddress() != address) {
                        break;
                    }
                    if (next.Edge == RegionEdgeKind.Start) {
                        activeRegions.Add(next.Region);
                    }
                    else {
                        activeRegions.Remove(next.Region);
                    }
                    edgeIndex += 1;
                }
            }
        }

        if (activeRegions.Count > 0) {
            // Reading edges[edgeIndex] assumes an edge is still pending while regions are active.
            // That holds because every active region's end edge is still in the list.
            activeEnd = edges[edgeIndex].GetAddress();
        }
        else {
            activeEnd = UInt64.MaxValue;
        }
    }

    /// <summary>
    /// Processes a memory region to find the corresponding owner
    /// and adds the region to the list of committed regions.
    /// </summary>
    private void AddRegion (MemoryBasicInfo info)
    {
        string fileName = null;
        RegionKind kind;

        // Field a is compared against MemCommit, MemReserve and MemFree, which are memory state
        // values. 73728 is MemFree | MemCommit (65536 + 4096).
        switch (info.a)
        {
            case MemCommit:
                kind = RegionKind.n;
                // These bits are PageExecute, PageExecuteRead, PageExecuteReadWrite and
                // PageExecuteWriteCopy. Any of them marks the committed block as kind b instead of
                // n.
                if ((info.x & 16) != 0 ||
                    (info.x & 32) != 0 ||
                    (info.x & 64) != 0 ||
                    (info.x & 128) != 0)
                {
                    kind = RegionKind.b;
                }
                fileName = querySource.Y(info.cnh);
                if (!String.IsNullOrEmpty(fileName))
                {
                    // The comparison ignores case. Blocks from this file get kind J and lose their
                    // file name.
                    if (String.Compare(fileName, "ProfilerCallback.dll",
                            true) == 0)
                    {
                        fileName = null;
                        kind = RegionKind.J;
                    }
                }
                else
                {
                    fileName = querySource.J(info.cnh);
                    if (!String.IsNullOrEmpty(fileName))
                    {
                        if (fileName.EndsWith(".symcache"))
                            log.i(".symcache file found");
                    }
                }
                if (String.IsNullOrEmpty(fileName))
                    fileName = null;

                break;
            case MemReserve: 
                kind = RegionKind.pk;
                break;
            case MemFree:
                kind = RegionKind.pD;
                break;
            case 73728:
                kind = RegionKind.pC;
                break;
            // It is something else and we don't care
            default:
                log.b("Unexpected memory state");
                kind = RegionKind.o;
                break;
        }

        // What is the memory type?
        RegionOwner regionOwner = RegionOwner.V;
        // Blocks flagged MemPrivate are attributed to owner g, and all others to owner V.
        if (((info.U & MemPrivate) !=  0))
        {
            regionOwner = RegionOwner.g;
        }
        ulong address = info.g;
        // The block is clipped to maxAddress, so nothing past the query source's limit is
        // recorded.
        ulong end = Math.Min(maxAddress, info.g + info.u);
        MemoryRegion ownerRegion = null;
        ulong ownerStart = 0, ownerEnd = 0;
        ulong previous = 0;
        while (address < end)
        {
            previous = address;
            // A fresh owner lookup happens only when the cached owner span has been passed.
            // Otherwise the cached span is just moved forward to the current address.
            if (ownerEnd == 0 || ownerStart < address)
            {
                if (ownerEnd > address)
                {
                    ownerStart = address;
                }
                else
                {
                    ownerRegion = FindOwner(address, end);
                    // A missing owner becomes ulong.MaxValue via -1. That makes the whole
                    // remaining range one gap and skips the owned-piece branch.
                    ownerStart = (ulong)(ownerRegion != null ? (long)ownerRegion.GetStart() : -1);
                    ownerEnd = (ulong)(ownerRegion != null ? (long)(ownerStart + ownerRegion.GetSize()) : -1);
                }
            }
            if (ownerStart > address)
            {
                ulong gapEnd = Math.Min(ownerStart, end);
                MemoryRegion gap = new MemoryRegion(regionOwner, kind, address, gapEnd - address, fileName, false);
                this.committedRegions.Add(gap);
                address = gapEnd;
            }
            if (ownerStart < end)
            {
                RegionOwner pieceOwner = regionOwner;
                ulong pieceEnd = Math.Min(ownerEnd, end);
                RegionKind pieceKind = TranslateKind(ownerRegion, kind);
                // Pieces with an owner carry the owner's tag rather than the file name found for
                // the block.
                this.committedRegions.Add(new MemoryRegion(pieceOwner, pieceKind, ownerStart, pieceEnd - ownerStart, ownerRegion.GetTag(), false));
                address = pieceEnd;
            }
            // Each pass must move address forward. A pass that does not would loop forever, so it
            // throws instead.
            if (previous >= address)
            {
                log.b("committAddress has not increased in AddRegion");
                throw new MemoryTrackingException (
                    "Failed to add committed region.");
            }
        }
    }

    /// <summary>
    /// Checks for RegionKind.pk memory type and translates this into
    /// more detailed memory type.
    /// </summary>
    private static RegionKind TranslateKind(MemoryRegion owner, RegionKind kind)
    {
        // Reserved memory under owner kinds E, X, D, C, m and Y is mapped to the matching reserved
        // kinds. Other states take the owner's own kind, except free memory, which stays pD.
        if (kind == RegionKind.pk)
        {
            switch (owner.GetKind())
            {
            case RegionKind.E:
                return RegionKind.pf;
            case RegionKind.X:
                return RegionKind.pm;
            case RegionKind.D:
                return RegionKind.pY;
            case RegionKind.C:
                return RegionKind.pE;
            case RegionKind.m:
            case RegionKind.Y:
                return RegionKind.pX;
            default:
                return kind;
            }
        }
        if (kind == RegionKind.pD)
        {
            log.b("Unexpected memory type for profiler region");
            return kind;
        }
        return owner.GetKind();
    }

    /// <summary>
    /// Iterates over all memory regions in the address space
    /// of the process to build list of committed memory.
    /// </summary>
    private void InitCommittedRegions() {
        log.H("InitCommittedRegions begin");

        // The walk runs once. Later calls reuse the split list that SplitPhysicalRegions produced.
        if (this.committedRegions.Count == 0) {
            log.H("Initializing committed regions");
            ulong
                address =
                firstRegionAddress;  // We want to skip < 64 k.
                    
            bool newRegion = true;
            ulong lastFailed = 0;
            MemoryBasicInfo info = new MemoryBasicInfo();
            int failures = 0;
            while (address < maxAddress) {
                
                if (querySource.t(address, info)) {
                    failures = 0;
                    // A zero-size answer would stall the walk, so the scan jumps ahead 64 KB and
                    // marks the next hit as a new region.
                    if (info.u == 0) {
                        log.b("A zero size memInfo was reported.");
                        lastFailed = address + 4096;
                        address += 65536;
                        newRegion = true;
                        continue;
                    }
                    if (newRegion) {
                        log.i(String.Format("New region found: {0}", info.g));
                        // After a failure, the scan steps back in 4 KB pages from the last failed
                        // address, looking for the first address that answers. The aim is to
                        // recover the part of the region that was skipped.
                        if (info.a != MemFree && info.cnh != address && lastFailed < address) {
                            ulong
                                regionAddress =
                                address;
                            address = lastFailed;
                            bool
                                                        found =
                                                        false;
                            // This inner probe does not count toward the 16-failure limit. It
                            // throws if no page up to the region address answers.
                            while (address <= regionAddress) {
                                if (querySource.t(address, info)) {
                                    found = true;
                                    break;
                                }
                                address += 4096;
                            }
                            if (!found) {
                                throw new MemoryTrackingException ("Failed to identify region");
                            }
                        }
                        newRegion = false;
                    }

                    if (info.a == MemCommit) {
                        AddRegion(info);
                    } else if (info.a == MemReserve || info.a == MemFree ||
                               info.a == 73728) {
                        AddRegion(info);
                    }
                    address += info.u;
                }
                else
                {
                    // The first 16 consecutive failures are logged, and the 17th stops the walk.
                    // Any successful query resets the count.
                    if (failures < 16)
                    {
                        log.W(String.Format("VirtualQuery failed: {0:x}, {1:x}, {2:x}, {3:x}", address, info.cnh, info.g,
                            info.u));
                    }
                    else if (failures == 16)
                    {
                        log.W("Too many VirtualQuery failures reported");
                        break;
                    }
                    failures++;
                    lastFailed = address + 4096;
                    ulong nextValid = querySource.f(lastFailed);
                    if (nextValid != 0 && nextValid >= lastFailed)
                    {
                        lastFailed = nextValid;
                        // The scan advances at least 64 KB per failure, so a next-valid address
                        // that sits just ahead cannot keep it stuck.
                        address = Math.Max(nextValid, address + 65536);
                    }
                    else
                    {
                        log.H(String.Format("No next valid address found at {0:x}", lastFailed));
                        break;
                    }
                    newRegion = true;
                }
            }
            log.H("Updating native memory statistics");
            // Statistics are computed on the unsplit list, before SplitPhysicalRegions replaces
            // it.
            UpdateStatistics();
            log.H("Updating physical regions");
            SplitPhysicalRegions();
            log.H("Committed regions Initialized");
        }
        log.H("InitCommittedRegions end");
    }


    /// <summary>
    /// Reports a collection of memory usage statistics grouped
    /// by owner, kind and tag in the unmanaged address space.
    /// </summary>
    /// <remarks>
    /// This call causes committed memory for the process to be determined and subsequently
    /// grouped by owner, kind and tag.
    /// </remarks>
    /// <param name="physicalOnly">Whether or not to restrict the report to physical regions only.</param>
    /// <returns>Collected usage statistics.</returns>
    private MemoryInfoEntry[] CollectMemoryInfo(bool physicalOnly) {
        log.H("GetMemoryInfo begin");

        // Ensure that memory information is ready to report
        InitWorkingSet();
        InitCommittedRegions();

        // If only asking for physical results and the process does not support
        // working set reporting, just short-circuit the whole call.
        if (physicalOnly && workingSet == null)
            return new MemoryInfoEntry[0];

        // One reusable key object is used for lookups only. A new entry is stored on a miss, so
        // the key is never held inside the table.
        MemoryInfoEntry key = new MemoryInfoEntry();
        Hashtable result = new Hashtable();
        for (int n = 0; n < this.committedRegions.Count; n++) {
            MemoryRegion
                region =
                committedRegions[n];

            if (physicalOnly) {
                // The physical report keeps only pieces that fall inside a working-set range.
                if (!region.IsSynthetic())
                    continue;
            }
            else {
                if (!IsTrackedKind(region.GetKind()))
                    continue;
            }

            key.Set(region.GetSource(), region.GetKind(), region.GetTag());

            MemoryInfoEntry existing = (MemoryInfoEntry) result[key];
            if (existing == null) {
                existing = new MemoryInfoEntry(region.GetSource(), region.GetKind(), region.GetTag());
                result[existing] = existing;
            }

            existing.Add((long)region.GetSize());
        }

        MemoryInfoEntry[] array = new MemoryInfoEntry[result.Values.Count];
        result.Values.CopyTo(array, 0);
        log.H("GetMemoryInfo end");

        return array;
    }

    /// <summary>
    /// Utility routine which determines whether the supplied memory type is useful enough to be 
    /// reported.
    /// </summary>
    public static bool IsTrackedKind(RegionKind kind) {
        // Reserved, free and the pC kinds are left out of reports and out of the committed total.
        switch (kind) {
        case RegionKind.pk:
        case RegionKind.pf:
        case RegionKind.pm:
        case RegionKind.pY:
        case RegionKind.pE:
        case RegionKind.pX:
        case RegionKind.pD:
        case RegionKind.pC:
            return false;
        default:
            return true;
        }
    }

    /// <summary>
    /// Reports a collection of memory usage statistics grouped
    /// by owner, kind and tag in the unmanaged address space.
    /// </summary>
    /// <remarks>
    /// This call causes committed memory for the process to be determined and subsequently
    /// grouped by owner, kind and tag.
    /// </remarks>
    /// <returns>Collected usage statistics</returns>
    public MemoryInfoEntry[] GetMemoryInfo() {
        return CollectMemoryInfo(false);
    }
    /// <summary>
    /// Reports a collection of memory usage statistics for the physical regions
    /// of the unmanaged address space.
    /// </summary>
    /// <remarks>
    /// This call causes committed memory for the process to be determined and subsequently
    /// grouped by owner, kind and tag.
    /// </remarks>
    /// <returns>Report of unmanaged memory usage.</returns>
    public MemoryInfoEntry[] GetSubregionMemoryInfo() {
        return CollectMemoryInfo(true);
    }

    /// <summary>
    /// Reports summary statistics about the unmanaged address space.
    /// </summary>
    public
        ExtraInfo
        Stats {
        get {
            // Reading Stats loads the working set and triggers the full address-space walk.
            InitWorkingSet();
            InitCommittedRegions();
            return stats;
        }
    }

    /// <summary>
    /// Releases the underlying memory query source.
    /// </summary>
    public void Dispose() {
        // ownsSource is never set in the shown code, so the source is not disposed here.
        if (ownsSource && querySource !=  null) {
            querySource.Dispose();
            querySource = null;
        }
    }

    /// <summary>
    /// Populates the memory summary structure and statistics for unmanaged
    /// memory processing.
    /// </summary>
    private
        void
        UpdateStatistics() {
        ExtraInfo info = new ExtraInfo();
        RegionStatsAccumulator accumulator = new RegionStatsAccumulator(info);
        bool prevSpecial = false;
        bool prevRegular = false;

        // info.h and info.N are not reset here and start from whatever ExtraInfo's constructor
        // sets.
        info.u = 0;
        info.x = 0;
        info.K = 0;
        info.J = 0;
        info.s = 0;
        info.o = 0;
        info.f = 0;
        info.d = 0;
        info.v = 0;
        info.F = 0;
        info.n = 0;
        info.P = 0;

        for (int n = 0; n < committedRegions.Count; n++) {
            bool special = false, regular = false;
            MemoryRegion
                region =
                committedRegions[n];

            // Kind J is excluded from these totals even though IsTrackedKind accepts it.
            if (IsTrackedKind(region.GetKind()) && region.GetKind() != RegionKind.J) {
                info.h += (long)region.GetSize();

                if (region.GetSource() == RegionOwner.g)
                    info.N += (long)region.GetSize();
            }

            switch (region.GetKind()) {
            case RegionKind.pD:
                accumulator.MarkFinish(region.GetStart());
                accumulator.FlushPending();
                info.K = Math.Max(info.K.Value, (long)region.GetSize());
                info.u += (long)region.GetSize();
                break;
            case RegionKind.m:
            case RegionKind.Y:
            case RegionKind.E:
            case RegionKind.X:
            case RegionKind.D:
            case RegionKind.C:
                accumulator.MarkStart(region.GetStart());
                if (region.GetKind() == RegionKind.C)
                    accumulator.AddPending(region.GetSize(), true);
                else
                    accumulator.FlushPending();
                info.P += (long)region.GetSize();
                if (region.GetKind() == RegionKind.C)
                    info.o += (long)region.GetSize();
                break;
            case RegionKind.pf:
            case RegionKind.pm:
            case RegionKind.pY:
            case RegionKind.pE:
                accumulator.MarkFinish(region.GetStart());
                if (region.GetKind() == RegionKind.pE)
                    accumulator.AddPending(region.GetSize(), false);
                else
                    accumulator.FlushPending();
                break;
            case RegionKind.p:
            case RegionKind.r:
            case RegionKind.k:
                info.n += (long)region.GetSize();
                accumulator.EndRegion(region.GetStart());
                // F counts runs of consecutive regular or special regions. Consecutive regions of
                // these kinds add to it only once.
                if (!prevRegular)
                    info.F++;
                regular = true;
                info.P += (long)region.GetSize();
                break;
            case RegionKind.g:
            case RegionKind.A:
            case RegionKind.u:
                accumulator.EndRegion(region.GetStart());
                if (!prevRegular)
                    info.F++;
                regular = true;
                info.P += (long)region.GetSize();
                break;
            case RegionKind.f:
                info.s += (long)region.GetSize();
                info.n += (long)region.GetSize();
                accumulator.EndRegion(region.GetStart());
                if (!prevSpecial)
                    info.J++;
                if (!prevSpecial && !prevRegular)
                    info.F++;
                info.P += (long)region.GetSize();
                info.o += (long)region.GetSize();
                special = true;
                break;
            case RegionKind.T:
                accumulator.EndRegion(region.GetStart());
                if (!prevSpecial)
                    info.J++;
                if (!prevSpecial && !prevRegular)
                    info.F++;
                info.P += (long)region.GetSize();
                info.o += (long)region.GetSize();
                special = true;
                break;
            case RegionKind.pC:
                // A pC block clears u. Later the free-space and span fields are dropped, because
                // the free-space picture is incomplete.
                info.u = null;
                accumulator.EndRegion(region.GetStart());
                break;
            default:
                accumulator.EndRegion(region.GetStart());
                break;
            }
            prevRegular = regular;
            prevSpecial = special;
        }

        if (committedRegions.Count > 0) {
            MemoryRegion
                last =
                this.committedRegions[this.committedRegions.Count - 1];
            // The last region's end closes any span still open.
            accumulator.EndRegion(last.GetEnd());
        }

        if (!info.u.HasValue) {
            info.K = null;
            info.x = null;
            info.v = null;
        }
        // Without managed regions, the heap-related statistics are reported as null rather than
        // zero.
        if (!this.hasManagedRegions) {
            info.J = null;
            info.s = null;
            info.o = null;
            info.f = null;
            info.d = null;
            info.v = null;
            info.F = null;
            info.n = null;
            info.P = null;
        }

        stats = info;
    }

    /// <summary>
    /// Accumulates the span and pending size statistics while walking the committed regions.
    /// </summary>
    private sealed class RegionStatsAccumulator {
        private readonly ExtraInfo stats;
        private ulong pendingPrivate;
        private ulong pendingTotal;
        internal ulong committedStartMark = ulong.MaxValue;
        internal ulong physicalStartMark = ulong.MaxValue;

        internal RegionStatsAccumulator(ExtraInfo stats) {
            this.stats = stats;
        }

        internal void MarkStart(ulong address) {
            // Marks are set only when unset (MaxValue), so the earliest start of a run wins.
            if (committedStartMark == ulong.MaxValue) {
                committedStartMark = address;
            }
            if (physicalStartMark == ulong.MaxValue) {
                physicalStartMark = address;
            }
        }

        internal void MarkFinish(ulong address) {
            if (committedStartMark == ulong.MaxValue) {
                committedStartMark = address;
            }
            if (physicalStartMark != ulong.MaxValue) {
                long length = (long)(address - physicalStartMark);
                // .Value requires f to already be non-null. UpdateStatistics sets it to 0 before
                // walking.
                stats.f = Math.Max(length, stats.f.Value);
                physicalStartMark = ulong.MaxValue;
            }
        }

        internal void EndRegion(ulong address) {
            if (committedStartMark != ulong.MaxValue) {
                long length = (long)(address - committedStartMark);
                stats.x = Math.Max(length, stats.x ?? 0L);
                committedStartMark = ulong.MaxValue;
            }
            if (physicalStartMark != ulong.MaxValue) {
                long length = (long)(address - physicalStartMark);
                stats.f = Math.Max(length, stats.f.Value);
                physicalStartMark = ulong.MaxValue;
            }
            FlushPending();
        }

        internal void AddPending(ulong size, bool isPrivate) {
            pendingTotal += size;
            if (isPrivate) {
                pendingPrivate += size;
            }
        }

        internal void FlushPending() {
            // Pending runs count only when their total size is between 1 and 84,999 bytes.
            if (pendingTotal > 0 && pendingTotal < 85000) {
                stats.d += (long)pendingPrivate;
                stats.v += (long)pendingTotal;
            }
            pendingTotal = 0;
            pendingPrivate = 0;
        }
    }

    /// <summary>
    /// Utility structure for managing gap regions due to working set kind. Used by SplitPhysicalRegions()
    /// </summary>
    private struct AddressRange {
        internal ulong endAddress;
        internal bool isSplit;
        internal RegionOwner splitSource;
    }

    /// <summary>
    /// Walk over the committed memory blocks to determine which pages are really present.
    /// We break ranges into smaller pieces; ones that were referenced in the working set
    /// will be marked as such while other ones will be left unmarked.
    /// The actual working set data is ordered by page.
    /// </summary>
    private void SplitPhysicalRegions() {
        List<MemoryRegion>
            split =
            new List<MemoryRegion>(committedRegions.Count);
        AddressRange[]
            ranges =
            BuildRanges(this.workingSet, workingSetCount);

        int n = 0;
        AddressRange
            range =
            ranges[n];
        for (int s = 0; s < committedRegions.Count; s++) {
            MemoryRegion
                region =
                committedRegions[s];
            ulong next;
            for (ulong address = region.GetStart(); address < region.GetEnd(); address = next) {
                while (address >= range.endAddress) {
                    // Assumes the ranges reach maxAddress, and that region ends never exceed that
                    // last range's end.
                    range = ranges[++n];
                }
                RegionOwner
                    owner =
                    range.isSplit && region.GetSource() != RegionOwner.g ? range.splitSource : region.GetSource();
                next = Math.Min(region.GetEnd(), range.endAddress);

                MemoryRegion
                    piece =
                    new MemoryRegion(owner, region.GetKind(), address, next - address, region.GetTag(), range.isSplit);
                split.Add(piece);
            }
        }
        committedRegions = split;
    }

    /// <summary>
    /// Processes the working set information to create a list of grouped
    /// working set data for use when attributing addresses to the physical usage.
    /// </summary>
    /// <param name="addresses"> The address array. The first cell contains the number of addresses in the array. </param>
    /// <param name="count"> Cells in use in the address array. One holds the number of addresses and the rest hold the addresses. </param>
    /// <returns> Returns a list of address ranges. </returns>
    private AddressRange[] BuildRanges (ulong[] addresses, int count)
    {
        List<AddressRange> ranges = new List<AddressRange>();
        ulong rangeStart = ulong.MaxValue;
        uint flags = 0;
        ulong rangeEnd = 0;
        for (int n = 1; n < count; n++)
        {
            ulong entry = addresses[n];
            ulong pageStart = entry & 0xFFFFFFFFFFFFF000;
            ulong pageEnd = pageStart + 4096;
            uint pageFlags = (uint) (entry & 0xFFF);
            if (rangeStart != ulong.MaxValue)
            {
                // A new range starts at a gap between pages or a change in flags. For example,
                // pages 0x1000 and 0x2000 with equal flags merge into one range ending at 0x3000.
                if (pageStart > rangeEnd || flags != pageFlags)
                {
                    AddSplit(ranges, flags, rangeEnd);
                    rangeStart = pageStart;
                }
            }
            else
            {
                rangeStart = pageStart;
            }
            // Unmapped stretches between working-set pages become unsplit ranges ending at the
            // next page.
            if (pageStart > rangeEnd)
            {
                ranges.Add(new AddressRange { endAddress = pageStart, isSplit = false });
            }
            rangeEnd = pageEnd;
            flags = pageFlags;
        }
        if (rangeStart < rangeEnd)
        {
            AddSplit(ranges, flags, rangeEnd);
        }
        if (maxAddress > rangeEnd)
        {
            ranges.Add(new AddressRange { endAddress = maxAddress, isSplit = false });
        }
        return ranges.ToArray();
    }

    private static void AddSplit (List<AddressRange> ranges, uint flags, ulong endAddress)
    {
        RegionOwner owner = RegionOwner.g;
        // Bit 0x100 marks a shared page. Bits 5–7 hold the share count, so flags 0x140 gives count
        // 2 and owner u.
        if ((flags & 0x100) != 0)
        {
            uint shareCount = (flags & 0xE0) >> 5;
            owner = shareCount > 1 ? RegionOwner.u : RegionOwner.V;
        }
        ranges.Add(new AddressRange { endAddress = endAddress, isSplit = true, splitSource = owner });
    }
}
}
