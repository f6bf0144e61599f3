/*
 * Wraps a handle value that belongs to another process, given by processHandle, and closes it in
 * that process when the wrapper is released.
 */
namespace App {
    using System;
    using System.Security;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;
    using GaltaVan.WinInterop.Kernel;

    internal class DuplicatedHandle :
        SafeHandleZeroOrMinusOneIsInvalid {
        /// <summary>
        /// No handle is ever set on this shared instance, so it stays invalid and ReleaseHandle,
        /// which needs processHandle, never runs for it.
        /// </summary>
        public static readonly DuplicatedHandle Invalid =
            new DuplicatedHandle();

        private readonly SafeProcessHandle processHandle;

        internal DuplicatedHandle(
            IntPtr handle,
            SafeProcessHandle processHandle)
            : base ( true )
        {
            this.processHandle = processHandle;
            this.SetHandle(handle);
        }

        /// <summary>
        /// Constructor for shared invalid handle.
        /// </summary>
        internal DuplicatedHandle() : base(true) {
        }

        /// <summary>
        /// With no target process and DUPLICATE_CLOSE_SOURCE, DuplicateHandle closes the handle
        /// inside the source process rather than copying it.
        /// </summary>
        protected override bool ReleaseHandle() {
            return UnsafeNativeMethods.DuplicateHandle(
                processHandle.DangerousGetHandle(), this.handle, IntPtr.Zero,
                IntPtr.Zero, 0, false, (uint)DuplicateHandleOptions.DUPLICATE_CLOSE_SOURCE);
        }
    }
}
