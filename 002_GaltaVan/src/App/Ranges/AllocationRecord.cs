/*
 * Describes one allocation by its share, memory type, base and extra sizes, an untyped payload and
 * a static flag. Every field is set once in the constructor and only read afterwards, and typed
 * accessors return the payload as a string, unmanaged resource or int.
 */
using GaltaVan.Metadata.Native;
using GaltaVan.Profiler.Memory;

namespace App.Ranges
{
    internal sealed class AllocationRecord
    {
        private MemoryType memoryType;
        private MemoryShare share;
        private ulong baseSize;
        private ulong extraSize;
        private object payload;
        private bool isStatic;

        internal AllocationRecord(MemoryShare share, MemoryType memoryType, ulong baseSize, ulong extraSize, object payload, bool isStatic)
        {
            this.share = share;
            this.memoryType = memoryType;
            this.baseSize = baseSize;
            this.extraSize = extraSize;
            this.payload = payload;
            this.isStatic = isStatic;
        }

        internal MemoryShare Share
        {
            get { return share; }
        }

        internal MemoryType MemoryType
        {
            get { return memoryType; }
        }

        internal ulong BaseSize
        {
            get { return baseSize; }
        }

        internal ulong TotalSize
        {
            // The size is the sum of both parts, for example 10 + 6 gives 16; ulong addition wraps
            // on overflow in an unchecked context.
            get { return baseSize + extraSize; }
        }

        internal ulong ExtraSize
        {
            get { return extraSize; }
        }

        internal object Payload
        {
            get { return payload; }
        }

        internal string PayloadString
        {
            // This returns null when the payload is null or of another type, rather than throwing.
            get { return payload as string; }
        }

        internal UnmanagedResource PayloadResource
        {
            get { return payload as UnmanagedResource; }
        }

        internal int PayloadInt
        {
            get
            {
                // Any non-int payload, including null or a boxed long, yields 0, so a stored zero
                // cannot be told apart from a missing value.
                if (payload is int)
                {
                    return (int)payload;
                }
                return 0;
            }
        }

        internal bool IsStatic
        {
            get { return isStatic; }
        }
    }
}
