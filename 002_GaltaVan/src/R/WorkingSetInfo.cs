/*
 * Gives MemoryAllocations its view of a live process through Windows calls: VirtualQueryEx for
 * address ranges, QueryWorkingSet for the working set, and GetModuleFileNameEx or
 * GetMappedFileNameW for names. The host's bitness chooses the 32- or 64-bit structure layout and
 * address width, and both layouts are copied into the bitness-neutral MemoryBasicInfo. The query
 * structures are fields reused by every call, so results are copied out before the next call.
 */
using GaltaVan;
using System;
using System.Runtime.InteropServices;
using System.Text;
using GaltaVan.WinInterop.Kernel;
using KernelMethods = GaltaVan.WinInterop.Kernel.UnsafeNativeMethods;
using PsApiMethods = GaltaVan.WinInterop.PsAPI.UnsafeNativeMethods;

namespace R
{
    #region IProcessHandle
    internal sealed class NativeProcessHandle : IProcessHandle
    {
        private TargetProcess process;
        private ulong[] workingsetCache;
        /// <summary>
        /// VirtualQueryEx fills these on each call, and their contents are copied into the caller's
        /// MemoryBasicInfo right away.
        /// </summary>
        private MEMORY_BASIC_INFORMATION32 memInfo32 = new MEMORY_BASIC_INFORMATION32();
        private MEMORY_BASIC_INFORMATION64 memInfo64 = new MEMORY_BASIC_INFORMATION64();

        internal NativeProcessHandle(TargetProcess process)
        {
            this.process = process;
        }

        public bool Is64Bit
        {
            get { return this.process.Is64Bit; }
        }

        /// <summary>
        /// Returns its argument unchanged, so InitializeCommittedRegions never sees a later region
        /// start and moves 64 KB ahead after a failed probe.
        /// </summary>
        public ulong GetMemoryRegionStartAt(ulong address_64)
        {
            return address_64;
        }

        /// <summary>
        /// Returns true when VirtualQueryEx reports a nonzero byte count and then copies the result
        /// into info; on failure info is left as it was. On a 32-bit host the address is cut to 32
        /// bits.
        /// </summary>
        public bool GetMemoryBasicInformation(ulong address_64, MemoryBasicInfo info)
        {
            bool found;
            if (TargetProcess.IsHost64Bit)
            {
                found = KernelMethods.VirtualQueryEx64(this.process.Handle, address_64, this.memInfo64, (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION64))) != 0;
                if (found)
                    info.SetInfo(this.memInfo64);
            }
            else
            {
                found = KernelMethods.VirtualQueryEx32(this.process.Handle, (uint)address_64, this.memInfo32, (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION32))) != 0;
                if (found)
                    info.SetInfo(this.memInfo32);
            }

            return found;
        }

        /// <summary>
        /// Returns the array given to SetWorkingSet when one is set; otherwise it queries the
        /// process into a buffer of 65536 entries and grows the buffer until the reported count
        /// fits. Slot 0 receives the count, followed by one entry per page.
        /// </summary>
        public ulong[] GetWorkingSet()
        {
            if (this.workingsetCache != null)
                return workingsetCache;

            diag.D("Initializing working set");
            ulong[] buffer;
            uint numberOfRegions;
            bool queried;
            if (TargetProcess.IsHost64Bit)
            {
                buffer = new ulong[65536];

                try
                {
                    // Load the entire list of working set entries
                    while (true)
                    {
                        buffer[0] = 0;
                        queried = PsApiMethods.QueryWorkingSet64(this.process.Handle, buffer, buffer.Length * 8);
                        numberOfRegions = (uint)buffer[0];
                        // A failed call that still reports a count is not treated as an error; the
                        // count alone decides whether the buffer was too small.
                        if (!queried && numberOfRegions == 0)
                            throw new ProfilerException("Failed to retrieve working set.");
                        numberOfRegions = (uint)buffer[0];

                        // A count of at least Length - 1 means the list may not have fit, so the
                        // query is retried with count + 1000 entries; for example, 70000 entries
                        // in a 65536-entry buffer lead to a retry with 71000. Growth stops below
                        // int.MaxValue / 8 entries, which keeps the byte size Length * 8 within
                        // int range.
                        if (numberOfRegions >= (buffer.Length - 1))
                        {
                            // Enlarge the buffer if it was filled, to retrieve the full list of entries.
                            if (buffer.Length < int.MaxValue / 8)
                            {
                                buffer = null;
                                buffer = new ulong[numberOfRegions + 1000u];
                            }
                            else
                            {
                                // The buffer cannot grow any further.
                                throw new ProfilerException("Failed to retrieve working set.");
                            }
                        }
                        else
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // In both paths every failure, including the exceptions thrown inside the try,
                    // is rethrown as a ProfilerException that wraps the original.
                    diag.Fail("Working set initialization failed");
                    throw new ProfilerException("Failed to retrieve working set.", ex);
                }
            }
            else
            {
                // On a 32-bit host entries are 32 bits wide, the size is passed as four bytes per
                // entry, and growth stops at 524288 entries.
                uint[] uintBuffer = new uint[65536];

                try
                {
                    // Load the entire list of working set entries
                    while (true)
                    {
                        uintBuffer[0] = 0;
                        queried = PsApiMethods.QueryWorkingSet32(this.process.Handle, uintBuffer, uintBuffer.Length * 4);
                        numberOfRegions = uintBuffer[0];
                        if (!queried && numberOfRegions == 0)
                            throw new ProfilerException("Failed to retrieve working set.");

                        if (numberOfRegions >= (uintBuffer.Length - 1))
                        {
                            // Enlarge the buffer if it was filled, to retrieve the full list of entries.
                            if (uintBuffer.Length < 524288)
                            {
                                uintBuffer = null;
                                uintBuffer = new uint[numberOfRegions + 1000u];
                            }
                            else
                            {
                                // The buffer cannot grow any further.
                                throw new ProfilerException("Failed to retrieve working set.");
                            }
                        }
                        else
                            break;
                    }

                    // Only the count slot and the reported entries are widened into the ulong
                    // result; the 64-bit path returns its whole buffer, where slots past the count
                    // go unread because readers use the count.
                    buffer = new ulong[numberOfRegions + 1];

                    // Copy uint buffer to ulong buffer
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        buffer[i] = uintBuffer[i];
                    }
                }
                catch (Exception ex)
                {
                    diag.Fail("Working set initialization failed");
                    throw new ProfilerException("Failed to retrieve working set.", ex);
                }
            }

            diag.D("Working set initialized");

            return buffer;
        }

        /// <summary>
        /// The array given here is returned by every later GetWorkingSet call instead of a query.
        /// </summary>
        public void SetWorkingSet(ulong[] workingSet)
        {
            this.workingsetCache = workingSet;
        }

        /// <summary>
        /// Asks for the module file name at the address into a 16384-character buffer; a zero
        /// return gives null, which AddKnownUnitForRange takes to mean no module.
        /// </summary>
        public string GetMappedFileNameByEnum(ulong address)
        {
            StringBuilder s = new StringBuilder(16384);
            if (PsApiMethods.GetModuleFileNameEx(this.process.Handle, (UIntPtr)address, s, s.Capacity) > 0)
            {
                string str = s.ToString();
                return str;
            }
            return null;
        }

        /// <summary>
        /// Same contract as GetMappedFileNameByEnum, but uses GetMappedFileNameW, which names the
        /// mapped file at the address.
        /// </summary>
        public string GetMappedFileNameByKernel32(ulong address)
        {
            StringBuilder s = new StringBuilder(16384);
            if (PsApiMethods.GetMappedFileNameW(this.process.Handle, (UIntPtr)address, s, s.Capacity) > 0)
            {
                string str = s.ToString();
                return str;
            }
            return null;
        }

        private static readonly Diag.DiagComponent diag = LogCore.GetCoreDiagComponent(typeof(NativeProcessHandle));
    }
    #endregion

    /// <summary>
    /// Holds the information about a range of pages returned by VirtualQueryEx.
    /// </summary>
    internal sealed class MemoryBasicInfo
    {
        ///<summary>The base address of the region of pages.</summary>
        internal ulong BaseAddress;
        ///<summary>The base address of the range of pages allocated by the VirtualAlloc function.</summary>
        internal ulong AllocationBase;
        ///<summary>Protection when initialized (PAGE_XXX).</summary>
        internal uint AllocationProtect;
        ///<summary>Size of the region in bytes.</summary>
        internal ulong RegionSize;
        ///<summary>MEM_COMMIT (0x1000), MEM_FREE(0x10000), MEM_RESERVE(0x2000)</summary>
        internal uint State;
        ///<summary>Current protection of the pages (PAGE_XXX).</summary>
        internal uint Protect;
        ///<summary>MEM_IMAGE (0x1000000), MEM_MAPPED (0x40000) or MEM_PRIVATE (0x20000).</summary>
        internal uint Type;

        /// <summary>
        /// Both SetInfo overloads copy every field, widening the 32-bit layout's values into the
        /// ulong fields.
        /// </summary>
        internal void SetInfo(MEMORY_BASIC_INFORMATION32 info32)
        {
            this.BaseAddress = info32.BaseAddress;
            this.AllocationBase = info32.AllocationBase;
            this.AllocationProtect = info32.AllocationProtect;
            this.RegionSize = info32.RegionSize;
            this.State = info32.State;
            this.Protect = info32.Protect;
            this.Type = info32.Type;
        }

        internal void SetInfo(MEMORY_BASIC_INFORMATION64 info64)
        {
            this.BaseAddress = info64.BaseAddress;
            this.AllocationBase = info64.AllocationBase;
            this.AllocationProtect = info64.AllocationProtect;
            this.RegionSize = info64.RegionSize;
            this.State = info64.State;
            this.Protect = info64.Protect;
            this.Type = info64.Type;
        }
    }
}
