/*
 * Value key made of a handle plus generation and revision counts, with equality and hashing over
 * all three parts.
 */
using System;

namespace MemoryProfiler
{
    internal struct CompositeKey : IEquatable<CompositeKey>
    {
        private readonly lli handle;
        private readonly uint generation;
        private readonly uint revision;
        internal CompositeKey(lli handle, uint generation, uint revision)
        {
            this.handle = handle;
            this.generation = generation;
            this.revision = revision;
        }
        internal lli GetHandle()
        {
            return handle;
        }
        internal uint GetGeneration()
        {
            return generation;
        }
        internal uint GetRevision()
        {
            return revision;
        }
        /// <summary>
        /// Adds the three parts in long arithmetic and then truncates to int, so keys with
        /// generation and revision swapped (for example 1 and 2 versus 2 and 1) get the same hash
        /// and only Equals tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(handle.GetHashCode() + generation + revision);
        }
        public override bool Equals(object obj)
        {
            // Null or any object that is not a CompositeKey yields false.
            return obj is CompositeKey && Equals((CompositeKey)obj);
        }
        public bool Equals(CompositeKey other)
        {
            return other.handle == handle && other.generation == generation && other.revision == revision;
        }
    }
}
