/*
 * Enumerations shared by the memory tracking code. MemoryType and MemoryCategory values are
 * written as Int32 by MemoryEntry.SaveState and read back by number, so changing a value changes
 * the meaning of saved data. MemoryInfoFlags and AllocationEventKind pack several values into one
 * integer.
 */
using System;

namespace R
{
    public enum ComparisonMode
    {
        Absolute = 0,
        Relative = 1,
    }

    /// <summary>
    /// When two app domain heaps overlap, CombinePrecedenceForMemoryAllocations checks whether one
    /// has kind System.
    /// </summary>
    public enum LoaderUnitKind
    {
        None = 0,
        Default = 1,
        Shared = 130,
        System = 131,
    }

    public enum HeapKind
    {
        Unknown = 0,
        Process = 1,
        Crt = 2,
        Custom = 3,
        Other = 4,
    }

    /// <summary>
    /// The low six bits hold the kind, and bits 64, 128 and 256 hold flags. Example: Allocate
    /// combined with Deferred is 257; masking with KindMask gives 1 and masking with FlagsMask
    /// gives 256.
    /// </summary>
    public enum AllocationEventKind
    {
        None = 0,
        Allocate = 1,
        Free = 2,
        Reallocate = 3,
        Commit = 4,
        Untracked = 64,
        Internal = 128,
        Deferred = 256,
        KindMask = 63,
        FlagsMask = 448,
    }

    public enum StackFrameKind
    {
        None = 0,
        Native = 1,
        Managed = 2,
        Mixed = 3,
        Jit = 4,
        Stub = 5,
        Unknown = 6,
    }

    public enum CollectionState
    {
        Idle = 0,
        Starting = 1,
        Running = 2,
        Stopping = 3,
        Stopped = 4,
    }

    public enum TrackingMode
    {
        Disabled = 0,
        Enabled = 1,
    }

    public enum ResolveMode
    {
        None = 0,
        Partial = 1,
        Full = 2,
    }

    public enum ProcessBitness
    {
        Unknown = 0,
        X86 = 1,
        X64 = 2,
    }

    public enum RegionState
    {
        Free = 0,
        Reserved = 1,
        Committed = 2,
        Decommitted = 3,
        Released = 4,
    }

    public enum AddressWidth
    {
        Bits32 = 0,
        Bits64 = 1,
    }

    public enum InfoLevel
    {
        Minimal = 0,
        Normal = 1,
        Detailed = 2,
    }

    public enum SizeUnit
    {
        Bytes = 0,
        Kilobytes = 1,
        Megabytes = 2,
    }

    public enum ShareMode
    {
        Exclusive = 0,
        Shared = 1,
    }

    /// <summary>
    /// Composite members are unions of single bits: AllRuntime 120 is 8 + 16 + 32 + 64, Default
    /// 1663 is AllBasic, AllRuntime, WorkingSet and Details, and DefaultWithoutCode 1599 is Default
    /// without Code (64).
    /// </summary>
    [Flags]
    public enum MemoryInfoFlags
    {
        None = 0,
        Types = 1,
        TypesAndCategories = 3,
        AllBasic = 7,
        ManagedHeaps = 8,
        RuntimeHeaps = 16,
        ThreadStacks = 32,
        Code = 64,
        AllRuntime = 120,
        NativeHeaps = 128,
        MappedFiles = 256,
        WorkingSet = 512,
        Details = 1024,
        Modules = 2048,
        Profiler = 4096,
        Default = 1663,
        DefaultWithoutCode = 1599,
    }

    public enum MemoryType
    {
        Private = 0,
        Shareable = 1,
        Shared = 2,
    }

    /// <summary>
    /// Neither None nor Undefined has its own case in CombinePrecedenceForMemoryAllocations, so as
    /// info1 both keep info1 through the default branch.
    /// </summary>
    public enum MemoryCategory
    {
        None = -1,
        ManagedNormalHeap = 0,
        ManagedLargeHeap = 1,
        ManagedReserved = 2,
        JitHeap = 3,
        LoaderHeap = 4,
        StubHeap = 5,
        DomainHeap = 6,
        ExecutionEngineHeap = 7,
        CodeHeap = 8,
        HandleTable = 9,
        HeapRegion = 10,
        Other = 11,
        Code = 12,
        Unknown = 13,
        Profiler = 14,
        Metadata = 15,
        DebuggerHeap = 16,
        InteropHeap = 17,
        RuntimeOther = 18,
        ProcessModule = 19,
        EnvironmentBlock = 20,
        ThreadStack = 21,
        StackLikeRegion = 22,
        AppDomainHeap = 23,
        Undefined = 24,
        Image = 25,
        MappedFile = 26,
        SharedDomainHeap = 27,
    }
}
