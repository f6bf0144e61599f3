using System;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Window handles travel between the processes as 32-bit values (only the low 32 bits of a
    /// window handle are significant, also in 64-bit processes), sign-extended back to a handle.
    /// </summary>
    internal static class OutOfProcParameter
    {
        internal static int NarrowSigned(IntPtr value)
        {
            return unchecked((int)value.ToInt64());
        }

        internal static IntPtr WidenSigned(int value)
        {
            return new IntPtr(value);
        }
    }
}
