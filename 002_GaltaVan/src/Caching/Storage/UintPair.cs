using System;

namespace Caching.Storage
{
    internal struct UintPair : IEquatable<UintPair>
    {
        internal uint first;
        internal uint second;

        internal UintPair(uint elementTypeId, uint typeArgument) { this.first = elementTypeId; this.second = typeArgument; }

        /// <summary>
        /// Adds the two fields; the sum wraps on overflow, and the unchecked cast to int can make
        /// it negative.
        /// </summary>
        public override int GetHashCode() { return (int)(this.first.GetHashCode() + this.second); }

        public bool Equals(UintPair other) { return other.second == this.second && other.first == this.first; }
    }
}
