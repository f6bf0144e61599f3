/*
 * Holds a snapshot of one memory region of a profiled process: the owning process, its region
 * info, base address, size, an arbitrary tag and a flag. All of them are fixed by the constructor
 * and only read afterwards. A walker object wraps a ProcessData session and answers whether that
 * session is still running.
 */
using System;
using GaltaVan.WinInterop.Kernel;

#pragma warning disable 1591

namespace Graph
{
    internal sealed class MemoryRegion
    {
        internal MemoryRegion(ProfiledProcess process, RegionInfo region, ulong baseAddress, ulong regionSize, Object tag, Boolean flagged)
        {
            this.process = process;
            this.region = region;
            this.baseAddress = baseAddress;
            this.regionSize = regionSize;
            this.tag = tag;
            this.flagged = flagged;
        }

        internal ProfiledProcess GetProcess()
        {
            return process;
        }

        internal RegionInfo GetRegion()
        {
            return region;
        }

        internal ulong GetBaseAddress()
        {
            return baseAddress;
        }

        internal ulong GetRegionSize()
        {
            return regionSize;
        }

        internal Object GetTag()
        {
            return tag;
        }

        /// <summary>
        /// Uses an `as` cast, so this returns null both when the tag is null and when it holds an
        /// object that is not a RegionEntry; GetTag still returns the raw object.
        /// </summary>
        internal RegionEntry GetTagAsEntry()
        {
            return tag as RegionEntry;
        }

        internal Boolean IsFlagged()
        {
            return flagged;
        }

        internal static byte[] scratchBuffer;

        private RegionInfo region;
        private ProfiledProcess process;
        private ulong baseAddress, regionSize;
        private Object tag;

        private Boolean flagged;
    }

    internal sealed class MemoryRegionWalker : IRegionWalker
    {
        private ProcessData session;

        private ulong[] addresses;

        private MEMORY_BASIC_INFORMATION32 mem32 = new MEMORY_BASIC_INFORMATION32();
        private MEMORY_BASIC_INFORMATION64 mem64 = new MEMORY_BASIC_INFORMATION64();

        internal MemoryRegionWalker(ProcessData session)
        {
            this.session = session;
        }

        /// <summary>
        /// Reads the session's IsRunning each time it is called, so the answer tracks the session's
        /// current state rather than its state at construction.
        /// </summary>
        public bool IsRunning()
        {
            return session.IsRunning;
        }

        public ulong PassThrough(ulong intPtr)
        {
            return intPtr;
        }

        public void SetAddresses(ulong[] addresses)
        {
            this.addresses = addresses;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(MemoryRegionWalker));
    }
}
