/*
 * Holds a member token and two unsigned values as one key, compared and hashed by value so it can
 * index dictionaries or sets; the shown code sets the fields only in the constructor.
 */
using App.Analysis;

namespace Metadata
{
    internal struct ObjectKey:System.IEquatable<ObjectKey>
    {
        private MemberToken handle;
        private uint firstValue;
        private uint secondValue;
        internal ObjectKey(MemberToken token,uint first,uint second)
        {
            handle=token;
            firstValue=first;
            secondValue=second;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal MemberToken GetHandle()
        {
            return handle;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal uint GetFirstValue()
        {
            return firstValue;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal uint GetSecondValue()
        {
            return secondValue;
        }
        public override int GetHashCode()
        {
            // The sum is done in 64 bits and then cast to int, keeping only the low 32 bits: hash
            // 0, first 0xFFFFFFFF and second 1 sum to 0x100000000, which becomes 0.
            return (int)(handle.GetHashCode()+(long)((ulong)firstValue)+(long)((ulong)secondValue));
        }
        public override bool Equals(object other)
        {
            return other is ObjectKey&&Equals((ObjectKey)other);
        }
        public bool Equals(ObjectKey other)
        {
            // All three fields must match, the same three that GetHashCode combines.
            return other.handle==handle&&other.firstValue==firstValue&&other.secondValue==secondValue;
        }
    }
}
