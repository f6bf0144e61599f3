using System;

namespace Caching.Storage
{
    /// <summary>
    ///     Token identifying a type.
    /// </summary>
    public struct TypeToken : IEquatable<TypeToken>, IComparable<TypeToken>
    {
        /// <summary>The high bit of the token value.</summary>
        private const uint ExternalBit = 0x80000000;

        /// <summary>
        /// The high bit takes part in equality, ordering and hashing like every other bit.
        /// </summary>
        private uint value;

        internal TypeToken(uint token) { this.value = token; }

        internal uint GetValue() { return this.value; }

        /// <summary>
        ///     Determines whether the specified instances are considered equal.
        /// </summary>
        /// <param name="x">The first instance.</param>
        /// <param name="y">The second instance.</param>
        /// <returns>
        ///     <see langword="true" /> if <paramref name="x" /> is considered the same as <paramref name="y" />;
        ///     otherwise, <see langword="false" />.
        /// </returns>
        public static bool operator ==(TypeToken x, TypeToken y) { return x.value == y.value; }

        /// <summary>
        ///     Determines whether the specified instances are not considered equal.
        /// </summary>
        /// <param name="x">The first instance.</param>
        /// <param name="y">The second instance.</param>
        /// <returns>
        ///     <see langword="true" /> if <paramref name="x" /> is not considered the same as <paramref name="y" />;
        ///     otherwise, <see langword="false" />.
        /// </returns>
        public static bool operator !=(TypeToken x, TypeToken y) { return x.value != y.value; }

        /// <summary>
        ///     Determines whether this instance and another specified object have the same value.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>
        ///     <see langword="true" /> if the value is the same as this instance; otherwise, <see langword="false" /> .
        /// </returns>
        public override bool Equals(object obj) { return obj is TypeToken && ((TypeToken)obj).value == this.value; }

        /// <summary>Returns the hash code for this instance.</summary>
        /// <returns>
        ///     A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode() { return (int)value; }

        /// <summary>
        ///     Determines whether this instance and another specified instance have the same value.
        /// </summary>
        /// <param name="other">The token to compare.</param>
        /// <returns>
        ///     <see langword="true" /> if the <paramref name="other" /> parameter  has the same value as this instance;
        ///     otherwise, <see langword="false" />.
        /// </returns>
        public bool Equals(TypeToken other) { return this.value == other.value; }

        /// <summary>
        ///     Returns a copy of the current instance with the high bit set.
        /// </summary>
        /// <returns>
        ///     A new <see cref="TypeToken" /> value, equal to the current instance, but with the high bit set.
        /// </returns>
        internal TypeToken WithHighBit() { return new TypeToken(this.value | TypeToken.ExternalBit); }

        /// <summary>
        ///     Compares the current instance with another object of the same type and returns an integer that indicates
        ///     whether the current instance precedes, follows, or occurs in the same position in the sort order as the other
        ///     object.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>
        ///     A signed integer that indicates the relative order of this instance and <paramref name="other" />.
        /// </returns>
        public int CompareTo(TypeToken other) { return this.value.CompareTo(other.value); }


        /// <summary>Represents an empty token.</summary>
        internal static readonly TypeToken Empty;
    }
}
