/*
 * Wraps a 32-bit unsigned type identifier with value equality, hashing and unsigned ordering, and
 * can mark an id by setting its top bit.
 */
using System;

namespace App.Analysis
{
    /// <summary>
    /// Provides a numeric ID that identifies a type.
    /// </summary>
    public struct TypeToken : IEquatable<TypeToken>, IComparable<TypeToken>
    {
        private const UInt32 HighBit = 0x80000000;

        internal static readonly TypeToken Empty = new TypeToken();

        private UInt32 value;

        internal TypeToken(UInt32 typeId)
        {
            this.value = typeId;
        }

        internal UInt32 GetValue()
        {
            return this.value;
        }
        public static bool operator ==(TypeToken left, TypeToken right)
        {
            return left.value == right.value;
        }
        public static bool operator !=(TypeToken left, TypeToken right)
        {
            return left.value != right.value;
        }
        public override bool Equals(object obj)
        {
            return obj is TypeToken && ((TypeToken)obj).value == this.value;
        }
        public override int GetHashCode()
        {
            return unchecked((int)value);
        }
        public bool Equals(TypeToken other)
        {
            return this.value == other.value;
        }

        /// <summary>
        /// Sets bit 31 without touching the other bits: 5 becomes 0x80000005, and an id that is
        /// already marked keeps the same value.
        /// </summary>
        internal TypeToken WithHighBit()
        {
            return new TypeToken(this.value | HighBit);
        }

        /// <summary>
        /// Compares as unsigned, so any token with the high bit set sorts after every token without
        /// it; for example, 0x80000005 is greater than 7.
        /// </summary>
        public int CompareTo(TypeToken other)
        {
            return this.value.CompareTo(other.value);
        }
    }
}
