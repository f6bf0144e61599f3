/*
 * Builds a summary of a process's committed memory, grouped by memory type, category and detail
 * object. MemoryAllocations turns the known regions into sorted begin and end events and reads the
 * working set once. It then probes the address space from low to high with
 * GetMemoryBasicInformation. Each committed range is split into pieces labeled from the known
 * regions, the working set page flags and the module or mapped file name, and working set pages in
 * the gaps between queried ranges are labeled Unknown. The resulting MemoryRegion list is built
 * once and summed into MemoryEntry objects, which can also write and read themselves in a
 * versioned binary layout. The cursors into the working set and the event list only move forward,
 * so every lookup must come in ascending address order.
 */
using GaltaVan;
using GaltaVan.WinInterop.Kernel;
using GaltaVan.WinInterop.PsAPI;
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using GaltaVan.Collections;

namespace R
{
    #region Memory

    /// <summary>
    /// Describes the number of bytes of a specific memory type and category in a process.
    /// </summary>
    public sealed partial class MemoryEntry
    {
        /// <summary>
        /// Creates an entry with zero bytes; GetMemoryInfo grows it afterwards through AdjustBytes.
        /// </summary>
        internal MemoryEntry(MemoryType type, MemoryCategory category, Object categoryDetails)
        {
            Init(type, category, categoryDetails);
        }

        /// <summary>
        /// The byte count given here takes no part in hashing or equality, so it does not affect
        /// which entry a lookup finds.
        /// </summary>
        internal MemoryEntry(MemoryType type, MemoryCategory category, Object categoryDetails, long bytes)
        {
            Init(type, category, categoryDetails);
            this.bytes = bytes;
        }

        /// <summary>
        /// Reads one entry in the layout of the given version: type and category as Int32, then the
        /// details, then the byte count. From version 784 the details carry a one-byte tag, and an
        /// Entity tag holds a UInt32 offset that stringWriter resolves, so a reloaded entry holds a
        /// string where the saved one held a LoaderUnit. Before 784 the details are a plain string,
        /// and an empty string is read as null.
        /// </summary>
        internal MemoryEntry(Compression.CompressionState state, int version, StringTableWriter stringWriter)
        {
            MemoryType entryType = (MemoryType) state.ReadInt32();
            MemoryCategory entryCategory = (MemoryCategory) state.ReadInt32();
            object details = null;
            if (version >= 784)
            {
                CategoryDetailsType categoryType = (CategoryDetailsType) state.ReadByte();
                switch(categoryType)
                {
                    case CategoryDetailsType.String:
                        details = state.ReadString();
                        break;
                    case CategoryDetailsType.Int32:
                        details = state.ReadInt32();
                        break;
                    case CategoryDetailsType.Entity:
                        uint stringOffset = state.ReadUInt32();
                        details = stringWriter.GetString(stringOffset);
                        break;
                    case CategoryDetailsType.Null:
                        details = null;
                        break;
                    default:
                        // Unexpected data type.
                        throw new IOException("Unexpected data type when reading MemoryEntry.");
                }
            }
            else
            {
                string str = state.ReadString();
                if (str.Length > 0)
                    details = str;
            }

            Init(entryType, entryCategory, details);

            // Byte counts are Int64 from version 660 onward and Int32 before; both are stored in
            // the long field.
            if (version >= 660)
                this.bytes = state.ReadInt64();
            else
                this.bytes = state.ReadInt32();
        }

        internal MemoryEntry()
        {
        }

        /// <summary>
        /// Sets the three key fields and precomputes the hash from them, so calling Init again on
        /// an entry already stored as a hashtable key would leave it under a stale hash. Example:
        /// Shared (2) and Code (12) with null details give 2 + 12 * 73 = 878.
        /// </summary>
        internal void Init(MemoryType type, MemoryCategory category, Object categoryDetails)
        {
            this.type = type;
            this.category = category;
            this.categoryDetails = categoryDetails;
            this.hashCode = (int) type + ((int) category * 73) + (categoryDetails != null ? categoryDetails.GetHashCode() : 0);
        }

        #region Private Members

        private MemoryType type;
        private MemoryCategory category;
        private object categoryDetails;
        private int hashCode;
        /// <summary>
        /// Not part of the hash or of equality, so AdjustBytes can change it while the entry is a
        /// hashtable key.
        /// </summary>
        private long bytes;

        #endregion

        #region Internal Members

        /// <summary>
        /// Adds a signed delta; GetMemoryInfo passes the size of each region that maps to this
        /// entry.
        /// </summary>
        internal void AdjustBytes(long change)
        {
            bytes += change;
        }

        #endregion

        #region Overrides
        public override int GetHashCode()
        {
            return this.hashCode;
        }

        /// <summary>
        /// Two entries are equal when type, category and details match; details go through
        /// object.Equals, so two null details count as equal, and bytes are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            MemoryEntry memOther = obj as MemoryEntry;
            return memOther != null && (memOther.type == type && memOther.category == category &&  object.Equals(memOther.categoryDetails, categoryDetails));
        }

        #endregion

        #region Public
        /// <summary>
        /// The number of bytes of this memory type and category.
        /// </summary>
        public long Bytes
        {
            get { return bytes; }
        }

        /// <summary>
        /// The category of memory described by this MemoryEntry.
        /// </summary>
        public MemoryCategory Category
        {
            get { return category; }
        }

        /// <summary>
        /// The type of memory described by this MemoryEntry.
        /// </summary>
        public MemoryType Type
        {
            get { return type; }
        }

        public object CategoryDetails
        {
            get { return this.categoryDetails; }
        }

        /// <summary>
        /// Returns the details as a module name, or an empty string when the details are null or
        /// not a string.
        /// </summary>
        public string Module
        {
            get
            {
                string module = categoryDetails as string;
                if (module == null)
                    return "";
                else
                    return module;
            }
        }

        /// <summary>
        /// Null unless the details are a LoaderUnit; entries read back from saved Entity data hold
        /// a string here instead.
        /// </summary>
        public LoaderUnit LoaderUnit
        {
            get
            {
                return categoryDetails as LoaderUnit;
            }
        }

        /// <summary>
        /// Returns the details when they are a boxed Int32 and 0 otherwise, so an offset of 0 and
        /// details of another type look the same to callers.
        /// </summary>
        public int EntityStringOffset
        {
            get
            {
                if (categoryDetails is int)
                    return (int) categoryDetails;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Writes the newest layout the constructor reads: Int32 type, Int32 category, a tag byte,
        /// the details, then bytes as Int64. Details of any type other than string, Int32 or
        /// LoaderUnit get the Null tag and their value is not written.
        /// </summary>
        internal void SaveState(System.IO.BinaryWriter writer)
        {
            writer.Write((int)this.type);
            writer.Write((int)this.category);

            if (this.categoryDetails is string)
            {
                writer.Write((byte)CategoryDetailsType.String);
                writer.Write((string) this.categoryDetails);
            }
            else if (this.categoryDetails is int)
            {
                writer.Write((byte)CategoryDetailsType.Int32);
                writer.Write((int) this.categoryDetails);
            }
            else if (this.categoryDetails is LoaderUnit)
            {
                writer.Write((byte)CategoryDetailsType.Entity);
                // Only the loader unit's string offset is saved; on reading, the constructor
                // resolves that offset through the string table into a string.
                writer.Write(((LoaderUnit) this.categoryDetails).GetStringOffset());
            }
            else
                writer.Write((byte)CategoryDetailsType.Null);

            writer.Write(this.bytes);
        }

        #endregion
    }

    /// <summary>
    /// A range of memory with a known type and category.
    /// </summary>
    internal sealed class MemoryRegion
    {
        /// <summary>
        /// All fields are set only by the constructor, so a region never changes; FindAllocation
        /// builds a new clipped copy instead of shrinking an existing one.
        /// </summary>
        private MemoryCategory category;
        private MemoryType type;
        private ulong start;
        private ulong size;
        private object categoryDetails;
        /// <summary>
        /// True when the region was built from pages found in the working set;
        /// GetWorkingSetMemoryInfo counts only such regions.
        /// </summary>
        private bool isKnownWorkingSet;

        internal MemoryRegion(MemoryType type, MemoryCategory category, ulong start, ulong size, object categoryDetails, bool isKnownWorkingSet)
        {
            this.type = type;
            this.category = category;
            this.start = start;
            this.size = size;
            this.categoryDetails = categoryDetails;
            this.isKnownWorkingSet = isKnownWorkingSet;
        }

        internal MemoryType Type
        {
            get { return this.type; }
        }

        internal MemoryCategory Category
        {
            get { return category; }
        }

        internal ulong Start
        {
            get { return start; }
        }

        internal ulong Size
        {
            get { return size; }
        }

        internal object CategoryDetails
        {
            get { return categoryDetails; }
        }

        internal LoaderUnit LoaderUnit
        {
            get { return categoryDetails as LoaderUnit; }
        }

        internal bool IsKnownWorkingSet
        {
            get { return isKnownWorkingSet; }
        }
    }

    #endregion

    /// <summary>
    /// Collects information about the unmanaged memory of a process by combining the committed
    /// regions of the address space with the working set and the known memory regions.
    /// </summary>
    public partial class MemoryAllocations
    {
        /// <summary>
        /// Windows flag values. Of these, AddKnownUnitForRange and InitializeCommittedRegions use
        /// the PAGE_EXECUTE family, MEM_COMMIT and MEM_PRIVATE, while the working set flags are
        /// tested with the literal masks 0x100 and 0xE0.
        /// </summary>
        public const int WS_PROTECTION_READONLY = 1;
        public const int WS_PROTECTION_EXECUTE = 2;
        public const int WS_PROTECTION_READWRITE = 4;
        public const int WS_PROTECTION_GUARD = 16;
        public const int WS_SHARECOUNT_ONE = 32;
        public const int WS_SHARED_EXECUTE_READONLY = 259;
        public const int PAGE_EXECUTE = 16;
        public const int PAGE_EXECUTE_READ = 32;
        public const int PAGE_EXECUTE_READWRITE = 64;
        public const int PAGE_EXECUTE_WRITECOPY = 128;
        public const int MEM_COMMIT = 4096;
        public const int MEM_RESERVE = 8192;
        public const int MEM_DECOMMIT = 16384;
        public const int MEM_RELEASE = 32768;
        public const int MEM_FREE = 65536;
        public const int MEM_PRIVATE = 131072;

        /// <summary>
        /// Only records the events; no process memory is read until GetAllMemoryInfo or
        /// GetWorkingSetMemoryInfo is called.
        /// </summary>
        internal MemoryAllocations(IProcessHandle process, MemoryRegion[] allocationEvents, WorkingSetInfo[] workingSetInfos)
        {
            Init(process, allocationEvents, workingSetInfos);
        }

        /// <summary>
        /// Turns each known region into a Begin event at its start and an End event at its
        /// exclusive end, then sorts all events by address so CollectInformation can sweep them
        /// once from low to high. Null arrays count as empty.
        /// </summary>
        private void Init(IProcessHandle process, MemoryRegion[] allocationEvents, WorkingSetInfo[] workingSetInfos)
        {
            diag.D("Initializing unmanaged memory tracker");

            this.process = process;
            this.inProcess64 = process.Is64Bit;

            // The native handle truncates addresses to 32 bits on a 32-bit host, so a 64-bit
            // target is refused up front.
            if (inProcess64 && !TargetProcess.IsHost64Bit)
                throw new ProfilerException("Cannot investigate memory on a 64-bit process from a 32-bit process.");

            if (allocationEvents == null)
                allocationEvents = new MemoryRegion[0];
            if (workingSetInfos == null)
                workingSetInfos = new WorkingSetInfo[0];

            // Capacity is only an estimate: each known allocation yields two events, but one
            // WorkingSetInfo can yield any number of regions.
            this.eventList = new List<ChangeEvent>((allocationEvents.Length + workingSetInfos.Length) * 2);

            // Add the known allocations.
            foreach(MemoryRegion alloc in allocationEvents)
            {
                // Zero-size allocations are dropped, since their Begin and End events would fall
                // on one address.
                if (alloc.Size > 0)
                {
                    eventList.Add(new ChangeEvent(alloc, ChangeKind.Begin));
                    eventList.Add(new ChangeEvent(alloc, ChangeKind.End));
                }
            }

            // Add the regions of the working set infos, tagged with the name of their module.
            for (int index = 0; index < workingSetInfos.Length; index++)
            {
                WorkingSetInfo knownInfo = workingSetInfos[index];
                if (knownInfo != null)
                {
                    // Infos without an owner module are labeled with a fixed placeholder name, and
                    // infos whose GetRegions returns null add no events.
                    string moduleName = "<Unknown module>";
                    if (knownInfo.Owner != null && knownInfo.Owner.Module != null)
                    {
                        moduleName = knownInfo.Owner.Module.Name;
                    }
                    WorkingSetRegion[] workingSetRegions = workingSetInfos[index].GetRegions();
                    if (workingSetRegions == null)
                        continue;

                    foreach (WorkingSetRegion regionInfo in workingSetRegions)
                    {
                        // Each region becomes a Private ProcessModule region outside the working
                        // set; its module name later becomes the details of the matching
                        // MemoryEntry.
                        MemoryRegion memAllocationInfo = new MemoryRegion(MemoryType.Private, MemoryCategory.ProcessModule, (ulong) regionInfo.Address, (ulong) regionInfo.Size, moduleName, false);
                        eventList.Add(new ChangeEvent(memAllocationInfo, ChangeKind.Begin));
                        eventList.Add(new ChangeEvent(memAllocationInfo, ChangeKind.End));
                    }
                }
            }

            // The comparer looks at addresses only; CollectInformation consumes every event at or
            // below its probe address in one pass, so events that share an address are handled
            // together.
            eventList.Sort(new ChangeEventComparer());
            diag.D("Unmanaged memory tracker initialized");
        }

        #region WorkingSet members

        /// <summary>
        /// Advances knownUnit to the first merged working set entry whose page is at or above
        /// address, or to knownUnitCount when none is. The cursor never moves back, so later calls
        /// must pass equal or higher addresses.
        /// </summary>
        private void FindNextKnownRegion(ulong address)
        {
            while (knownUnit < knownUnitCount)
            {
                if ((buffer[knownUnit] & 0xFFFFFFFFFFFFF000ul) >= address)
                {
                    // The known region is on or after the current memory address.
                    break;
                }
                knownUnit++;
            }
        }

        /// <summary>
        /// Fetches the working set once per instance. Slot 0 of the buffer holds the entry count,
        /// and each later entry keeps a page address in its upper bits and flag bits in its low 12
        /// bits. After sorting, entries for the same page are merged by OR-ing their flags, and
        /// knownUnitCount shrinks so that it bounds the merged entries plus the count slot.
        /// </summary>
        private void InitializeWorkingSet()
        {
            diag.D("InitWorkingSet begin");
            if (!fetched)
            {
                this.buffer = process.GetWorkingSet();
                fetched = true;

                if (buffer != null)
                {
                    // knownUnitCount includes slot 0, so valid entries lie at indexes 1 up to
                    // knownUnitCount - 1.
                    int length = (int)this.buffer[0];
                    knownUnitCount = length + 1;

                    if (length > 0)
                    {
                        // The first entry holds the number of working set entries that follow.
                        // Sort the entries by address.
                        Array.Sort(this.buffer, 1, length);

                        // Merge the entries that refer to the same page.
                        int writer = 1;
                        int reader = 1;
                        // Example: entries 0x1005, 0x1003 and 0x2001 sort to 0x1003, 0x1005,
                        // 0x2001; the first two share page 0x1000 and merge into 0x1007, so
                        // knownUnitCount drops from 4 to 3.
                        while (reader < (length + 1))
                        {
                            this.buffer[writer] = this.buffer[reader++];
                            while ((reader < length + 1) &&
                                ((this.buffer[reader] & 0xFFFFFFFFFFFFF000ul) == (this.buffer[writer] & 0xFFFFFFFFFFFFF000ul)))
                            {
                                this.buffer[writer] |= this.buffer[reader++];
                                // Slot 0 keeps the original count and slots past the merged
                                // entries keep old values; every reader is bounded by
                                // knownUnitCount instead.
                                knownUnitCount--;
                            }
                            writer++;
                        }
                    }
                }
                else
                {
                    // With no working set, knownUnitCount 1 equals the starting knownUnit, so
                    // every lookup finds no entry and reads nothing.
                    this.buffer = new ulong[0];
                    knownUnitCount = 1;
                }
            }
            diag.D("InitWorkingSet end");
        }

        /// <summary>
        /// Returns the region that labels the addresses from from up to the point where the set of
        /// overlapping known regions next changes, or null when no known region covers from and
        /// none starts before to. Overlaps are settled by folding
        /// CombinePrecedenceForMemoryAllocations over eventsInRange, and the winner is clipped.
        /// Example: from 0x10000, a winner at 0x8000 of size 0x20000 and simultaneousAddressEnd
        /// 0x18000 give a new region at 0x10000 of size 0x8000.
        /// </summary>
        private MemoryRegion FindAllocation(ulong from, ulong to)
        {
            CollectInformation(from, to);

            if (this.eventsInRange.Count > 0)
            {
                MemoryRegion alloc;
                if (eventsInRange.Count > 1)
                {
                    alloc = null;
                    foreach (MemoryRegion e in eventsInRange)
                    {
                        // Each later region in the list is passed as info1, so it wins unless its
                        // category yields to the region chosen so far.
                        if (alloc != null)
                            alloc = CombinePrecedenceForMemoryAllocations(e, alloc);
                        else
                            alloc = e;
                    }
                }
                else
                    alloc = eventsInRange[0];

                if ((alloc.Start == from) && ((alloc.Start + alloc.Size) == simultaneousAddressEnd))
                {
                    // The allocation already covers the range.
                    return alloc;
                }
                else
                {
                    ulong start = Math.Max(from, alloc.Start);
                    ulong size = (Math.Min(simultaneousAddressEnd, alloc.Start + alloc.Size)) - start;
                    return new MemoryRegion(alloc.Type, alloc.Category, start, size, alloc.CategoryDetails, alloc.IsKnownWorkingSet);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses which of two overlapping regions labels their shared addresses; info1 is the
        /// newer candidate and info2 the current winner. Runtime heaps, modules, the environment
        /// block, images, mapped files, the profiler, and Other, Code or Unknown ranges keep info1.
        /// A HeapRegion always yields. Stacks yield to app domain heaps, shared domain heaps and
        /// other stacks, and a shared domain heap yields to an app domain heap.
        /// </summary>
        private MemoryRegion CombinePrecedenceForMemoryAllocations(MemoryRegion info1, MemoryRegion info2)
        {
            MemoryCategory category1 = info1.Category;

            switch (category1)
            {
                case MemoryCategory.ManagedNormalHeap:
                case MemoryCategory.ManagedLargeHeap:
                case MemoryCategory.ManagedReserved:
                case MemoryCategory.JitHeap:
                case MemoryCategory.LoaderHeap:
                case MemoryCategory.StubHeap:
                case MemoryCategory.DomainHeap:
                case MemoryCategory.ExecutionEngineHeap:
                case MemoryCategory.CodeHeap:
                case MemoryCategory.HandleTable:
                case MemoryCategory.Metadata:
                case MemoryCategory.DebuggerHeap:
                case MemoryCategory.InteropHeap:
                case MemoryCategory.RuntimeOther:
                    return info1;

                case MemoryCategory.ProcessModule:
                    return info1;

                case MemoryCategory.EnvironmentBlock:
                    return info1;

                case MemoryCategory.HeapRegion:
                    return info2;

                case MemoryCategory.ThreadStack:
                case MemoryCategory.StackLikeRegion:
                    if (info2.Category == MemoryCategory.AppDomainHeap || info2.Category == MemoryCategory.SharedDomainHeap || info2.Category == MemoryCategory.ThreadStack)
                    {
                        return info2;
                    }
                    return info1;

                case MemoryCategory.Other:
                case MemoryCategory.Code:
                case MemoryCategory.Unknown:
                    return info1;

                case MemoryCategory.Profiler:
                    return info1;

                // An app domain heap beats heap regions, stacks, the profiler and shared domain
                // heaps, but yields to runtime heaps, modules, the environment block, images and
                // mapped files.
                case MemoryCategory.AppDomainHeap:
                    switch (info2.Category)
                    {
                        case MemoryCategory.HeapRegion:
                        case MemoryCategory.ThreadStack:
                        case MemoryCategory.StackLikeRegion:
                            return info1;

                        case MemoryCategory.ManagedNormalHeap:
                        case MemoryCategory.ManagedLargeHeap:
                        case MemoryCategory.ManagedReserved:
                        case MemoryCategory.JitHeap:
                        case MemoryCategory.LoaderHeap:
                        case MemoryCategory.StubHeap:
                        case MemoryCategory.DomainHeap:
                        case MemoryCategory.ExecutionEngineHeap:
                        case MemoryCategory.CodeHeap:
                        case MemoryCategory.HandleTable:
                        case MemoryCategory.Metadata:
                        case MemoryCategory.DebuggerHeap:
                        case MemoryCategory.InteropHeap:
                        case MemoryCategory.RuntimeOther:
                        case MemoryCategory.ProcessModule:
                        case MemoryCategory.EnvironmentBlock:
                        case MemoryCategory.Image:
                        case MemoryCategory.MappedFile:
                            return info2;

                        case MemoryCategory.AppDomainHeap:
                            // Between two app domain heaps, one whose loader unit is System yields
                            // to one of another kind; otherwise the newer one stays.
                            if (info1.LoaderUnit.Kind != info2.LoaderUnit.Kind && info1.LoaderUnit.Kind == LoaderUnitKind.System)
                            {
                                return info2;
                            }
                            return info1;

                        case MemoryCategory.Profiler:
                        case MemoryCategory.SharedDomainHeap:
                            return info1;

                        default:
                            return info1;
                    }

                case MemoryCategory.Image:
                case MemoryCategory.MappedFile:
                    return info1;

                case MemoryCategory.SharedDomainHeap:
                    if (info2.Category == MemoryCategory.AppDomainHeap)
                    {
                        return info2;
                    }
                    return info1;

                default:
                    return info1;
            }
        }

        /// <summary>
        /// Moves eventIndex past every event at or below from, adding regions whose Begin is passed
        /// and removing those whose End is passed, so eventsInRange then holds the regions covering
        /// from. If none covers it and the next event lies before to, that event is taken along
        /// with all events at the same address. simultaneousAddressEnd is then set to the address
        /// of the next unread event, where the covering set changes next, or to UInt64.MaxValue
        /// when nothing covers.
        /// </summary>
        private void CollectInformation(ulong from, ulong to)
        {
            while (eventIndex < eventList.Count)
            {
                ChangeEvent mEvent = eventList[eventIndex];
                if (mEvent.AllocationAddress > from)
                {
                    break;
                }

                MemoryRegion mr = mEvent.Entry;
                if (mEvent.Change == ChangeKind.Begin)
                {
                    // Memory region starts
                    eventsInRange.Add(mr);
                }
                else
                {
                    // Memory region ends
                    eventsInRange.Remove(mr);
                }

                eventIndex++;
            }

            if (eventsInRange.Count == 0 && eventIndex < eventList.Count)
            {
                // Use the next regions if they start before the end of the range.
                ChangeEvent mEvent = eventList[eventIndex];
                ulong newEntryAddress = mEvent.AllocationAddress;
                if (newEntryAddress < to)
                {
                    eventsInRange.Add(mEvent.Entry);
                    eventIndex++;

                    while (eventIndex < eventList.Count)
                    {
                        mEvent = eventList[eventIndex];
                        if (mEvent.AllocationAddress != newEntryAddress)
                            break;
                        if (mEvent.Change == ChangeKind.Begin)
                            eventsInRange.Add(mEvent.Entry);
                        else
                            eventsInRange.Remove(mEvent.Entry);
                        eventIndex++;
                    }
                }
            }

            if (eventsInRange.Count > 0)
            {
                this.simultaneousAddressEnd = eventList[this.eventIndex].AllocationAddress;
            }
            else
            {
                this.simultaneousAddressEnd = UInt64.MaxValue;
            }
        }

        /// <summary>
        /// Splits one committed range into pieces and appends them to memoryRegions. The range
        /// defaults are Code when any execute protection is set, else Other; Private when
        /// MEM_PRIVATE is set, else Shareable; and the module file name as details, or the mapped
        /// file name when there is none. Each loop pass takes the nearer of the current working set
        /// run and the current known region, emits any uncovered gap before it with the defaults,
        /// and then emits the piece itself.
        /// </summary>
        private void AddKnownUnitForRange(MemoryBasicInfo memInfo)
        {
            string module = null;
            MemoryCategory category = MemoryCategory.Other;
            if ((memInfo.Protect & PAGE_EXECUTE) != 0 || (memInfo.Protect & PAGE_EXECUTE_READ) != 0 || (memInfo.Protect & PAGE_EXECUTE_READWRITE) != 0 || (memInfo.Protect & PAGE_EXECUTE_WRITECOPY) != 0)
                category = MemoryCategory.Code;

            module = this.process.GetMappedFileNameByEnum(memInfo.AllocationBase);

            if (module != null)
            {
                // Only the file name part is compared, ignoring case; a match moves the range to
                // the Profiler category with null details.
                if (String.Compare(Path.GetFileName(module), "ProfilerCallback.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // This module belongs to the profiler itself.
                    module = null;
                    category = MemoryCategory.Profiler;
                }
            }
            else
            {
                // Used only when no module file name was found; a .symcache name is only logged
                // and still becomes the details.
                module = this.process.GetMappedFileNameByKernel32(memInfo.AllocationBase);
                if (module != null)
                {
                    if (module.EndsWith(".symcache", StringComparison.Ordinal))
                    {
                        diag.S(".symcache file found");
                    }
                }
            }

            MemoryType finalRegionType = MemoryType.Shareable;
            if ((memInfo.Type & MEM_PRIVATE) != 0)
            {
                finalRegionType = MemoryType.Private;
            }

            ulong address = memInfo.BaseAddress;
            ulong endAddress = memInfo.BaseAddress + memInfo.RegionSize;

            ulong workingSetStart = 0;
            ulong workingSetEnd = 0;
            uint workingSetFlags = 0;

            MemoryRegion region = null;
            ulong regionStart = 0;
            ulong regionEnd = 0;

            // address only grows, and the working set and event cursors are only ever asked about
            // ascending addresses.
            while (address < endAddress)
            {
                // Lookup the current working set item (if we haven't reached the end of working sets yet)
                if (workingSetEnd == 0 || workingSetStart < address)
                {
                    // While address is still inside the current run, only the run's start moves up
                    // to address; a new run is looked up only after the old one has been passed.
                    if (workingSetEnd > address)
                    {
                        workingSetStart = address;
                    }
                    else
                    {
                        FindNextKnownRegion(address);
                        if (knownUnit < knownUnitCount)
                        {
                            ulong info = this.buffer[knownUnit];
                            workingSetStart = (info & 0xFFFFFFFFFFFFF000ul);
                            workingSetFlags = (uint)(info & 0xFFF);
                            workingSetEnd = workingSetStart;

                            // collect all sequential pages
                            while (this.knownUnit < knownUnitCount && workingSetEnd < endAddress)
                            {
                                // A run grows page by page while entries are contiguous and share
                                // the same flags, and it stops at endAddress so that pages of the
                                // next range stay unread. Example: entries 0x5003, 0x6003 and
                                // 0x8003 give a run from 0x5000 to 0x7000.
                                ulong nextInfo = this.buffer[knownUnit];
                                ulong nextStart = (nextInfo & 0xFFFFFFFFFFFFF000ul);
                                uint nextFlags = (uint)(nextInfo & 0xFFF);
                                if (nextStart != workingSetEnd || nextFlags != workingSetFlags)
                                    break;
                                workingSetEnd = nextStart + 4096ul;
                                knownUnit++;
                            }
                        }
                        else
                        {
                            // All-ones sentinels place the run after every address, so the
                            // remaining pieces come from known regions or from gaps.
                            workingSetStart = 0xFFFFFFFFFFFFFFFF;
                            workingSetEnd = 0xFFFFFFFFFFFFFFFF;
                            workingSetFlags = 0;
                        }
                    }
                }

                // The known region is tracked the same way: its start moves up to address while
                // address is still inside it, and FindAllocation is asked again once it has been
                // passed.
                if (regionEnd == 0 || regionStart < address)
                {
                    if (regionEnd > address)
                    {
                        regionStart = address;
                    }
                    else
                    {
                        region = FindAllocation(address, endAddress);
                        // Without a region, both bounds become all ones through the -1 cast, which
                        // compares above every address.
                        regionStart = (ulong)(region == null ? -1 : (long)region.Start);
                        regionEnd = (ulong)(region == null ? -1 : (long)(regionStart + region.Size));
                    }
                }

                ulong subAddress;
                ulong subAddressEnd;
                // subAddress is the earlier of the run start and the region start, and
                // subAddressEnd stops at the next boundary. When the run comes first the piece
                // ends before the region starts; when the region comes first the piece ends before
                // the run starts and is capped at endAddress.
                if (workingSetStart < regionStart)
                {
                    subAddress = workingSetStart;
                    subAddressEnd = Math.Min(workingSetEnd, regionStart);
                }
                else if (regionStart < workingSetStart)
                {
                    subAddress = regionStart;
                    subAddressEnd = Math.Min(Math.Min(regionEnd, workingSetStart), endAddress);
                }
                else
                {
                    subAddress = workingSetStart;
                    subAddressEnd = Math.Min(workingSetEnd, regionEnd);
                }

                if (subAddress > address)
                {
                    // Add the memory before the working set or known region.
                    ulong end = Math.Min(subAddress, endAddress);
                    // The gap keeps the range defaults and is marked as outside the working set.
                    MemoryRegion memory = new MemoryRegion(finalRegionType, category, address, end - address, module, false);
                    memoryRegions.Add(memory);
                    address = end;
                }

                if (subAddress < endAddress)
                {
                    // Pieces either start at the run start or end before it, so this test tells
                    // whether the piece lies in the current run.
                    bool inWorkingSet = workingSetStart >= subAddress && workingSetStart < subAddressEnd;
                    if (regionStart >= subAddress && regionStart < subAddressEnd)
                    {
                        // A region piece takes the known region's category and details and the
                        // range default type, unless a shared working set page overrides the type.
                        MemoryType regionFinalType = finalRegionType;

                        // Example: flags 0x160 have bit 0x100 set, and (0x160 & 0xE0) >> 5 = 3 is
                        // above 1, so the piece is Shared; a count of 0 or 1 gives Shareable.
                        if (inWorkingSet && (workingSetFlags & 0x100) != 0)
                        {
                            // Shared page, check the share count.
                            uint shareCount = (workingSetFlags & 0xE0) >> 5;
                            if (shareCount > 1)
                                regionFinalType = MemoryType.Shared;
                            else
                                regionFinalType = MemoryType.Shareable;
                        }
                        memoryRegions.Add(new MemoryRegion(regionFinalType, region.Category, subAddress, subAddressEnd - subAddress, region.CategoryDetails, inWorkingSet));
                    }
                    else
                    {
                        // Reached for pieces that start at a working set run before any known
                        // region; the type starts as Private rather than the range default, and
                        // the share flags can override it.
                        MemoryType regionFinalType = MemoryType.Private;
                        if ((workingSetFlags & 0x100) != 0)
                        {
                            // Shared page, check the share count.
                            uint shareCount = (workingSetFlags & 0xE0) >> 5;
                            if (shareCount > 1)
                                regionFinalType = MemoryType.Shared;
                            else
                                regionFinalType = MemoryType.Shareable;
                        }

                        MemoryRegion memory = new MemoryRegion(regionFinalType, category, subAddress, subAddressEnd - subAddress, module, inWorkingSet);
                        memoryRegions.Add(memory);
                    }
                    address = subAddressEnd;
                }
            }
        }

        /// <summary>
        /// Emits the working set pages lying from from up to to, between two queried ranges, as
        /// Unknown regions marked as in the working set, one per run of contiguous pages with equal
        /// flags. Addresses with no working set entry produce no region. It shares the knownUnit
        /// cursor with AddKnownUnitForRange, so calls to the two must come in ascending address
        /// order.
        /// </summary>
        private void FillInMemoryInfoInWorkingSet(ulong from, ulong to)
        {
            if (from == to)
                return;
            FindNextKnownRegion(from);
            if (knownUnit >= knownUnitCount)
                return;

            ulong info = this.buffer[knownUnit];
            ulong regionStart = (info & 0xFFFFFFFFFFFFF000ul);
            uint regionFlags = (uint)(info & 0xFFF);

            while (regionStart < to)
            {
                // First we look for an uninterrupted run of the same flags.
                ulong regionEnd = regionStart;
                // The first pass always consumes at least the current entry, because regionEnd
                // starts at that entry's own page.
                while (this.knownUnit < knownUnitCount && regionEnd < to)
                {
                    ulong nextInfo = this.buffer[knownUnit];
                    ulong nextStart = (nextInfo & 0xFFFFFFFFFFFFF000ul);
                    uint nextFlags = (uint)(nextInfo & 0xFFF);
                    if (nextStart != regionEnd || nextFlags != regionFlags)
                        break;
                    regionEnd = nextStart + 4096ul;
                    knownUnit++;
                }

                // Same share-count rule as in AddKnownUnitForRange, starting from Private.
                MemoryType finalRegionType = MemoryType.Private;
                if ((regionFlags & 0x100) != 0)
                {
                    // Shared page, check the share count.
                    uint shareCount = (regionFlags & 0xE0) >> 5;
                    if (shareCount > 1)
                        finalRegionType = MemoryType.Shared;
                    else
                        finalRegionType = MemoryType.Shareable;
                }
                memoryRegions.Add(new MemoryRegion(finalRegionType, MemoryCategory.Unknown, regionStart, regionEnd - regionStart, null, true));

                // Search for next region
                regionStart = regionEnd;

                if (regionStart >= to || knownUnit >= knownUnitCount)
                    break;

                info = this.buffer[knownUnit];
                regionStart = (info & 0xFFFFFFFFFFFFF000ul);
                regionFlags = (uint)(info & 0xFFF);
            }
        }

        /// <summary>
        /// Builds memoryRegions once by probing from LowestAddress up to a limit set by the
        /// target's bitness, and each successful probe advances by the reported region size.
        /// Committed ranges go to AddKnownUnitForRange, and working set pages in the gaps between
        /// ranges go to FillInMemoryInfoInWorkingSet. InitializeWorkingSet must run first because
        /// both helpers read buffer. A non-empty list is reused as it is, and the cursors are never
        /// reset.
        /// </summary>
        private void InitializeCommittedRegions()
        {
            diag.D("InitCommittedRegions begin");
            if (memoryRegions.Count == 0)
            {
                diag.D("Initializing committed regions");

                ulong pinger = LowestAddress;
                bool firstEvent = true;
                ulong lastValidAddress = 0;
                MemoryBasicInfo memInfo = new MemoryBasicInfo();
                ulong lastEnd = 0;
                ulong addressEnd = ((process.Is64Bit) ? LargestAddress64Bit : LargestAddress32Bit);

                while (pinger < addressEnd)
                {
                    if (process.GetMemoryBasicInformation(pinger, memInfo))
                    {
                        if (memInfo.RegionSize == 0)
                        {
                            diag.Fail("A zero size memInfo was reported.");
                            // Skip ahead to the next allocation granularity boundary.
                            lastValidAddress = pinger + 4096;
                            pinger += 65536;
                            // Setting firstEvent makes the next successful probe go through the
                            // realignment below.
                            firstEvent = true;
                            continue;
                        }

                        if (firstEvent)
                        {
                            diag.S(String.Format("New region found: {0}", memInfo.BaseAddress));

                            // After the start or a failed probe, the probe address may lie inside
                            // a range whose allocation base is lower. Scanning then backs up to
                            // the first address after the last failure and steps forward 4096
                            // bytes at a time until a query succeeds, throwing if none does up to
                            // the original address.
                            if (memInfo.AllocationBase != pinger && lastValidAddress < pinger)
                            {
                                ulong memAdjustmentAddress = pinger;
                                pinger = lastValidAddress;

                                // Keeps trying until it reaches first pinger address
                                bool foundAdjustment = false;
                                while (pinger <= memAdjustmentAddress)
                                {
                                    if (process.GetMemoryBasicInformation(pinger, memInfo))
                                    {
                                        foundAdjustment = true;
                                        break;
                                    }
                                    pinger += 4096;
                                }

                                if (!foundAdjustment)
                                    throw new ProfilerException("Failed to identify region");
                            }

                            // Working set pages between the end of the previous range and this one
                            // are recorded before this range, which keeps memoryRegions and the
                            // cursor in ascending order.
                            FillInMemoryInfoInWorkingSet(lastEnd, pinger);

                            firstEvent = false;
                        }

                        if (memInfo.State == MEM_COMMIT)
                        {
                            AddKnownUnitForRange(memInfo);
                        }
                        // lastEnd marks where the next gap begins.
                        pinger += memInfo.RegionSize;
                        lastEnd = pinger;
                    }
                    else
                    {
                        // A later realignment may back up no further than one page past this
                        // failed address; the probe then moves to a reported later region start,
                        // or else 64 KB ahead.
                        lastValidAddress = pinger + 4096;

                        // No memory information available for the address.
                        ulong regionAt = process.GetMemoryRegionStartAt(lastValidAddress);
                        if (regionAt != 0 && regionAt > lastValidAddress)
                        {
                            lastValidAddress = regionAt;
                            pinger = regionAt;
                        }
                        else
                        {
                            pinger += 65536;
                        }
                        firstEvent = true;
                    }
                }

                // Records working set pages that lie past the last queried range.
                FillInMemoryInfoInWorkingSet(lastEnd, pinger);

                diag.D("Committed regions Initialized");
            }
            diag.D("InitCommittedRegions end");
        }

        /// <summary>
        /// Runs the working set fetch and the region scan, then sums region sizes by type, category
        /// and details. tempEntry is reused as the lookup key, and only a newly created entry is
        /// ever stored, so the reused key never ends up in the table. In raw mode only regions
        /// marked as in the working set count. Example: two Private Code regions of 4096 and 8192
        /// bytes for one module give one entry of 12288 bytes. The array order follows the
        /// hashtable and is not defined.
        /// </summary>
        private MemoryEntry[] GetMemoryInfo(bool rawMode)
        {
            diag.D("GetMemoryInfo begin");
            InitializeWorkingSet();
            InitializeCommittedRegions();

            if (rawMode && this.buffer == null)
                return new MemoryEntry[0];

            MemoryEntry tempEntry = new MemoryEntry();
            Hashtable hashtable = new Hashtable();

            for (int i = 0; i < memoryRegions.Count; i++)
            {
                MemoryRegion memInfo = (MemoryRegion)this.memoryRegions[i];

                // In raw mode only the regions in the working set are included.
                if (rawMode && !memInfo.IsKnownWorkingSet)
                    continue;

                tempEntry.Init(memInfo.Type, memInfo.Category, memInfo.CategoryDetails);
                MemoryEntry entry = (MemoryEntry)hashtable[tempEntry];
                if (entry == null)
                {
                    entry = new MemoryEntry(memInfo.Type, memInfo.Category, memInfo.CategoryDetails);
                    hashtable[entry] = entry;
                }

                entry.AdjustBytes((long)memInfo.Size);
            }

            MemoryEntry[] memInfos = new MemoryEntry[hashtable.Values.Count];
            hashtable.Values.CopyTo(memInfos, 0);

            diag.D("GetMemoryInfo end");
            return memInfos;
        }

        /// <summary>
        /// Returns a list of MemoryEntries describing all committed memory of the process.
        /// </summary>
        /// <returns></returns>
        public MemoryEntry[] GetAllMemoryInfo()
        {
            return GetMemoryInfo(false);
        }

        /// <summary>
        /// Returns a list of MemoryEntries describing the memory in the working set of the process.
        /// </summary>
        /// <returns></returns>
        public MemoryEntry[] GetWorkingSetMemoryInfo()
        {
            return GetMemoryInfo(true);
        }
        #endregion

        #region Private Members

        private static readonly Diag.DiagComponent diag = LogCore.GetCoreDiagComponent(typeof(MemoryAllocations));

        /// <summary>
        /// First probe address of the scan; the upper limit is one of the two largest-address
        /// values, chosen by the target's bitness.
        /// </summary>
        internal static readonly uint LowestAddress = 65536;
        internal static readonly ulong LargestAddress32Bit = 0xFFFF0000;
        internal static readonly ulong LargestAddress64Bit = 0x7FFFFFF0000;

        // This comparer is used when sorting the eventList.
        private sealed class ChangeEventComparer : IComparer<ChangeEvent>
        {
            public int Compare(ChangeEvent ce1, ChangeEvent ce2)
            {
                return ce1.AllocationAddress.CompareTo(ce2.AllocationAddress);
            }
        }

        /// <summary>
        /// ChangeEvent holds the address where a memory region starts or ends,
        /// and the memory region it relates to.
        /// </summary>
        private struct ChangeEvent
        {
            internal ChangeEvent(MemoryRegion entry, ChangeKind change)
            {
                this.Entry = entry;
                this.Change = change;
            }

            /// <summary>
            /// Begin events sit at Start and End events at the exclusive end Start + Size; a region
            /// at 0x1000 of size 0x2000 ends at 0x3000, the same address where a region starting at
            /// 0x3000 has its Begin.
            /// </summary>
            internal ulong AllocationAddress
            {
                get
                {
                    if (this.Change == ChangeKind.Begin)
                        return this.Entry.Start;
                    else
                        return this.Entry.Start + this.Entry.Size;
                }
            }
            internal MemoryRegion Entry;
            internal ChangeKind Change;
        }
        #endregion

        #region Private members

        #region WorkingSet members

        private bool inProcess64;
        /// <summary>
        /// Working set entries in the form described at InitializeWorkingSet; null until the first
        /// fetch.
        /// </summary>
        private ulong[] buffer;
        private bool fetched = false;
        private int knownUnitCount;
        private IProcessHandle process;
        private List<ChangeEvent> eventList;
        /// <summary>
        /// Index of the next unread event in eventList; it only moves forward.
        /// </summary>
        private int eventIndex;

        /// <summary>
        /// The end of the range, starting at the current address, in which the
        /// regions in eventsInRange stay the same.
        /// </summary>
        private ulong simultaneousAddressEnd;

        /// <summary>
        /// Starts at 1 because slot 0 of buffer holds the entry count; it only moves forward.
        /// </summary>
        private int knownUnit = 1;
        private StringBuilder textBuilder = new StringBuilder(256);
        /// <summary>
        /// All labeled pieces, appended once by InitializeCommittedRegions in ascending address
        /// order.
        /// </summary>
        private ArrayList memoryRegions = new ArrayList();
        /// <summary>
        /// Regions covering the current address, in the order their Begin events were read; this
        /// order decides which argument each region takes in CombinePrecedenceForMemoryAllocations.
        /// </summary>
        private List<MemoryRegion> eventsInRange = new List<MemoryRegion>(16);

        #endregion

        #endregion
    }
}
