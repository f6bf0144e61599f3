/*
 * Stores distinct instance ids in one of three forms: a small dictionary of at most 16 ids, a
 * larger dictionary until the threshold set in the constructor, then a bit array indexed through
 * idMap. Each add checks the tier before inserting and can only move the set upward; removes never
 * move it down, and only Clear returns it to the small dictionary. The public Contains, TryAdd and
 * Remove call storageSession.d(version) and idMap.ID under syncLock. The internal uint methods
 * skip both; AddRange, RemoveRange and RetainOnly call them inside a storageSession.s(version)/G
 * pair.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
namespace Metadata {
    /// <summary>
    /// A set of distinct instances that is kept in dictionaries while small and
    /// in a bit array once it grows large.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class HybridInstanceSet : System.Collections.Generic.ICollection<InstanceId>, System.Collections.Generic.IEnumerable<InstanceId>, System.Collections.IEnumerable, System.IDisposable {
        /// <summary>
        /// Reads version, idMap and threshold between storageSession.h() and G(); G sits in
        /// finally, so it still runs when j, Np or hj throws.
        /// </summary>
        internal HybridInstanceSet(FilterComparison store) {
            smallSet = new System.Collections.Generic.Dictionary<uint, bool>();
            storageSession = store.Gy();
            syncLock = storageSession.d();
            storageSession.h();
            try {
                version = storageSession.j();
                idMap = store.Np();
                // The threshold is 0.5% of idMap.hj() with a floor of 5000: a value of 2,000,000
                // gives 10,000, while 400,000 gives 2,000, so 5000 is used.
                threshold = System.Math.Max(5000, (int)(idMap.hj() * 0.005));
            } finally {
                storageSession.G();
            }
        }

        #region IDisposable Members

        public void Dispose() {
        }

        #endregion

        #region Set operations

        /// <summary>
        /// One s(version)/G pair wraps the whole loop, and the set may change tier partway through
        /// it; if AddId throws, the ids added before that point stay added and G still runs.
        /// </summary>
        public void AddRange(System.Collections.Generic.IEnumerable<InstanceId> instances) {
            storageSession.s(version);
            try {
                foreach (InstanceId instance in instances) {
                    this.AddId(instance.C());
                }
            } finally {
                storageSession.G();
            }
        }
        /// <summary>
        /// Ids not in the set make RemoveId return false and are skipped, and the set never drops
        /// to a smaller tier here.
        /// </summary>
        public void RemoveRange(System.Collections.Generic.IEnumerable<InstanceId> instances) {
            storageSession.s(version);
            try {
                foreach (InstanceId instance in instances) {
                    RemoveId(instance.C());
                }
            } finally {
                storageSession.G();
            }
        }

        /// <summary>
        /// Removes instances in "this" instance set that are not present in
        /// the specified instance set.
        /// </summary>
        public void RetainOnly(System.Collections.Generic.IEnumerable<InstanceId> instances) {
            storageSession.s(version);
            try {
                HybridInstanceSet other = instances as HybridInstanceSet;
                // Ids to drop are collected first and removed only after the loop ends, because
                // removing keys from the active dictionary while enumerating it makes the
                // Dictionary enumerator throw.
                System.Collections.Generic.List<InstanceId> toRemove = new System.Collections.Generic.List<InstanceId>();
                if (other == null) {
                    // Any other sequence is copied into a dictionary so each check is a hash
                    // lookup, and duplicates just overwrite a key: for this = {1,2,3} and
                    // instances = [2,2,5], retained is {2,5} and ids 1 and 3 are removed.
                    System.Collections.Generic.Dictionary<InstanceId, bool> retained = new System.Collections.Generic.Dictionary<InstanceId, bool>();
                    foreach (InstanceId instance in instances) {
                        retained[instance] = true;
                    }
                    foreach (InstanceId instance in this) {
                        if (!retained.ContainsKey(instance)) {
                            toRemove.Add(instance);
                        }
                    }
                } else {
                    // For another HybridInstanceSet its own ContainsId is used directly, after
                    // storageSession.d is called with that set's version.
                    storageSession.d(other.version);
                    foreach (InstanceId instance in this) {
                        if (!other.ContainsId(instance.C())) {
                            toRemove.Add(instance);
                        }
                    }
                }
                foreach (InstanceId instance in toRemove) {
                    RemoveId(instance.C());
                }
            } finally {
                storageSession.G();
            }
        }

        #endregion

        #region IDictionary Members 

        /// <summary>
        /// Returns true if successful.  Returns false if the instance
        /// already exsits.
        /// </summary>
        public bool TryAdd(InstanceId instance) {
            uint id = instance.C();
            if (bits == null) {
                if (mediumSet == null) {
                    // The tier check runs before the insert, even when id is already present: with
                    // 16 ids in smallSet, the 17th add copies all 16 into a new mediumSet and then
                    // inserts there.
                    if (smallSet.Count >= 16) {
                        mediumSet = new System.Collections.Generic.Dictionary<uint, bool>(32);
                        foreach (uint key in smallSet.Keys) {
                            mediumSet.Add(key, true);
                        }
                        smallSet.Clear();
                    }
                } else {
                    int mediumCount = mediumSet.Count;
                    // Conversion happens on the add after mediumSet reaches threshold: with
                    // threshold 5000, the 5001st add builds bits from the 5000 keys, sets count to
                    // 5000, then sets the new bit so count becomes 5001.
                    if (mediumCount >= threshold) {
                        storageSession.s(version);
                        try {
                            // The array has idMap.hc() + 1 bits; position 0 is treated as invalid,
                            // and no add ever sets it.
                            bits = new System.Collections.BitArray(idMap.hc() + 1);
                            foreach (uint key in mediumSet.Keys) {
                                int index = idMap.ID(key);
                                if (index == 0) {
                                    throw new System.InvalidOperationException("InstanceSet contains invalid id");
                                }
                                bits[index] = true;
                            }
                        } finally {
                            storageSession.G();
                        }
                        mediumSet = null;
                        count = mediumCount;
                    }
                }
            }
            if (bits != null) {
                int position;
                // Only the position lookup runs under syncLock, after storageSession.d(version);
                // the bit itself is read and written outside the lock.
                lock (syncLock) {
                    storageSession.d(version);
                    position = idMap.ID(id);
                }
                if (position == 0) {
                    throw new System.ArgumentException("Invalid instance id");
                }
                if (!bits[position]) {
                    bits[position] = true;
                    // count rises only when the bit was clear, so it always equals the number of
                    // set bits.
                    count++;
                    return true;
                }
                return false;
            }
            if (mediumSet != null) {
                if (!mediumSet.ContainsKey(id)) {
                    mediumSet.Add(id, true);
                    return true;
                }
                return false;
            }
            if (!smallSet.ContainsKey(id)) {
                smallSet.Add(id, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if successful.  Returns false if the instance
        /// doesn't exsits.
        /// </summary>
        public bool Remove(InstanceId instance) {
            uint id = instance.C();
            if (bits != null) {
                int position;
                lock (syncLock) {
                    storageSession.d(version);
                    position = idMap.ID(id);
                }
                // Position 0 makes this return false instead of throwing as TryAdd does, and count
                // falls only when a set bit is cleared.
                if (position != 0 && bits[position]) {
                    count--;
                    bits[position] = false;
                    return true;
                }
                return false;
            }
            // In the dictionary tiers removal never moves the set back to a smaller tier.
            if (mediumSet != null) {
                return mediumSet.Remove(id);
            }
            return smallSet.Remove(id);
        }
        /// <summary>
        /// Unlike Contains, this and ContainsFast take no lock and make no storageSession call;
        /// RetainOnly calls ContainsId on another set inside its own s(version)/G pair.
        /// </summary>
        internal bool ContainsId(uint id) {
            if (bits != null) {
                int position = idMap.ID(id);
                return bits[position];
            }
            if (mediumSet == null) {
                return smallSet.ContainsKey(id);
            }
            return mediumSet.ContainsKey(id);
        }
        internal bool ContainsFast(InstanceId instance) {
            uint id = instance.C();
            if (bits != null) {
                int position = idMap.ID(id);
                return bits[position];
            }
            if (mediumSet == null) {
                return smallSet.ContainsKey(id);
            }
            return mediumSet.ContainsKey(id);
        }
        public bool Contains(InstanceId instance) {
            uint id = instance.C();
            if (bits != null) {
                int position;
                lock (syncLock) {
                    storageSession.d(version);
                    position = idMap.ID(id);
                }
                // An id that maps to position 0 reads bits[0], which no add sets, so the result is
                // false.
                return bits[position];
            }
            if (mediumSet == null) {
                return smallSet.ContainsKey(id);
            }
            return mediumSet.ContainsKey(id);
        }
        /// <summary>
        /// Drops the bit array and mediumSet and empties smallSet, so the next add starts in the
        /// smallest tier with count at zero.
        /// </summary>
        public void Clear() {
            bits = null;
            smallSet.Clear();
            mediumSet = null;
            count = 0;
        }
        /// <summary>
        /// Follows the same tier logic as TryAdd for a raw uint id, but it takes no syncLock and
        /// makes no storageSession call, not even around the bit-array conversion; AddRange and
        /// AddInstance call it.
        /// </summary>
        internal bool AddId(uint id) {
            if (bits == null) {
                if (mediumSet == null) {
                    if (smallSet.Count >= 16) {
                        mediumSet = new System.Collections.Generic.Dictionary<uint, bool>(32);
                        foreach (uint key in smallSet.Keys) {
                            mediumSet.Add(key, true);
                        }
                        smallSet.Clear();
                    }
                } else {
                    int mediumCount = mediumSet.Count;
                    if (mediumCount >= threshold) {
                        bits = new System.Collections.BitArray(idMap.hc() + 1);
                        foreach (uint key in mediumSet.Keys) {
                            int index = idMap.ID(key);
                            if (index == 0) {
                                throw new System.InvalidOperationException("InstanceSet contains invalid id");
                            }
                            bits[index] = true;
                        }
                        mediumSet = null;
                        count = mediumCount;
                    }
                }
            }
            if (bits != null) {
                int position = idMap.ID(id);
                if (position == 0) {
                    throw new System.ArgumentException("Invalid instance id");
                }
                if (!bits[position]) {
                    bits[position] = true;
                    count++;
                    return true;
                }
                return false;
            }
            if (mediumSet != null) {
                if (!mediumSet.ContainsKey(id)) {
                    mediumSet.Add(id, true);
                    return true;
                }
                return false;
            }
            if (!smallSet.ContainsKey(id)) {
                smallSet.Add(id, true);
                return true;
            }
            return false;
        }
        internal bool AddInstance(InstanceId instance) {
            return this.AddId(instance.C());
        }
        internal bool RemoveId(uint id) {
            if (bits != null) {
                int position = idMap.ID(id);
                if (position != 0 && bits[position]) {
                    count--;
                    bits[position] = false;
                    return true;
                }
                return false;
            }
            if (mediumSet != null) {
                return mediumSet.Remove(id);
            }
            return smallSet.Remove(id);
        }
        /// <summary>
        /// In bit-array mode count is kept up to date by the add and remove methods, so no bits are
        /// scanned; otherwise the count comes from the active dictionary.
        /// </summary>
        public int Count {
            get {
                if (bits != null) {
                    return count;
                }
                if (mediumSet == null) {
                    return smallSet.Count;
                }
                return mediumSet.Count;
            }
        }

        #endregion

        #region ICollection Members

        /// <summary>
        /// Discards TryAdd's result, so adding an id that is already present is silently ignored.
        /// </summary>
        void System.Collections.Generic.ICollection<InstanceId>.Add(InstanceId instance) {
            TryAdd(instance);
        }
        /// <summary>
        /// Writes in enumeration order starting at arrayIndex, so array needs room for Count
        /// elements from that index.
        /// </summary>
        public void CopyTo(InstanceId[] array, int arrayIndex) {
            int index = arrayIndex;
            foreach (InstanceId instance in this) {
                array[index++] = instance;
            }
        }
        public bool IsReadOnly {
            get {
                return false;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Because this is an iterator, storageSession.h() first runs on the first MoveNext, and G
        /// runs in finally when enumeration ends or foreach disposes the enumerator. In bit-array
        /// mode every id from idMap.hp() is tested, so the cost follows that sequence's length
        /// rather than this set's size.
        /// </summary>
        public System.Collections.Generic.IEnumerator<InstanceId> GetEnumerator() {
            if (bits != null) {
                storageSession.h();
                try {
                    foreach (InstanceId instance in idMap.hp()) {
                        storageSession.d(version);
                        int position = idMap.IM(instance.C());
                        if (bits[position]) {
                            yield return instance;
                        }
                    }
                } finally {
                    storageSession.G();
                }
            } else {
                // Yields the keys of the active dictionary as new InstanceId values in the
                // Dictionary's key order; adding or removing during the loop makes the enumerator
                // throw.
                System.Collections.Generic.Dictionary<uint, bool> ids = mediumSet == null ? smallSet : mediumSet;
                foreach (uint id in ids.Keys) {
                    yield return new InstanceId(id);
                }
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion
    }
}
