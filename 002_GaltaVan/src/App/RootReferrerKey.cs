using System;

using GaltaVan.Profiler.Memory;

namespace App
{
    /// <summary>
    /// Lets tree views group nodes whose root referrers match across snapshots.
    /// </summary>
    struct RootReferrerKey : IEquatable<RootReferrerKey>
    {
        RootReferrer referrer;

        internal RootReferrerKey(RootReferrer parentReferrer)
        {
            this.referrer = parentReferrer;
        }

        public bool Equals(RootReferrerKey other)
        {
            // Equality follows Matches rather than identity, so distinct referrers with equal data
            // form one key.
            return referrer.Matches(other.referrer);
        }

        public override bool Equals(Object obj)
        {
            return (obj is RootReferrerKey) ? Equals((RootReferrerKey)obj) : false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // A key with no referrer hashes to zero.
            if (referrer == null)
            {
                return 0;
            }
            return referrer.GetHashCode();
        }
    }
}
