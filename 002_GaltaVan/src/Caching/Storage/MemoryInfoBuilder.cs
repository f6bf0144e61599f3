/*
 * Builds a summary of a process's committed virtual memory, totalled by region type, kind and
 * module name. InitWorkingSet loads the working-set page entries once, then sorts them and merges
 * duplicates. InitCommittedRegions walks the address space through memorySource queries and passes
 * each committed block to AddCommittedRegion, which splits the block at working-set runs and at
 * known regions; AddGapRegions records working-set pages that fall between queried blocks. Known
 * regions are replayed as sorted start and end events that AdvanceRegionEvents consumes as the
 * address rises. Both the working-set index and the event index only move forward, so the scan
 * must visit addresses in increasing order. GetMemoryInfo then sums the stored pieces by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GaltaVan.WinInterop.Kernel;

namespace Caching.Storage
{
    public partial class MemoryInfoBuilder
    {
        private static readonly Logger log = LogManager.b(typeof(MemoryInfoBuilder));
        /// <summary>
        /// Windows page-protection (PAGE_*) and memory state and type (MEM_*) values; MemImage is
        /// tested against MemoryBasicInfo.RegionType to mark image-backed blocks.
        /// </summary>
        public const int PageNoAccess = 0x00000001;
        public const int PageReadOnly = 0x00000002;
        public const int PageReadWrite = 0x00000004;
        public const int PageExecute = 0x00000010;
        public const int PageExecuteRead = 0x00000020;
        public const int StatusPending = 0x00000103;
        public const int PageExecuteCopy = 0x00000010;
        public const int PageExecuteReadAlias = 0x00000020;
        public const int PageExecuteReadWrite = 0x00000040;
        public const int PageExecuteWriteCopy = 0x00000080;
        public const int MemCommit = 0x00001000;
        public const int MemReserve = 0x00002000;
        public const int MemFree = 0x00004000;
        public const int MemPrivate = 0x00008000;
        public const int MemMapped = 0x00010000;
        public const int MemImage = 0x00020000;

        private StringBuilder textBuilder = new StringBuilder(256);
        private bool isInitialized;
        /// <summary>
        /// Slot 0 holds the page count from the source. Each later slot holds a page address in its
        /// high bits and flags in its low 12 bits; after InitWorkingSet, slots 1 to workingSetCount
        /// - 1 are sorted with one slot per page.
        /// </summary>
        private ulong[] workingSetPages;
        private bool workingSetLoaded;
        /// <summary>
        /// MemoryRegion pieces appended in ascending address order; while it is empty,
        /// InitCommittedRegions treats the scan as not yet done.
        /// </summary>
        private ArrayList committedRegions = new ArrayList();
        /// <summary>
        /// Starts at 1 to skip the count slot, and only ever moves forward.
        /// </summary>
        private int workingSetIndex = 1;
        private int workingSetCount;
        private IProcessMemorySource memorySource;
        /// <summary>
        /// Start and end events for the known regions, sorted by position; regionEventIndex is the
        /// next one to consume, and nextEventPosition is the position of that event while any
        /// region is active, otherwise ulong.MaxValue.
        /// </summary>
        private List<RegionEvent> regionEvents;
        private int regionEventIndex;
        private ulong nextEventPosition;

        /// <summary>
        /// Regions whose start event has been consumed but whose end event has not.
        /// </summary>
        private List<MemoryRegion> activeRegions = new List<MemoryRegion>();

        /// <summary>
        /// The code uses C() as a region's start and C() + i() as its exclusive end, so a start
        /// event sits on the first byte and an end event one past the last.
        /// </summary>
        private struct RegionEvent
        {
            internal MemoryRegion Region;
            internal RegionEventKind Kind;

            internal RegionEvent(MemoryRegion region, RegionEventKind kind)
            {
                Region = region;
                Kind = kind;
            }

            internal ulong Position
            {
                get
                {
                    if (Kind == RegionEventKind.Start)
                        return Region.C();
                    else
                        return Region.C() + Region.i();
                }
            }
        }

        private sealed class RegionEventComparer : IComparer<RegionEvent>
        {
            /// <summary>
            /// Orders events by position alone, so a start and an end at the same address compare
            /// equal and may come out of the sort in either order; AdvanceRegionEvents consumes
            /// every event at a position together, so that order does not matter.
            /// </summary>
            public int Compare(RegionEvent first, RegionEvent second)
            {
                if (first.Position < second.Position)
                {
                    return -1;
                }
                else if (first.Position > second.Position)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The session is optional; when one is given, it must be profiling the same process
        /// (compared by a_), and its region and filter arrays are passed on, otherwise both are
        /// null.
        /// </summary>
        public MemoryInfoBuilder(ProcessInfo processInfo, ProfilingSession session)
        {
            if (processInfo == null)
                throw new ArgumentNullException("processInfo");

            IProcessMemorySource profilerData = new ProcessMemoryReader(processInfo);
            MemoryRegion[] AppDomains = null;
            AllocationFilter[] IgnoredModules = null;
            if (session != null)
            {
                ProcessInfo sessionProcess = session.r_;
                if (sessionProcess != null && sessionProcess.a_ != processInfo.a_)
                    throw new InvalidOperationException("The provided session is not profiling the specified process.");
                AppDomains = session.hk();
                IgnoredModules = session.IG();
            }
            Initialize(profilerData, AppDomains, IgnoredModules);
        }

        internal MemoryInfoBuilder(IProcessMemorySource source, MemoryRegion[] regions, AllocationFilter[] filters)
        {
            Initialize(source, regions, filters);
        }

        /// <summary>
        /// Moves forward to the first slot whose page address, with the flag bits masked off, is at
        /// or above address. For example, with pages 0x1000, 0x2000 and 0x5000, seeking 0x3000
        /// stops at 0x5000. It never moves back.
        /// </summary>
        private void SeekWorkingSet(ulong address)
        {
            while (workingSetIndex < workingSetCount)
            {
                if ((workingSetPages[workingSetIndex] & 0xFFFFFFFFFFFFF000) >= address)
                    break;
                ++workingSetIndex;
            }
        }


        /// <summary>
        /// Runs once. A null result becomes an empty array with workingSetCount of 1, meaning no
        /// pages; later code reads only the slots below workingSetCount.
        /// </summary>
        private void InitWorkingSet()
        {
            log.I("InitWorkingSet begin");
            if (!workingSetLoaded)
            {
                workingSetPages = memorySource.xL();
                workingSetLoaded = true;
                if (workingSetPages != null)
                {
                    int pageCount = (int)workingSetPages[0];
                    workingSetCount = pageCount + 1;
                    if (pageCount > 0)
                    {

                        // Sorts only slots 1 to pageCount, then compacts in place, OR-ing the
                        // flags of entries that share a page. For example, [3, 0x2001, 0x1005,
                        // 0x1100] sorts to 0x1005, 0x1100, 0x2001 and merges to 0x1105, 0x2001,
                        // dropping workingSetCount from 4 to 3.
                        Array.Sort<ulong>(workingSetPages, 1, pageCount);
                        int target = 1;
                        int source = 1;
                        while (source < pageCount + 1)
                        {
                            workingSetPages[target] = workingSetPages[source++];
                            while ((source < pageCount + 1) && ((workingSetPages[source] & 0xFFFFFFFFFFFFF000) == (workingSetPages[target] & 0xFFFFFFFFFFFFF000)))
                            {
                                workingSetPages[target] |= workingSetPages[source++];
                                workingSetCount--;
                            }
                            target++;
                        }
                    }

                }
                else
                {
                    workingSetPages = new ulong[0];
                    workingSetCount = 1;
                }
            }
            log.I("InitWorkingSet end");
        }

        /// <summary>
        /// The scan begins at the first 64 KB boundary and stops below the 32-bit or 64-bit limit,
        /// chosen by memorySource.xO().
        /// </summary>
        internal static readonly uint AllocationGranularity = 0x10000;
        internal static readonly ulong AddressSpaceLimit32 = 0xFFFF0000;
        internal static readonly ulong AddressSpaceLimit64 = 0x7FFFFFF0000;

        /// <summary>
        /// Reduces the active regions pairwise with PreferRegion to a single region. The region is
        /// returned as is when it runs exactly from start to the next event. Otherwise a copy
        /// clipped to [max(start, C()), min(nextEventPosition, C() + i())) is returned: for a
        /// region at 0x10000 of size 0x8000, with start 0x12000 and the next event at 0x14000, the
        /// copy covers 0x12000 with size 0x2000.
        /// </summary>
        private MemoryRegion GetActiveRegion(ulong start, ulong end)
        {
            AdvanceRegionEvents(start, end);
            if (activeRegions.Count > 0)
            {
                MemoryRegion region;
                if (activeRegions.Count > 1)
                {
                    region = null;
                    foreach (MemoryRegion candidate in activeRegions)
                    {
                        if (region != null)
                            region = PreferRegion(candidate, region);
                        else
                            region = candidate;
                    }
                }
                else
                {
                    region = activeRegions[0];
                }

                if ((region.C() == start) && (region.C() + region.i() == nextEventPosition))
                {
                    return region;
                }
                else
                {
                    ulong sectionBase = Math.Max(start, region.C());
                    ulong size = Math.Min(nextEventPosition, region.C() + region.i()) - sectionBase;
                    return new MemoryRegion(region.a(), region.j(), sectionBase, size, region.e(), region.F());
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Applies every event at or before address, adding regions on start events and removing
        /// them on end events.
        /// </summary>
        private void AdvanceRegionEvents(ulong address, ulong end)
        {
            while (regionEventIndex < regionEvents.Count)
            {
                RegionEvent current = regionEvents[regionEventIndex];
                if (current.Position > address)
                    break;

                MemoryRegion region = current.Region;
                // Add or remove from list of object currently active
                if (current.Kind == RegionEventKind.Start)
                    activeRegions.Add(region);
                else
                    activeRegions.Remove(region);

                regionEventIndex++;
            }

            // If nothing is active but another event lies before end, all events at that later
            // position are applied now, so a region that starts partway through the current block
            // is still found; GetActiveRegion then clips the region to its own start.
            if (activeRegions.Count == 0 && regionEventIndex < regionEvents.Count)
            {
                RegionEvent current = regionEvents[regionEventIndex];
                ulong position = current.Position;
                if (position < end)
                {
                    activeRegions.Add(current.Region); // Must be an end
                    regionEventIndex++;

                    while (regionEventIndex < regionEvents.Count)
                    {
                        current = regionEvents[regionEventIndex];
                        if (current.Position != position)
                            break;
                        // Add or remove from list of object currently active
                        if (current.Kind == RegionEventKind.Start)
                            activeRegions.Add(current.Region);
                        else
                            activeRegions.Remove(current.Region);
                        regionEventIndex++;
                    }
                }
            }

            // While any region is active, its end event has not been consumed, so regionEventIndex
            // still points at a valid event here.
            if (activeRegions.Count > 0)
                nextEventPosition = regionEvents[regionEventIndex].Position;
            else
                nextEventPosition = ulong.MaxValue;
        }

        /// <summary>
        /// Kind becomes g when the protection has any execute bit, and otherwise stays x. The
        /// module name is looked up through Hk and, failing that, through Hs. The block is then cut
        /// into pieces, each ending at the nearest working-set run boundary, known-region boundary
        /// or block end.
        /// </summary>
        private void AddCommittedRegion(MemoryBasicInfo info)
        {
            string moduleName = null;

            RegionKind kind = RegionKind.x;

            if ((info.Protect & GaltaVan.WinInterop.Kernel.PageConsts.PAGE_EXECUTE) != 0
                || (info.Protect & GaltaVan.WinInterop.Kernel.PageConsts.PAGE_EXECUTE_READ) != 0
                || (info.Protect & GaltaVan.WinInterop.Kernel.PageConsts.PAGE_EXECUTE_READWRITE) != 0
                || (info.Protect & GaltaVan.WinInterop.Kernel.PageConsts.PAGE_EXECUTE_WRITECOPY) != 0)
            {
                kind = RegionKind.g;
            }

            moduleName = memorySource.Hk(info.AllocationBase);

            if (moduleName != null)
            {
                // Memory of the named profiler DLL loses its module name and is tagged with kind L
                // instead.
                if (string.Compare(moduleName, "ProfilerCallback.dll", true) == 0)
                {
                    moduleName = null;
                    kind = RegionKind.L;
                }
            }
            else
            {
                moduleName = memorySource.Hs(info.AllocationBase);
                if (moduleName != null)
                {
                    if (moduleName.EndsWith(".symcache"))
                        log.L(".symcache file found");
                }
            }

            RegionType type = RegionType.n;

            if ((info.RegionType & MemImage) != 0)
                type = RegionType.A;

            ulong address = info.BaseAddress;
            ulong end = info.BaseAddress + info.RegionSize;

            ulong wsStart = 0;
            ulong wsEnd = 0;
            uint wsFlags = 0;

            MemoryRegion region = null;

            ulong regionStart = 0;
            ulong regionEnd = 0;

            while (address < end)
            {
                // A new working-set run is looked up only when there is none yet or the current
                // one starts below address; a run that still reaches past address is just trimmed
                // to start there.
                if ((wsEnd == 0 || wsStart < address))
                {
                    if (wsEnd > address)
                        wsStart = address;
                    else
                    {
                        SeekWorkingSet(address);
                        if (workingSetIndex < workingSetCount)
                        {
                            ulong page = workingSetPages[workingSetIndex];
                            wsStart = page & 0xFFFFFFFFFFFFF000;
                            wsFlags = (uint)(page & 0xFFF);
                            wsEnd = wsStart;

                            // Collapse consecutive working set pages
                            while (workingSetIndex < workingSetCount && wsEnd < end)
                            {
                                ulong nextPage = workingSetPages[workingSetIndex];
                                ulong nextAddress = nextPage & 0xFFFFFFFFFFFFF000;
                                if (nextAddress != wsEnd || (nextPage & 0xFFF) != wsFlags)
                                    break;
                                wsEnd = nextAddress + 0x1000;
                                ++workingSetIndex;
                            }
                        }
                        else
                        {
                            // With no pages left, the run is pushed to ulong.MaxValue so that only
                            // region or gap pieces can be chosen.
                            wsStart = ulong.MaxValue;
                            wsEnd = ulong.MaxValue;
                            wsFlags = 0;
                        }
                    }
                }

                if ((regionEnd == 0 || regionStart < address))
                {
                    if (regionEnd > address)
                        regionStart = address;
                    else
                    {
                        region = GetActiveRegion(address, end);
                        // No region maps to -1, which as ulong equals ulong.MaxValue, the same
                        // sentinel the working-set run uses.
                        regionStart = (ulong)((region != null) ? (long)region.C() : -1L);
                        regionEnd = (ulong)((region != null) ? (long)(regionStart + region.i()) : -1L);
                    }
                }


                ulong sectionStart, sectionEnd;
                // The next piece starts at whichever of the run and the region begins first, and
                // ends at the nearest following boundary. When both are ulong.MaxValue, a single
                // gap fills the rest of the block and the loop ends.
                if (wsStart < regionStart)
                {
                    sectionStart = wsStart;
                    sectionEnd = Math.Min(wsEnd, regionStart);
                }
                else if (regionStart < wsStart)
                {
                    sectionStart = regionStart;
                    sectionEnd = Math.Min(Math.Min(regionEnd, wsStart), end);
                }
                else
                {
                    sectionStart = wsStart;
                    sectionEnd = Math.Min(wsEnd, regionEnd);
                }

                // Bytes before the next piece are in neither a run nor a known region, so they are
                // stored with the block's type, kind and module and with inWorkingSet false.
                if (sectionStart > address)
                {
                    ulong gapEnd = Math.Min(sectionStart, end);
                    MemoryRegion gap = new MemoryRegion(type, kind, address, gapEnd - address, moduleName, false);
                    committedRegions.Add(gap);
                    address = gapEnd;
                }

                if (sectionStart < end)
                {
                    // A piece counts as in the working set only when the current run starts inside
                    // it.
                    bool inWorkingSet = wsStart >= sectionStart && wsStart < sectionEnd;
                    if (regionStart >= sectionStart && regionStart < sectionEnd)
                    {
                        RegionType sectionType = type;
                        // When bit 0x100 of the flags is set, shareCount is bits 5 to 7: flags
                        // 0x1A5 give (0xA0 >> 5) = 5, which is above 1, so the type is J; a count
                        // of 0 or 1 gives n.
                        if (inWorkingSet && (wsFlags & 0x0100) != 0)
                        {
                            uint shareCount = (wsFlags & 0x00E0) >> 5;
                            if (shareCount > 1)
                                sectionType = RegionType.J;
                            else
                                sectionType = RegionType.n;
                        }

                        // This committed section contains an allocated object
                        committedRegions.Add(new MemoryRegion(sectionType, region.j(), sectionStart, sectionEnd - sectionStart, region.e(), inWorkingSet));
                    }
                    else
                    {
                        // Outside a known region the piece keeps the block's kind and module; its
                        // type starts as A and the same shareCount test on wsFlags picks J or n.
                        RegionType sectionType = RegionType.A;

                        if ((wsFlags & 0x0100) != 0)
                        {
                            uint shareCount = (wsFlags & 0x00E0) >> 5;
                            if (shareCount > 1)
                                sectionType = RegionType.J;
                            else
                                sectionType = RegionType.n;
                        }

                        MemoryRegion section = new MemoryRegion(sectionType, kind, sectionStart, sectionEnd - sectionStart, moduleName, inWorkingSet);
                        committedRegions.Add(section);
                    }
                    address = sectionEnd;
                }
            }
        }

        /// <summary>
        /// Records working-set pages in [start, end) that no queried block covered, merging
        /// adjacent pages with equal flags; each piece has kind d, no module and inWorkingSet true.
        /// For example, pages 0x5000 and 0x6000 with flags 0x101 and page 0x8000 with flags 0x001
        /// give [0x5000, 0x7000) as n and [0x8000, 0x9000) as A.
        /// </summary>
        private void AddGapRegions(ulong start, ulong end)
        {
            if (start == end)
                return;

            this.SeekWorkingSet(start);
            if (workingSetIndex >= workingSetCount)
                return;

            ulong page = workingSetPages[workingSetIndex];
            ulong address = page & 0xFFFFFFFFFFFFF000;
            uint flags = (uint)(page & 0xFFF);

            while (address < end)
            {
                // Look for consecutive pages with the same properties 
                // To make the list of committed blocks smaller
                ulong blockEnd = address;
                ulong nextPage, nextAddress;
                while (workingSetIndex < workingSetCount && blockEnd < end)
                {
                    nextPage = workingSetPages[workingSetIndex];
                    nextAddress = nextPage & 0xFFFFFFFFFFFFF000;
                    if (nextAddress != blockEnd || (nextPage & 0xFFF) != flags)
                        break;

                    blockEnd = nextAddress + 0x1000;
                    ++workingSetIndex;
                }

                RegionType type = RegionType.A;

                if ((flags & 0x0100) != 0)
                {
                    uint shareCount = (flags & 0x00E0) >> 5;
                    if (shareCount > 1)
                        type = RegionType.J;
                    else
                        type = RegionType.n;
                }

                // For every gap add a managed heap committed virtual memory block that is either dirty or not by evaluating working set
                committedRegions.Add(new MemoryRegion(type, RegionKind.d, address, blockEnd - address, null, true));

                address = blockEnd;

                if (address >= end || workingSetIndex >= workingSetCount)
                    break;

                page = workingSetPages[workingSetIndex];
                address = page & 0xFFFFFFFFFFFFF000;
                flags = (uint)(page & 0xFFF);
            }
        }

        /// <summary>
        /// Builds the pieces once; later calls reuse them. The one MemoryBasicInfo is refilled by
        /// each memorySource.Z query.
        /// </summary>
        private void InitCommittedRegions()
        {
            log.I("InitCommittedRegions begin");
            if (committedRegions.Count == 0)
            {
                log.I("Initializing committed regions");

                ulong address = AllocationGranularity;
                bool newRegion = true;
                ulong searchStart = 0;
                MemoryBasicInfo info = new MemoryBasicInfo();
                ulong lastEnd = 0;
                ulong limit = memorySource.xO() ? AddressSpaceLimit64 : AddressSpaceLimit32;
                while (address < limit)
                {
                    if (memorySource.Z(address, info))
                    {
                        // A zero-size answer cannot move address forward, so the scan skips one
                        // allocation granule and notes a restart point one page in.
                        if (info.RegionSize == 0)
                        {
                            log.m("A zero size memInfo was reported.");
                            searchStart = address + 0x1000;
                            address += AllocationGranularity;
                            newRegion = true;
                        }
                        else
                        {
                            if (newRegion)
                            {
                                log.L(string.Format("New region found: {0}", info.BaseAddress));
                                // When a new region's AllocationBase is not the queried address
                                // and an earlier restart point exists, the scan goes back page by
                                // page from that point to the first address that answers, and
                                // throws if none does before the region.
                                if (info.AllocationBase != address && searchStart < address)
                                {
                                    ulong regionAddress = address;
                                    address = searchStart;
                                    bool found = false;
                                    for (; address <= regionAddress; address += 0x1000)
                                        if (memorySource.Z(address, info))
                                        {
                                            found = true;
                                            break;
                                        }

                                    if (!found)
                                        throw new RegionException("Failed to identify region");
                                }


                                // Covers working-set pages between the end of the last block and
                                // this one before the new block is processed, which keeps
                                // committedRegions in address order.
                                this.AddGapRegions(lastEnd, address);

                                newRegion = false;
                            }

                            if (info.State == GaltaVan.WinInterop.Kernel.CommitConsts.MEM_COMMIT)
                            {
                                AddCommittedRegion(info);
                            }

                            address += info.RegionSize;
                            lastEnd = address;
                        }
                    }
                    else
                    {
                        // On a failed query the scan asks Hp for the next address past the failure
                        // and jumps there only if that address is nonzero and larger; otherwise it
                        // steps one allocation granule.
                        searchStart = address + 0x1000;
                        ulong nextAddress = memorySource.Hp(searchStart);
                        if (nextAddress != 0 && nextAddress > searchStart)
                        {
                            searchStart = nextAddress;
                            address = nextAddress;
                        }
                        else
                        {
                            address += AllocationGranularity;
                        }
                        newRegion = true;
                    }
                }

                // Catches working-set pages after the last block, up to where the scan stopped.
                this.AddGapRegions(lastEnd, address);
                log.I("Committed regions Initialized");
            }
            log.I("InitCommittedRegions end");
        }

        /// <summary>
        /// Groups pieces by the triple (a(), j(), e()). One reusable key is reset with O() for each
        /// lookup, and a new MemoryInfo is stored only when the lookup misses, so the key object
        /// never goes into the table; each hit adds the piece's i() through n(). The result order
        /// follows the Hashtable and has no defined order.
        /// </summary>
        private MemoryInfo[] GetMemoryInfo(bool workingSetOnly)
        {
            log.I("GetMemoryInfo begin");
            InitWorkingSet();
            InitCommittedRegions();

            if (workingSetOnly && workingSetPages == null)
                return new MemoryInfo[0];
            else
            {
                MemoryInfo key = new MemoryInfo();
                Hashtable infos = new Hashtable();


                for (int index = 0; index < committedRegions.Count; index++)
                {
                    MemoryRegion region = (MemoryRegion)committedRegions[index];
                    // With workingSetOnly set, only pieces whose F() is true are counted.
                    if (!workingSetOnly || region.F())
                    {
                        key.O(region.a(), region.j(), region.e());

                        MemoryInfo info = (MemoryInfo)infos[key];
                        if (info == null)
                        {
                            info = new MemoryInfo(region.a(), region.j(), region.e());
                            infos[info] = info;
                        }

                        info.n((long)region.i());
                    }
                }

                MemoryInfo[] result = new MemoryInfo[infos.Values.Count];
                infos.Values.CopyTo(result, 0);
                log.I("GetMemoryInfo end");
                return result;
            }
        }

        /// <summary>
        /// The first call does the full address-space scan, and later calls total the cached pieces
        /// from that scan.
        /// </summary>
        public MemoryInfo[] GetMemoryInfo()
        {
            // Get All committed regions
            return GetMemoryInfo(false);
        }

        public MemoryInfo[] GetAllocatedMemoryInfo()
        {
            // Get committed regions that are in the working set
            return GetMemoryInfo(true);
        }
    }

    /// <summary>
    /// Mutable holder for one memory query, filled in place by memorySource.Z. CopyFrom32 and
    /// CopyFrom64 widen either native layout into the same ulong and uint fields, so the scan works
    /// the same for 32-bit and 64-bit targets.
    /// </summary>
    internal sealed class MemoryBasicInfo
    {
        internal ulong BaseAddress;
        internal ulong AllocationBase;
        internal uint AllocationProtect;
        internal ulong RegionSize;
        internal uint State;
        internal uint Protect;
        internal uint RegionType;

        internal void CopyFrom32(MEMORY_BASIC_INFORMATION32 info)
        {
            BaseAddress = info.BaseAddress;
            AllocationBase = info.AllocationBase;
            AllocationProtect = info.AllocationProtect;
            RegionSize = info.RegionSize;
            State = info.State;
            Protect = info.Protect;
            RegionType = info.Type;
        }

        internal void CopyFrom64(MEMORY_BASIC_INFORMATION64 info)
        {
            BaseAddress = info.BaseAddress;
            AllocationBase = info.AllocationBase;
            AllocationProtect = info.AllocationProtect;
            RegionSize = info.RegionSize;
            State = info.State;
            Protect = info.Protect;
            RegionType = info.Type;
        }
    }
}
