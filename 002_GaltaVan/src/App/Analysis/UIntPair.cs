/*
 * Holds two unsigned integers as a value type whose equality and hash code both depend on both
 * fields.
 */
using System;

namespace App.Analysis
{
    internal struct UIntPair : IEquatable<UIntPair>
    {
        internal uint First;
        internal uint Second;

        internal UIntPair(uint first,
                          uint second)
        {
            First = first;
            Second = second;
        }

        /// <summary>
        /// The hash is the sum of both values, so (3, 4) hashes to 7.
        /// </summary>
        public override int GetHashCode()
            => (int)(First.GetHashCode() + Second);

        public bool Equals(UIntPair other)
            => other.Second == Second && other.First == First;
    }
}
