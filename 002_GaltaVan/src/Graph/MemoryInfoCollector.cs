/*
 * Builds memory totals for a process by scanning its address space block by block through the jm
 * walker. Each committed block is cut into pieces wherever working-set page runs or known memory
 * regions begin and end, and piece sizes are summed by state, region kind and tag. GetMemoryInfo
 * and GetFilteredMemoryInfo both go through CollectMemoryInfo, which first loads the sorted
 * working-set list and then fills committedRegions, reusing both on later calls. The scan must
 * rise in address, because SkipWorkingSetTo and UpdateActiveRegions only move their cursors,
 * workingSetIndex and eventIndex, forward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
namespace Graph;
public partial class MemoryInfoCollector {
    public const int NoAccess = 1;
    public const int ReadOnly = 2;
    public const int ReadWrite = 4;
    public const int ExecuteFlag = 16;
    public const int ExecuteReadFlag = 32;
    public const int StillActive = 259;
    public const int ExecuteFlagAlt = 16;
    public const int ExecuteReadAlt = 32;
    public const int ExecuteReadWrite = 64;
    public const int ExecuteWriteCopy = 128;
    public const int PageSize = 4096;
    public const int WideBlock = 8192;
    public const int ExtendedBlock = 16384;
    public const int ReserveGranularity = 32768;
    public const int AllocationGranularity = 65536;
    public const int ImageFlag = 131072;
    private bool stateFlag;
    /// <summary>
    /// Slot 0 holds the entry count from the walker; slots 1 to workingSetCount-1 hold page
    /// addresses with per-page flags in the low 12 bits, sorted and one entry per page after
    /// InitWorkingSet.
    /// </summary>
    private ulong[] workingSet;
    private bool workingSetLoaded;
    private int workingSetCount;
    private jm walker;
    /// <summary>
    /// Start and end events of the known regions, consumed from eventIndex onward; activeRegions
    /// holds those whose start has been passed and whose end has not, and activeRegionsEnd is the
    /// next event address, or ulong.MaxValue when none is active.
    /// </summary>
    private List<RegionEvent> regionEvents;
    private int eventIndex;
    private ulong activeRegionsEnd;
    /// <summary>
    /// Rejects a session whose snapshot process differs from processInfo by Q; with no session, Q
    /// receives null regions and segments.
    /// </summary>
    public MemoryInfoCollector(kn processInfo, ProfilingSession session) {
        if (processInfo == null) {
            throw new ArgumentNullException("processInfo");
        }
        jm regionWalker = new MemoryRegionWalker(processInfo);
        MemoryRegion[] regions = null;
        Tz[] segments = null;
        if (session != null) {
            kn sessionProcess = session.SnapshotData;
            if (sessionProcess != null && sessionProcess.Q != processInfo.Q) {
                throw new InvalidOperationException("The provided session is not profiling the specified process.");
            }
            regions = session.GetMemoryRegions();
            segments = session.uW();
        }
        this.Q(regionWalker, regions, segments);
    }
    private int workingSetIndex = 1;
    private StringBuilder textBuffer = new StringBuilder(256);
    private ArrayList committedRegions = new ArrayList();
    private List<MemoryRegion> activeRegions = new List<MemoryRegion>();
    internal MemoryInfoCollector(jm regionWalker, MemoryRegion[] regions, Tz[] segments) {
        this.Q(regionWalker, regions, segments);
    }
    /// <summary>
    /// Moves forward to the first entry whose page address, with the low 12 bits cleared, is at or
    /// above address, or to workingSetCount if there is none; it never moves back, so calls must
    /// come in rising address order.
    /// </summary>
    private void SkipWorkingSetTo(ulong address) {
        while (workingSetIndex < this.workingSetCount) {
            if ((workingSet[workingSetIndex] & 18446744073709547520UL) >= address) {
                return;
            }
            workingSetIndex++;
        }
    }
    private void InitWorkingSet() {
        log.O("InitWorkingSet begin");
        if (!workingSetLoaded) {
            workingSet = walker.xL();
            workingSetLoaded = true;
            if (workingSet != null) {
                int count = (int)workingSet[0];
                workingSetCount = count + 1;
                if (count > 0) {
                    // Sorts the entries, then merges those on the same page by OR-ing their flags,
                    // lowering workingSetCount once per merged entry; for example count 3 with
                    // 0x1100, 0x1005, 0x2001 sorts to 0x1005, 0x1100, 0x2001, merges the first two
                    // into 0x1105, and leaves workingSetCount at 3.
                    Array.Sort<ulong>(workingSet, 1, count);
                    int target = 1;
                    int source = 1;
                    while (source < count + 1) {
                        workingSet[target] = workingSet[source++];
                        while (source < count + 1 && ((workingSet[source] & 18446744073709547520UL) == (workingSet[target] & 18446744073709547520UL))) {
                            workingSet[target] |= workingSet[source++];
                            workingSetCount--;
                        }
                        target++;
                    }
                }
            } else {
                // A null result becomes an empty array with workingSetCount 1, so every later
                // index check fails at once.
                workingSet = new ulong[0];
                workingSetCount = 1;
            }
        }
        log.O("InitWorkingSet end");
    }
    /// <summary>
    /// Returns the preferred overlapping region clipped to [max(address, base),
    /// min(activeRegionsEnd, base+size)); a region at 0x1000 of size 0x3000, with address 0x2000
    /// and the next event at 0x3000, yields a new region at 0x2000 of size 0x1000, and only an
    /// exact fit returns the original object.
    /// </summary>
    private MemoryRegion FindRegion(ulong address, ulong end) {
        UpdateActiveRegions(address, end);
        if (activeRegions.Count > 0) {
            MemoryRegion region;
            if (activeRegions.Count > 1) {
                region = null;
                // Folds the active list pairwise, each later entry being the candidate against the
                // winner so far, so the order of the list can change the result.
                foreach (MemoryRegion candidate in activeRegions) {
                    if (region != null) {
                        region = SelectPreferredRegion(candidate, region);
                    } else {
                        region = candidate;
                    }
                }
            } else {
                region = activeRegions[0];
            }
            if (region.GetBaseAddress() == address && region.GetBaseAddress() + region.GetRegionSize() == activeRegionsEnd) {
                return region;
            }
            {
                ulong start = Math.Max(address, region.GetBaseAddress());
                ulong size = Math.Min(activeRegionsEnd, region.GetBaseAddress() + region.GetRegionSize()) - start;
                return new MemoryRegion(region.GetProcess(), region.GetRegion(), start, size, region.GetTag(), region.IsFlagged());
            }
        }
        return null;
    }
    /// <summary>
    /// Picks the region a piece is charged to from the candidate's kind and sometimes the current
    /// one's: most kinds let the candidate win, x always yields, o and t yield to a current q, hn
    /// or o, hn yields only to q, and q yields to the long list below.
    /// </summary>
    private MemoryRegion SelectPreferredRegion(MemoryRegion candidate, MemoryRegion current) {
        ddb kind = candidate.GetRegion();
        switch (kind) {
        case ddb.h:
        case ddb.n:
        case ddb.D:
        case ddb.i:
        case ddb.u:
        case ddb.a:
        case ddb.s:
        case ddb.M:
        case ddb.j:
        case ddb.l:
        case ddb.r:
        case ddb.w:
        case ddb.F:
        case ddb.k:
            return candidate;
        case ddb.C:
            return candidate;
        case ddb.p:
            return candidate;
        case ddb.x:
            return current;
        case ddb.o:
        case ddb.t:
            if (current.GetRegion() == ddb.q || current.GetRegion() == ddb.hn || current.GetRegion() == ddb.o) {
                return current;
            }
            return candidate;
        case ddb.v:
        case ddb.Y:
        case ddb.b:
            return candidate;
        case ddb.G:
            return candidate;
        case ddb.q:
            switch (current.GetRegion()) {
            case ddb.x:
            case ddb.o:
            case ddb.t:
                return candidate;
            case ddb.h:
            case ddb.n:
            case ddb.D:
            case ddb.i:
            case ddb.u:
            case ddb.a:
            case ddb.s:
            case ddb.M:
            case ddb.j:
            case ddb.l:
            case ddb.r:
            case ddb.w:
            case ddb.F:
            case ddb.k:
            case ddb.C:
            case ddb.p:
            case ddb.he:
            case ddb.hh:
                return current;
            // Between two q regions the current one stays only when the tag entries differ in Q
            // and the candidate's is ddd.m.
            case ddb.q:
                if (candidate.GetTagAsEntry().Q != current.GetTagAsEntry().Q && candidate.GetTagAsEntry().Q == ddd.m) {
                    return current;
                }
                return candidate;
            case ddb.G:
            case ddb.hn:
                return candidate;
            default:
                return candidate;
            }
        case ddb.z:
            throw new NotImplementedException();
        case ddb.he:
        case ddb.hh:
            return candidate;
        case ddb.hn:
            if (current.GetRegion() == ddb.q) {
                return current;
            }
            return candidate;
        default:
            return candidate;
        }
    }
    /// <summary>
    /// Applies every event at or below address in list order, the early break assuming ascending
    /// addresses; if nothing is then active but a region starts before end, it jumps to that start,
    /// applying all events that share its address, so FindRegion can clip from there.
    /// </summary>
    private void UpdateActiveRegions(ulong address, ulong end) {
        while (eventIndex < regionEvents.Count) {
            RegionEvent regionEvent = regionEvents[eventIndex];
            if (regionEvent.GetAddress() > address) {
                break;
            }
            MemoryRegion region = regionEvent.Region;
            if (regionEvent.EventKind == kM.M) {
                activeRegions.Add(region);
            } else {
                activeRegions.Remove(region);
            }
            eventIndex++;
        }
        if (activeRegions.Count == 0 && eventIndex < regionEvents.Count) {
            RegionEvent nextEvent = regionEvents[eventIndex];
            ulong nextAddress = nextEvent.GetAddress();
            if (nextAddress < end) {
                activeRegions.Add(nextEvent.Region);
                eventIndex++;
                while (eventIndex < regionEvents.Count) {
                    nextEvent = regionEvents[eventIndex];
                    if (nextEvent.GetAddress() != nextAddress) {
                        break;
                    }
                    if (nextEvent.EventKind == kM.M) {
                        activeRegions.Add(nextEvent.Region);
                    } else {
                        activeRegions.Remove(nextEvent.Region);
                    }
                    eventIndex++;
                }
            }
        }
        if (activeRegions.Count > 0) {
            activeRegionsEnd = regionEvents[eventIndex].GetAddress();
            return;
        }
        activeRegionsEnd = ulong.MaxValue;
    }
    /// <summary>
    /// Splits one block, info.L for info.o bytes, into pieces appended to committedRegions: gaps
    /// outside both working set and regions get defaultState, regionKind and fileName and are not
    /// flagged; pieces inside a region take its kind and tag; pieces only in the working set take
    /// regionKind.
    /// </summary>
    private void AddCommittedRegion(dde info) {
        string fileName = null;
        ddb regionKind = ddb.v;
        // Any of the bits 16, 32, 64 or 128, the same values as the execute constants above,
        // switches the kind from v to Y.
        if ((info.B & 16u) != 0u || (info.B & 32u) != 0u || (info.B & 64u) != 0u || (info.B & 128u) != 0u) {
            regionKind = ddb.Y;
        }
        // A ProfilerCallback.dll mapping keeps no name and gets kind G; when cy gives no name, the
        // name from ct is kept whatever it is, and a .symcache suffix is only logged.
        fileName = walker.cy(info.p);
        if (fileName != null) {
            if (string.Compare(fileName, "ProfilerCallback.dll", true) == 0) {
                fileName = null;
                regionKind = ddb.G;
            }
        } else if ((fileName = walker.ct(info.p)) != null && fileName.EndsWith(".symcache")) {
            log.L(".symcache file found");
        }
        ddv defaultState = ddv.h;
        if ((info.n & 131072u) != 0u) {
            defaultState = ddv.e;
        }
        ulong address = info.L;
        ulong end = info.L + info.o;
        ulong workingSetStart = 0UL;
        ulong workingSetEnd = 0UL;
        uint workingSetFlags = 0u;
        MemoryRegion region = null;
        ulong regionStart = 0UL;
        ulong regionEnd = 0UL;
        while (address < end) {
            // Refreshes the working-set run once address passes its start: inside the run only the
            // start moves up, otherwise it skips ahead and gathers consecutive pages with equal
            // flags, e.g. 0x11000 and 0x12000 form one run ending at 0x13000; with no entries left
            // the run becomes ulong.MaxValue.
            if (workingSetEnd == 0UL || workingSetStart < address) {
                if (workingSetEnd > address) {
                    workingSetStart = address;
                } else {
                    SkipWorkingSetTo(address);
                    if (workingSetIndex < workingSetCount) {
                        ulong entry = workingSet[workingSetIndex];
                        workingSetStart = entry & 18446744073709547520UL;
                        workingSetFlags = (uint)(entry & 4095UL);
                        workingSetEnd = workingSetStart;
                        while (workingSetIndex < workingSetCount && workingSetEnd < end) {
                            ulong nextEntry = workingSet[workingSetIndex];
                            ulong page = nextEntry & 18446744073709547520UL;
                            if (page != workingSetEnd || (nextEntry & 4095UL) != (ulong)workingSetFlags) {
                                break;
                            }
                            workingSetEnd = page + 4096UL;
                            workingSetIndex++;
                        }
                    } else {
                        workingSetStart = ulong.MaxValue;
                        workingSetEnd = ulong.MaxValue;
                        workingSetFlags = 0u;
                    }
                }
            }
            // The region is fetched again only after regionEnd is reached; once none is found,
            // start and end stay at ulong.MaxValue for the rest of the block.
            if (regionEnd == 0UL || regionStart < address) {
                if (regionEnd > address) {
                    regionStart = address;
                } else {
                    region = FindRegion(address, end);
                    regionStart = (region != null) ? region.GetBaseAddress() : ulong.MaxValue;
                    regionEnd = (region != null) ? regionStart + region.GetRegionSize() : ulong.MaxValue;
                }
            }
            // A piece starts at whichever of run or region comes first; for a block
            // 0x10000-0x14000 with the run above and no region, this yields a gap 0x10000-0x11000,
            // a working-set piece 0x11000-0x13000, then a gap 0x13000-0x14000.
            ulong partStart;
            ulong partEnd;
            if (workingSetStart < regionStart) {
                partStart = workingSetStart;
                partEnd = Math.Min(workingSetEnd, regionStart);
            } else if (regionStart < workingSetStart) {
                partStart = regionStart;
                partEnd = Math.Min(Math.Min(regionEnd, workingSetStart), end);
            } else {
                partStart = workingSetStart;
                partEnd = Math.Min(workingSetEnd, regionEnd);
            }
            if (partStart > address) {
                ulong gapEnd = Math.Min(partStart, end);
                MemoryRegion gap = new MemoryRegion(defaultState, regionKind, address, gapEnd - address, fileName, false);
                committedRegions.Add(gap);
                address = gapEnd;
            }
            if (partStart < end) {
                bool inWorkingSet = workingSetStart >= partStart && workingSetStart < partEnd;
                if (regionStart >= partStart && regionStart < partEnd) {
                    ddv state = defaultState;
                    // With bit 256 set, bits 5 to 7, read as shareCount, choose n above 1 and h
                    // otherwise; without it the piece keeps defaultState.
                    if (inWorkingSet && (workingSetFlags & 256u) != 0u) {
                        uint shareCount = (workingSetFlags & 224u) >> 5;
                        if (shareCount > 1u) {
                            state = ddv.n;
                        } else {
                            state = ddv.h;
                        }
                    }
                    committedRegions.Add(new MemoryRegion(state, region.GetRegion(), partStart, partEnd - partStart, region.GetTag(), inWorkingSet));
                } else {
                    // A working-set-only piece starts from e rather than defaultState before the
                    // same flag test.
                    ddv state = ddv.e;
                    if ((workingSetFlags & 256u) != 0u) {
                        uint shareCount = (workingSetFlags & 224u) >> 5;
                        if (shareCount > 1u) {
                            state = ddv.n;
                        } else {
                            state = ddv.h;
                        }
                    }
                    MemoryRegion part = new MemoryRegion(state, regionKind, partStart, partEnd - partStart, fileName, inWorkingSet);
                    committedRegions.Add(part);
                }
                address = partEnd;
            }
        }
    }
    /// <summary>
    /// Emits working-set pages in [start, end), lying between blocks, as kind b pieces flagged as
    /// in the working set, one per run of adjacent pages with equal flags; an empty range or no
    /// entry at or past start adds nothing.
    /// </summary>
    private void AddWorkingSetRegions(ulong start, ulong end) {
        if (start == end) {
            return;
        }
        SkipWorkingSetTo(start);
        if (workingSetIndex >= workingSetCount) {
            return;
        }
        ulong entry = workingSet[workingSetIndex];
        ulong pageStart = entry & 18446744073709547520UL;
        uint flags = (uint)(entry & 4095UL);
        while (pageStart < end) {
            ulong pageEnd = pageStart;
            while (workingSetIndex < workingSetCount && pageEnd < end) {
                ulong nextEntry = workingSet[workingSetIndex];
                ulong page = nextEntry & 18446744073709547520UL;
                if (page != pageEnd || (nextEntry & 4095UL) != (ulong)flags) {
                    break;
                }
                pageEnd = page + 4096UL;
                workingSetIndex++;
            }
            ddv state = ddv.e;
            if ((flags & 256u) != 0u) {
                uint shareCount = (flags & 224u) >> 5;
                if (shareCount > 1u) {
                    state = ddv.n;
                } else {
                    state = ddv.h;
                }
            }
            committedRegions.Add(new MemoryRegion(state, ddb.b, pageStart, pageEnd - pageStart, null, true));
            pageStart = pageEnd;
            if (pageStart >= end || workingSetIndex >= workingSetCount) {
                break;
            }
            entry = workingSet[workingSetIndex];
            pageStart = entry & 18446744073709547520UL;
            flags = (uint)(entry & 4095UL);
        }
    }
    /// <summary>
    /// Fills committedRegions only while it is empty, so a scan that finds nothing runs again on
    /// the next call.
    /// </summary>
    private void InitCommittedRegions() {
        log.O("InitCommittedRegions begin");
        if (committedRegions.Count == 0) {
            log.O("Initializing committed regions");
            ulong address = StartAddress;
            bool newRegion = true;
            ulong searchStart = 0UL;
            dde info = new dde();
            ulong lastEnd = 0UL;
            ulong limit;
            if (walker.IsRunning()) {
                limit = Limit64Bit;
            } else {
                limit = Limit32Bit;
            }
            while (address < limit) {
                if (walker.z(address, info)) {
                    // A zero-size block would never advance address, so it is logged and skipped
                    // by 64 KiB, with searchStart just past it for a later rescan.
                    if (info.o == 0UL) {
                        log.e("A zero size memInfo was reported.");
                        searchStart = address + 4096UL;
                        address += 65536UL;
                        newRegion = true;
                    } else {
                        if (newRegion) {
                            log.L(string.Format("New region found: {0}", info.L));
                            // If info.p differs from address and earlier addresses were skipped,
                            // rescans page by page from searchStart for the first address the
                            // walker accepts, throwing ddm if none is found; the working-set pages
                            // between the previous block and that address are then emitted.
                            if (info.p != address && searchStart < address) {
                                ulong foundAddress = address;
                                address = searchStart;
                                bool found = false;
                                for (; address <= foundAddress; address += 4096UL) {
                                    if (walker.z(address, info)) {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found) {
                                    throw new ddm("Failed to identify region");
                                }
                            }
                            AddWorkingSetRegions(lastEnd, address);
                            newRegion = false;
                        }
                        // Only blocks whose H is 4096 are split into pieces; others still advance
                        // address and lastEnd.
                        if (info.H == 4096u) {
                            AddCommittedRegion(info);
                        }
                        address += info.o;
                        lastEnd = address;
                    }
                } else {
                    // After a failed query, jumps to the address from PassThrough when it is
                    // nonzero and past the next page, otherwise steps 64 KiB.
                    searchStart = address + 4096UL;
                    ulong nextAddress = walker.PassThrough(searchStart);
                    if (nextAddress != 0UL && nextAddress > searchStart) {
                        searchStart = nextAddress;
                        address = nextAddress;
                    } else {
                        address += 65536UL;
                    }
                    newRegion = true;
                }
            }
            AddWorkingSetRegions(lastEnd, address);
            log.O("Committed regions Initialized");
        }
        log.O("InitCommittedRegions end");
    }
    /// <summary>
    /// Sums piece sizes through Y into one ddh per combination of GetProcess value, region kind and
    /// tag, keeping only working-set pieces when workingSetOnly is set; the single probe key goes
    /// through d before each lookup and a new ddh is stored on a miss, and result order follows
    /// Hashtable enumeration.
    /// </summary>
    private ddh[] CollectMemoryInfo(bool workingSetOnly) {
        log.O("GetMemoryInfo begin");
        InitWorkingSet();
        InitCommittedRegions();
        if (workingSetOnly && workingSet == null) {
            return new ddh[0];
        }
        ddh key = new ddh();
        Hashtable totals = new Hashtable();
        int index;
        for (index = 0; index < committedRegions.Count; index++) {
            MemoryRegion region = (MemoryRegion)committedRegions[index];
            if (!workingSetOnly || region.IsFlagged()) {
                key.d(region.GetProcess(), region.GetRegion(), region.GetTag());
                ddh total = (ddh)totals[key];
                if (total == null) {
                    total = new ddh(region.GetProcess(), region.GetRegion(), region.GetTag());
                    totals[total] = total;
                }
                total.Y((long)region.GetRegionSize());
            }
        }
        ddh[] result = new ddh[totals.Values.Count];
        totals.Values.CopyTo(result, 0);
        log.O("GetMemoryInfo end");
        return result;
    }
    public ddh[] GetMemoryInfo() {
        return CollectMemoryInfo(false);
    }
    public ddh[] GetFilteredMemoryInfo() {
        return CollectMemoryInfo(true);
    }
    private static readonly dW log = dr.X(typeof(MemoryInfoCollector));
    /// <summary>
    /// Scan bounds: StartAddress is 64 KiB, and the two limits lie 64 KiB below 2^32 and 2^43.
    /// </summary>
    internal static readonly uint StartAddress = 65536u;
    internal static readonly ulong Limit32Bit = 4294901760UL;
    internal static readonly ulong Limit64Bit = 8796092956672UL;
    /// <summary>
    /// Orders events by address alone, so a start and an end at the same address compare equal and
    /// keep no defined order.
    /// </summary>
    private sealed class StartAddressComparer : IComparer<RegionEvent> {
        public int Compare(RegionEvent x, RegionEvent y) {
            if (x.GetAddress() < y.GetAddress()) {
                return -1;
            }
            if (x.GetAddress() > y.GetAddress()) {
                return 1;
            }
            return 0;
        }
    }
    /// <summary>
    /// A start event (kind M) sits at the region's base; any other kind sits at base plus size, one
    /// past the last byte.
    /// </summary>
    private struct RegionEvent {
        internal MemoryRegion Region;
        internal kM EventKind;
        internal RegionEvent(MemoryRegion region, kM eventKind) {
            Region = region;
            EventKind = eventKind;
        }
        internal ulong GetAddress() {
            if (EventKind == kM.M) {
                return Region.GetBaseAddress();
            }
            return Region.GetBaseAddress() + Region.GetRegionSize();
        }
    }
}
