/*
 * Answers MemoryTracker's queries about a process through Win32 calls: its address limit, region
 * queries, working set, and module or mapped file names for an address. Each query chooses its
 * 64-bit or 32-bit structure and call according to ProcessContext.v and passes process.t to the
 * call. The working set comes back as a ulong array with the entry count in slot 0, widened from
 * 32-bit entries when needed. A list given earlier through SetWorkingSet takes the place of the
 * query.
 */
using System;
using GaltaVan.WinInterop.Kernel;
using System.Runtime.InteropServices;
using PsApiMethods = GaltaVan.WinInterop.PsAPI.UnsafeNativeMethods;

#pragma warning disable 1591

namespace Definitions {
    // Implementation of access to unmanaged memory
    internal sealed class ProcessMemoryReader : MemoryReaderBase, IDisposable {
        private ProcessContext process;
        private ulong[] workingSet;

        private MEMORY_BASIC_INFORMATION32 info32 = new MEMORY_BASIC_INFORMATION32();
        private MEMORY_BASIC_INFORMATION64 info64 = new MEMORY_BASIC_INFORMATION64();

        internal ProcessMemoryReader(ProcessContext p) {
            process = p;
        }

        public bool IsCurrentProcess() {
            return process.r;
        }

        /// <summary>
        /// When IsCurrentProcess is true, the limit is one past the highest application address
        /// from GetSystemInfo. Otherwise MemoryTracker.AddressMask is used.
        /// </summary>
        public ulong GetAddressLimit() {
            if (process.r) {
                SYSTEM_INFO systemInfo = new SYSTEM_INFO();
                UnsafeNativeMethods.GetSystemInfo(systemInfo);
                return (ulong)((long)(IntPtr)systemInfo.lpMaximumApplicationAddress + 1);
            }
            else
                return MemoryTracker.AddressMask;
        }

        /// <summary>
        /// Returns its argument unchanged, so after a failed query MemoryTracker steps forward 64
        /// KiB.
        /// </summary>
        public ulong GetNextRegionAddress(ulong address) {
            return address;
        }

        /// <summary>
        /// Fills memInfo only on success and leaves it untouched otherwise. The two native
        /// structures are reused across calls, and the 32-bit call receives address cast to uint.
        /// </summary>
        public bool TryQueryRegion(ulong address, RegionInfo memInfo) {
            bool succeeded;

            if (ProcessContext.v) {
                succeeded = UnsafeNativeMethods.VirtualQueryEx64(process.t, address, info64,
                    (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION64))) != 0;
                if (succeeded)
                    memInfo.CopyFrom64(info64);
            }
            else {
                succeeded = UnsafeNativeMethods.VirtualQueryEx32(process.t, (uint)address, info32,
                    (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION32))) != 0;
                if (succeeded)
                    memInfo.CopyFrom32(info32);
            }
            return succeeded;
        }

        public ulong[] GetWorkingSet() {
            // A page list supplied through SetWorkingSet is returned instead of querying.
            if (workingSet != null) {
                return workingSet;
            }

            log.B("Initializing working set");
            ulong[] result;
            if (ProcessContext.v) {
                // Starts with room for 65536 values. Slot 0 receives the entry count from
                // QueryWorkingSet.
                result = new ulong[65536];
                try {
                    while (true) {
                        result[0] = 0;
                        bool succeeded =
                            PsApiMethods.QueryWorkingSet64(process.t, result,
                                result.Length * 8);

                        uint count = (uint)result[0];
                        // A failed call that still reports a nonzero count is treated as a buffer
                        // that is too small, not as an error.
                        if (!succeeded && count == 0)
                            throw new MemoryTrackingException("Failed to retrieve working set.");

                        // The list fit when count is below capacity minus the count slot.
                        // Otherwise the buffer grows to count + 1000 and the query repeats, until
                        // the size cap, past which it throws.
                        if (count < result.Length - 1) {
                            break;
                        }

                        if (result.Length >= 0x0FFFFFFF) {
                            throw new MemoryTrackingException("Failed to retrieve working set.");
                        }

                        result = null;
                        result = new ulong[count + 1000];
                    }
                }
                catch (Exception ex) {
                    // Any failure, including the throws above, is logged and rethrown wrapped in a
                    // MemoryTrackingException.
                    log.j("Working set initialization failed");
                    throw new MemoryTrackingException("Failed to retrieve working set.", ex);
                }
            }
            else {
                uint[] buffer = new uint[65536];
                uint count = 0;
                try {
                    while (true) {
                        buffer[0] = 0;
                        bool succeeded =
                            PsApiMethods.QueryWorkingSet32(process.t, buffer,
                                buffer.Length * 4);

                        count = buffer[0];
                        if (!succeeded && count == 0)
                            throw new MemoryTrackingException("Failed to retrieve working set.");

                        // Same growth rule as the 64-bit path, but with a cap of 1024 * 1024
                        // values.
                        if (count < buffer.Length - 1) {
                            break;
                        }

                        if (buffer.Length >= 1024 * 1024) {
                            throw new MemoryTrackingException("Failed to retrieve working set.");
                        }

                        buffer = null;
                        buffer = new uint[count + 1000];
                    }
                }
                catch (Exception ex) {
                    log.j("Working set initialization failed");
                    throw new MemoryTrackingException("Failed to retrieve working set.", ex);
                }

                // Copies the count slot and count entries, widening each to ulong so MemoryTracker
                // reads one format.
                result = new ulong[count + 1];
                for (int i = 0; i < result.Length; i++) {
                    result[i] = buffer[i];
                }
            }

            log.B("Working set initialized");
            return result;
        }

        /// <summary>
        /// Later GetWorkingSet calls return this list as it is, so it must use the same layout,
        /// with the count in slot 0.
        /// </summary>
        public void SetWorkingSet(ulong[] pages) {
            workingSet = pages;
        }

        public string GetModuleFileName(ulong address) {
            // Uses a 16384-character buffer and returns null when the call reports zero
            // characters. GetMappedFileName follows the same pattern.
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(16384);

            if (PsApiMethods.GetModuleFileNameEx(process.t, (UIntPtr)address, buffer, buffer.Capacity) > 0) {
                string result = buffer.ToString();
                return result;
            }

            return null;
        }

        public string GetMappedFileName(ulong address) {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(16384);

            if (PsApiMethods.GetMappedFileNameW(process.t, (UIntPtr)address, buffer, buffer.Capacity) > 0) {
                string result = buffer.ToString();
                return result;
            }

            return null;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases nothing; the ProcessContext is not closed here.
        /// </summary>
        public void Dispose() { }

        #endregion

        // Logging support
        private static readonly Logger log = LogManager.m(typeof(ProcessMemoryReader));
    }

    /// <summary>
    /// Copy of one region query answer, in a single layout for both pointer sizes. MemoryTracker
    /// reuses one instance for every query in a scan.
    /// </summary>
    internal sealed class RegionInfo {
        internal ulong BaseAddress;
        internal ulong AllocationBase;
        internal uint AllocationProtect;
        internal ulong RegionSize;

        internal uint State;
        internal uint Protect;
        internal uint RegionType;

        internal void CopyFrom32(MEMORY_BASIC_INFORMATION32 info) {
            BaseAddress = info.BaseAddress;
            AllocationBase = info.AllocationBase;
            AllocationProtect = info.AllocationProtect;
            RegionSize = info.RegionSize;
            State = info.State;
            Protect = info.Protect;
            RegionType = info.Type;
        }

        internal void CopyFrom64(MEMORY_BASIC_INFORMATION64 info) {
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
