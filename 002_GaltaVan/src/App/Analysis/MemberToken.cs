/*
 * Wraps a 32-bit unsigned member identifier, so equality, inequality and hashing all compare that
 * single number. Empty is the default value, which TypeDef's reading constructor treats as no
 * reference.
 */
using System;

namespace App.Analysis
{
    public struct MemberToken : IEquatable<MemberToken>
    {
        internal static readonly MemberToken Empty = new MemberToken();

        private UInt32 value;
        
        internal MemberToken(UInt32 id)
        {
            this.value = id;
        }

        internal UInt32 GetValue()
        {
            return this.value;
        }

        public static bool operator ==(MemberToken left, MemberToken right)
        {
            return left.value == right.value;
        }
        public static bool operator !=(MemberToken left, MemberToken right)
        {
            return left.value != right.value;
        }
        public override bool Equals(object obj)
        {
            return obj is MemberToken && ((MemberToken)obj).value == this.value;
        }
        public override int GetHashCode()
        {
            // The unchecked cast keeps the bit pattern, so 4294967295 hashes to -1 instead of
            // overflowing.
            return unchecked((int)value);
        }

        public bool Equals(MemberToken other)
        {
            return this.value == other.value;
        }
    }
}
