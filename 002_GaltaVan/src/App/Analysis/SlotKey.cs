/*
 * Combines an owner token with two unsigned ids into a value key whose equality and hash use all
 * three fields, so it can key hashed collections.
 */
using System;

namespace App.Analysis
{
    internal struct SlotKey : IEquatable<SlotKey>
    {
        MemberToken owner;
        uint firstId;
        uint secondId;

        internal SlotKey(MemberToken owner, uint firstId, uint secondId)
        {
            this.owner = owner;
            this.firstId = firstId;
            this.secondId = secondId;
        }

        internal MemberToken GetOwner ()
        {
            return owner;
        }

        internal uint GetFirstId ()
        {
            return firstId;
        }

        internal uint GetSecondId ()
        {
            return secondId;
        }

        public override int GetHashCode()
        {
            // Adds the owner hash and both ids as long, then keeps the low 32 bits; swapping the
            // two ids gives the same hash.
            return (int)(owner.GetHashCode() + (long)firstId + (long)secondId);
        }

        public override bool Equals(object obj)
        {
            return obj is SlotKey && Equals((SlotKey)obj);
        }

        public bool Equals(SlotKey obj)
        {
            return obj.owner == owner && obj.firstId == firstId && obj.secondId == secondId;
        }
    }
}
