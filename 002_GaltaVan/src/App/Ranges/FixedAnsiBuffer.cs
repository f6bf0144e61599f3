/*
 * Describes a header of version, identifier and size followed by inline bytes, and exposes those
 * bytes, read from their first byte onward, as an ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Ranges
{
    internal struct FixedAnsiBuffer
    {
        public const int Signature = 1396986706;
        public int Version;
        public Guid Identifier;
        public int Size;
        public FixedBuffer Data;

        public unsafe string AnsiText
        {
            get
            {
                // Pinning keeps the struct from moving while PtrToStringAnsi reads bytes up to the
                // first zero byte.
                fixed (byte* text = &Data.Value)
                {
                    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((System.IntPtr)(void*)text);
                }
            }
        }

        [System.Runtime.CompilerServices.UnsafeValueType]
        [StructLayout(LayoutKind.Sequential, Size = 1)]
        public struct FixedBuffer
        {
            public byte Value;
        }
    }
}
