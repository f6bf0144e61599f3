/*
 * Keeps a set of profiled instances by id, switching from a small dictionary to a larger one and
 * then to a BitArray as it grows. The constructor captures the session's context, sync root, id
 * map and current epoch, and derives the BitArray threshold from the id map's count. In BitArray
 * mode, ids are turned into indexes through the id map, and the context's epoch is checked against
 * the captured one first. The bulk methods take the context lock themselves and call AddId or
 * RemoveId, which do no locking. TryAdd, Remove and Contains lock the sync root only around the
 * index lookup. In BitArray mode, Count comes from a separate counter.
 */
using System;
using System.Collections.Generic;

namespace App.Analysis
{
    /// <summary>
    /// Membership is decided by GetId(), not by object reference, so two ProfiledInstance objects
    /// with the same id count as one element.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class InstanceSet : ICollection<ProfiledInstance>, IDisposable
    {
        // -------------------- Methods --------------------

        internal InstanceSet(SyncSession session)
        {
            // Every set starts in small-dictionary mode; largeSet and bitSet stay null until an
            // add promotes the set.
            this.smallSet = new Dictionary<uint, bool>();
            this.context = session.GetContext();
            this.syncRoot = context.GetSyncRoot();

            // The epoch, the id map and the threshold are read together under the context lock, so
            // the threshold matches the same map that later index lookups use.
            context.EnterLock();
            try
            {
                this.epoch = context.GetEpoch();
                this.idMap = session.GetIdMap();
                // For example, an id map of 2,000,000 entries gives 2,000,000 * 0.005 = 10000,
                // while 100,000 entries gives 500, which the floor raises to 5000.
                bitArrayThreshold = Math.Max(MinBitArrayThreshold, (int)(idMap.GetCount() * BitArrayThresholdRatio));
            }
            finally
            {
                context.ExitLock();
            }
        }

        /// <summary>
        /// Dispose does nothing; the set remains usable after it is called.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The context lock is held for the whole batch, and each id goes through AddId, which
        /// takes no lock of its own.
        /// </summary>
        public void AddRange(IEnumerable<ProfiledInstance> set)
        {
            context.EnterLock(epoch);
            try
            {
                foreach (var inst in set)
                {
                    AddId(inst.GetId());
                }
            }
            finally
            {
                context.ExitLock();
            }
        }

        /// <summary>
        /// RemoveId's result is discarded, so ids that are not in the set are passed over without
        /// effect.
        /// </summary>
        public void RemoveRange(IEnumerable<ProfiledInstance> set)
        {
            context.EnterLock(epoch);
            try
            {
                foreach (ProfiledInstance inst in set)
                {
                    RemoveId(inst.GetId());
                }
            }
            finally
            {
                context.ExitLock();
            }
        }

        /// <summary>
        /// Keeps only the elements that also appear in set, by one of two matching paths chosen by
        /// the argument's type.
        /// </summary>
        public void IntersectWith(IEnumerable<ProfiledInstance> set)
        {
            context.EnterLock(epoch);
            try
            {
                // An InstanceSet argument is matched by id through ContainsId; any other sequence
                // is matched by ProfiledInstance equality through a dictionary.
                InstanceSet instanceSet = set as InstanceSet;

                // Removals are collected first and applied after the loop, so this set's storage
                // is not changed while its own enumerator is running over it.
                List<ProfiledInstance> removeSet = new List<ProfiledInstance>();
                if (instanceSet == null)
                {
                    // The supplied set isn't an InstanceSet, so create an object set of its contents
                    var objSet = new Dictionary<ProfiledInstance, bool>();
                    foreach (var inst in set)
                    {
                        // The dictionary serves as a hash set, so duplicates in the argument
                        // collapse into one key.
                        objSet[inst] = true;
                    }

                    // Store the extra objects in a list, and remove them after enumerating this set
                    foreach (var inst in this)
                    {
                        if (!objSet.ContainsKey(inst))
                        {
                            removeSet.Add(inst);
                        }
                    }
                }
                else
                {
                    {
                        // The other set's captured epoch is checked against the context before its
                        // ids are tested here.
                        context.CheckEpoch(instanceSet.epoch);

                        foreach (var inst in this)
                        {
                            if (!instanceSet.ContainsId(inst.GetId()))
                            {
                                removeSet.Add(inst);
                            }
                        }
                    }
                }

                // Applying the collected removals afterwards is safe because nothing is
                // enumerating this set's storage any more.
                foreach (var inst in removeSet)
                {
                    RemoveId(inst.GetId());
                }
            }
            finally
            {
                context.ExitLock();
            }
        }

        /// <summary>
        /// Adds the specified instance to a set and returns true, if it wasn't already present.
        /// Returns false, if the instance was already present in the set.
        /// </summary>
        public bool TryAdd(ProfiledInstance inst)
        {
            // Promotion runs before the membership test, so a call that finds its id already
            // present can still trigger a switch of representation.
            uint idNum = inst.GetId();

            if (bitSet == null)
            {
                if (largeSet == null)
                {
                    // Example: when smallSet already holds 16 ids, the next call copies them into
                    // a dictionary with capacity 32, clears smallSet, and adds the new id to the
                    // large dictionary.
                    if (smallSet.Count >= MaxSmallSetCount)
                    {
                        // We have reached the max number of instances for the small set,
                        // so switch to a larger dictionary
                        largeSet = new Dictionary<uint, bool>(LargeSetCapacity);
                        foreach (uint key in smallSet.Keys)
                        {
                            largeSet.Add(key, true);
                        }
                        smallSet.Clear();
                    }
                }
                else
                {
                    // A larger dictionary already exists
                    int parentCount = largeSet.Count;
                    // With the minimum threshold of 5000, the call that finds 5000 entries in
                    // largeSet converts them to bits and then sets its own bit, giving bitCount
                    // 5001 if the id is new.
                    if (parentCount >= bitArrayThreshold)
                    {
                        // We have reached the limit for switching to a BitArray-based set,
                        // so create a new BitArray-based set.
                        context.EnterLock(epoch);
                        try
                        {
                            // Create new BitArray and transfer instances from dictionary
                            bitSet = new System.Collections.BitArray(idMap.GetMaxIndex() + 1);
                            // The BitArray is sized GetMaxIndex() + 1 so that the largest index
                            // can be addressed. Index 0 is treated as invalid, so any id that maps
                            // to 0 stops the promotion.
                            foreach (uint instId in largeSet.Keys)
                            {
                                int instIndex = idMap.GetIndex(instId);
                                if (instIndex == 0)
                                {
                                    throw new InvalidOperationException(
                                        "InstanceSet contains invalid id");
                                }
                                bitSet[instIndex] = true;
                            }
                        }
                        finally
                        {
                            context.ExitLock();
                        }

                        // Clear dictionary
                        largeSet = null;
                        // BitArray has no population count, so bitCount takes over from the
                        // dictionary count, and each later add or remove adjusts it by one.
                        bitCount = parentCount;
                    }
                }
            }

            if (bitSet != null)
            {
                int instId;
                // Only the epoch check and the id-to-index conversion run under syncRoot; the bit
                // read and write that follow are outside the lock.
                lock (syncRoot)
                {
                    context.CheckEpoch(epoch);
                    instId = idMap.GetIndex(idNum); // Use epoch number when converting id
                }

                // Index 0 never names a real element, so an id that maps to it is rejected instead
                // of setting bit 0.
                if (instId == 0)
                {
                    throw new ArgumentException("Invalid instance id");
                }

                // When the bit is already set, the method returns false and bitCount is not
                // changed.
                if (bitSet[instId] == false)
                {
                    bitSet[instId] = true;
                    bitCount++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Bit set is null, so we are using set class based on Dictionary
                if (largeSet != null)
                {
                    if (!largeSet.ContainsKey(idNum))
                    {
                        largeSet.Add(idNum, true);
                        return true;
                    }
                }
                else
                {
                    if (!smallSet.ContainsKey(idNum))
                    {
                        smallSet.Add(idNum, true);
                        return true;
                    }
                }

                // This is reached only when the id already exists in whichever dictionary is
                // active.
                return false;
            }
        }

        /// <summary>
        /// Removing never demotes the representation; a set in BitArray mode stays there even when
        /// emptied, until Clear is called.
        /// </summary>
        public bool Remove(ProfiledInstance inst)
        {
            uint idNum = inst.GetId();

            if (bitSet != null)
            {
                int idIntern;
                lock (syncRoot)
                {
                    context.CheckEpoch(epoch);
                    idIntern = idMap.GetIndex(idNum); // Use epoch number when converting id
                }

                // An id that maps to index 0 is treated as absent and returns false without
                // touching bitCount.
                if (idIntern != 0 && bitSet[idIntern] == true)
                {
                    bitCount--;
                    bitSet[idIntern] = false;
                    return true;
                }

                return false;
            }
            else
            {
                if (largeSet != null)
                {
                    return largeSet.Remove(idNum);
                }

                return smallSet.Remove(idNum);
            }
        }

        /// <summary>
        /// Takes no lock and checks no epoch itself; IntersectWith calls it while holding the
        /// context lock.
        /// </summary>
        internal bool ContainsId(uint idNum)
        {
            if (bitSet != null)
            {
                int instIndex = idMap.GetIndex(idNum);
                return bitSet[instIndex];
            }
            else
            {
                if (largeSet == null)
                {
                    return smallSet.ContainsKey(idNum);
                }

                return largeSet.ContainsKey(idNum);
            }
        }

        /// <summary>
        /// Performs the same lookup as ContainsId, using the instance's id.
        /// </summary>
        internal bool ContainsInstance(ProfiledInstance inst)
        {
            uint idNum = inst.GetId();

            if (bitSet != null)
            {
                var instIndex = idMap.GetIndex(idNum);
                return bitSet[instIndex];
            }
            else
            {
                if (largeSet == null)
                {
                    return smallSet.ContainsKey(idNum);
                }

                return largeSet.ContainsKey(idNum);
            }
        }

        /// <summary>
        /// Unlike ContainsId, this public check takes syncRoot and verifies the epoch before
        /// mapping the id to a bit index.
        /// </summary>
        public bool Contains(ProfiledInstance inst)
        {
            uint idNum = inst.GetId();
            if (bitSet != null)
            {
                int instIndex;
                lock (syncRoot)
                {
                    context.CheckEpoch(epoch);
                    instIndex = idMap.GetIndex(idNum); // Use epoch number when converting id
                }

                return bitSet[instIndex];
            }
            else
            {
                if (largeSet == null)
                {
                    return smallSet.ContainsKey(idNum);
                }

                return largeSet.ContainsKey(idNum);
            }
        }

        /// <summary>
        /// Returns the set to small-dictionary mode, while the threshold, epoch and id map captured
        /// at construction are kept.
        /// </summary>
        public void Clear()
        {
            bitSet = null;
            smallSet.Clear();
            largeSet = null;
            bitCount = 0;
        }

        /// <summary>
        /// Uses the same promotion and insert steps as TryAdd but takes no locks; AddRange calls it
        /// while already holding the context lock.
        /// </summary>
        internal bool AddId(uint idNum)
        {
            if (bitSet == null)
            {
                if (largeSet == null)
                {
                    if (smallSet.Count >= MaxSmallSetCount)
                    {
                        // We have reached the max number of instances for the small set,
                        // so switch to a larger dictionary
                        largeSet = new Dictionary<uint, bool>(LargeSetCapacity);

                        foreach (uint key in smallSet.Keys)
                        {
                            largeSet.Add(key, true);
                        }

                        smallSet.Clear();
                    }
                }
                else
                {
                    // A larger dictionary already exists
                    int parentCount = largeSet.Count;
                    if (parentCount >= bitArrayThreshold)
                    {
                        // We have reached the limit for switching to a BitArray-based set,
                        // so create a new BitArray-based set.
                        // Create new BitArray and transfer instances from dictionary
                        bitSet = new System.Collections.BitArray(idMap.GetMaxIndex() + 1);
                        foreach (uint instId in largeSet.Keys)
                        {
                            int instIndex = idMap.GetIndex(instId);
                            if (instIndex == 0)
                            {
                                throw new InvalidOperationException(
                                    "InstanceSet contains invalid id");
                            }
                            bitSet[instIndex] = true;
                        }

                        // Clear dictionary
                        largeSet = null;
                        bitCount = parentCount;
                    }
                }
            }

            if (bitSet != null)
            {
                int instId = idMap.GetIndex(idNum);
                if (instId == 0)
                {
                    throw new ArgumentException("Invalid instance id");
                }

                if (bitSet[instId] == false)
                {
                    bitSet[instId] = true;
                    bitCount++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Bit set is null, so we are using set class based on Dictionary
                if (largeSet != null)
                {
                    if (!largeSet.ContainsKey(idNum))
                    {
                        largeSet.Add(idNum, true);
                        return true;
                    }
                }
                else
                {
                    if (!smallSet.ContainsKey(idNum))
                    {
                        smallSet.Add(idNum, true);
                        return true;
                    }
                }

                return false;
            }
        }

        internal bool AddInstance(ProfiledInstance inst)
        {
            return AddId(inst.GetId());
        }

        /// <summary>
        /// Mirrors Remove without syncRoot or an epoch check; RemoveRange and IntersectWith call it
        /// under the context lock.
        /// </summary>
        internal bool RemoveId(uint idNum)
        {
            if (bitSet != null)
            {
                int idIntern = idMap.GetIndex(idNum);
                if (idIntern != 0 && bitSet[idIntern] == true)
                {
                    bitCount--;
                    bitSet[idIntern] = false;
                    return true;
                }

                return false;
            }
            else
            {
                if (largeSet != null)
                {
                    return largeSet.Remove(idNum);
                }

                return smallSet.Remove(idNum);
            }
        }

        /// <summary>
        /// TryAdd's result is dropped, so adding a duplicate through ICollection is silently a
        /// no-op.
        /// </summary>
        void System.Collections.Generic.ICollection<ProfiledInstance>.Add(ProfiledInstance inst)
        {
            TryAdd(inst);
        }

        /// <summary>
        /// Writes elements in enumeration order starting at arrayIndex; an array that is too short
        /// fails on the array write itself.
        /// </summary>
        public void CopyTo(ProfiledInstance[] destArray, int arrayIndex)
        {
            int j = arrayIndex;
            foreach (var inst in this)
            {
                destArray[j++] = inst;
            }
        }

        public System.Collections.Generic.IEnumerator<ProfiledInstance> GetEnumerator()
        {
            if (bitSet == null)
            {
                if (largeSet == null)
                {
                    foreach (uint key in smallSet.Keys)
                    {
                        // Dictionary mode builds a new ProfiledInstance from each stored key,
                        // whereas BitArray mode yields the instances the id map returns.
                        yield return new ProfiledInstance(key);
                    }
                }
                else
                {
                    foreach (uint key in largeSet.Keys)
                    {
                        yield return new ProfiledInstance(key);
                    }
                }
            }
            else
            {
                // Because the lock sits in an iterator with try/finally, it is held from the first
                // MoveNext until enumeration ends or the enumerator is disposed.
                context.EnterLock();
                try
                {
                    foreach (var inst in idMap.GetInstances())
                    {
                        // The epoch is rechecked on every element, so an epoch change during
                        // enumeration is caught at the next step.
                        context.CheckEpoch(epoch);
                        var instIndex = idMap.FindIndex(inst.GetId());
                        if (bitSet[instIndex] == true)
                        {
                            yield return inst;
                        }
                    }
                }
                finally
                {
                    context.ExitLock();
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the number of items in this set
        /// </summary>
        public int Count
        {
            // In BitArray mode the count comes from bitCount rather than the BitArray, since its
            // length reflects the id map size, not the membership.
            get
            {
                if (bitSet != null)
                {
                    return bitCount;
                }
                if (largeSet == null)
                {
                    return smallSet.Count;
                }
                return largeSet.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        // -------------------- Private Members --------------------

        private const int MaxSmallSetCount = 16;
        /// <summary>
        /// This is the initial capacity of the dictionary created when the small set reaches 16
        /// entries.
        /// </summary>
        private const int LargeSetCapacity = 32;
        /// <summary>
        /// This is the floor for the promotion threshold, so small id maps never switch to a
        /// BitArray below 5000 entries.
        /// </summary>
        private const int MinBitArrayThreshold = 5000;
        /// <summary>
        /// The share of the id map's count used as the promotion threshold when that share exceeds
        /// the floor.
        /// </summary>
        private const double BitArrayThresholdRatio = 0.005;

        /// <summary>
        /// The bit-based array maintaining the set. If null, the set is maintained
        /// using a dictionary.
        /// </summary>
        private System.Collections.BitArray bitSet;

        /// <summary>
        /// This dictionary is never null; it is emptied rather than replaced when the set is
        /// promoted or cleared.
        /// </summary>
        private Dictionary<uint, bool> smallSet;

        /// <summary>
        /// Once we promote to using a bit array, we have to track how many elements were promoted
        /// (e.g. if a bit set had 300 elements, we know the set had to have at least 300 elements).
        /// </summary>
        private int bitCount;

        /// <summary>
        /// Non-null only while the set is in large-dictionary mode; set back to null on promotion
        /// to BitArray and on Clear.
        /// </summary>
        private Dictionary<uint, bool> largeSet;

        /// <summary>
        /// This is computed once in the constructor, so later growth of the id map does not change
        /// it.
        /// </summary>
        private readonly int bitArrayThreshold;

        private readonly AnalysisContext context;
        private readonly object syncRoot;
        private readonly InstanceIdMap idMap;
        /// <summary>
        /// The epoch is captured at construction and compared with the context's epoch before
        /// BitArray-mode lookups and in IntersectWith.
        /// </summary>
        private readonly int epoch;
    }
}
