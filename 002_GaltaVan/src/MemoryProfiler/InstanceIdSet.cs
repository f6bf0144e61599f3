/*
 * Stores a set of instance ids in one of three forms, growing as it fills. It starts as a small
 * dictionary of up to 16 ids, moves to a larger dictionary, and ends as a BitArray indexed by the
 * number idMap.da gives each id. Only one form is active at a time, chosen by which of bits and
 * hashSet is non-null, and Add, Remove, Contains, Count and enumeration all branch on that test.
 * The public Add, Remove and Contains call into the session around idMap lookups, while AddId and
 * RemoveId do not. The range methods call AddId and RemoveId between a VN call on the session and
 * an A call in a finally block. Clear returns the set to the small form.
 */
#pragma warning disable 1591

using System;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Core;

namespace MemoryProfiler
{
    /// <summary>
    /// Collection of instance ids.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class InstanceIdSet
        : ICollection<InstanceRecord>
        , IDisposable
    {
        /// <summary>
        /// Used while hashSet and bits are both null. Clear empties it, but it is never replaced.
        /// </summary>
        private Dictionary<uint, bool> smallSet;
        /// <summary>
        /// Non-null only in the middle form. It is set to null when the ids move into bits.
        /// </summary>
        private Dictionary<uint, bool> hashSet;
        /// <summary>
        /// Once created, it stays the active form until Clear; removals never move the set back to
        /// a dictionary.
        /// </summary>
        private BitArray bits;
        /// <summary>
        /// Number of set bits, kept by hand because BitArray has no count of set bits. It only has
        /// meaning while bits is non-null.
        /// </summary>
        private int bitCount;
        /// <summary>
        /// Size the middle dictionary must reach before the next add converts it to bits.
        /// </summary>
        private int spillThreshold;
        private SnapshotIndex idMap;

        internal InstanceIdSet(ProfilingSession dbCtxt)
        {
          smallSet=new Dictionary<uint, bool>();
            this.session = dbCtxt.le();
            this.setLock = this.session.AX();

            // The session's n call is paired with A in the finally block, so A runs even if
            // reading the lock token or the index throws.
            this.session.n();
            try {
                this.lockToken=this.session.An();
                this.idMap = dbCtxt.CI();

                // At least 5000, or else 0.5% of idMap.mw(). For an mw() of 2,000,000 that gives
                // 10,000, while for 100,000 the 500 it gives is raised to 5000.
                spillThreshold = Math.Max(5000, (int)(this.idMap.mw()*0.005));
            } finally {
                this.session.A();
            }
        }

        public void Dispose()
        {
        }

        public void AddRange(IEnumerable<InstanceRecord> instances)
        {
            session.VN(lockToken);
            try {
                foreach (InstanceRecord instance in instances) {
                    AddId(instance.y());
                }
            } finally {
                session.A();
            }
        }

        public void RemoveRange(IEnumerable<InstanceRecord> instances)
        {
            session.VN(lockToken);
            try {
                foreach (InstanceRecord instance in instances) {
                    RemoveId(instance.y());
                }
            } finally {
                session.A();
            }
        }

        public void IntersectWith(IEnumerable<InstanceRecord> instances)
        {
            session.VN(lockToken);
            try {

                // Another InstanceIdSet can be tested id by id without building a lookup table.
                InstanceIdSet otherISet=instances as InstanceIdSet;
                if (otherISet==null) {
                    // Any other sequence is first copied into a dictionary, so each membership
                    // test is a hash lookup rather than a scan.
                    Dictionary<InstanceRecord, bool> otherDict=new Dictionary<InstanceRecord, bool>();
                    foreach (InstanceRecord instance in instances) {
                        otherDict[instance]=true;
                    }
                    // Removals are collected first and applied after the loop. Removing from a
                    // dictionary while enumerating it makes the enumerator throw.
                    List<InstanceRecord> instancesToRemove=new List<InstanceRecord>();
                    foreach (InstanceRecord instance in this) {
                        if (!otherDict.ContainsKey(instance)) {
                            instancesToRemove.Add(instance);
                        }
                    }

                    foreach (InstanceRecord instance in instancesToRemove) {
                        RemoveId(instance.y());
                    }
                } else {
                    // The other set's token is passed to VW before the loop, since ContainsId
                    // makes no session calls itself.
                    this.session.VW(otherISet.lockToken);

                    List<InstanceRecord> instancesToRemove=new List<InstanceRecord>();
                    foreach (InstanceRecord instance in this) {
                        if (!otherISet.ContainsId(instance.y())) {
                            instancesToRemove.Add(instance);
                        }
                    }

                    foreach (InstanceRecord instance in instancesToRemove) {
                        this.RemoveId(instance.y());
                    }
                }
            } finally {
                this.session.A();
            }
        }

        public bool Add(InstanceRecord instance)
        {
            uint instanceId=instance.y();
            if (this.bits==null) {
                if (this.hashSet==null) {
                    // Promotion happens before the insert. With 16 ids in smallSet, the 17th add
                    // copies them into a new dictionary and then stores the new id there, giving
                    // 17.
                    if (smallSet.Count>=16) {
                        this.hashSet=new Dictionary<uint, bool>(32);
                        foreach (uint id in smallSet.Keys) {
                            this.hashSet.Add(id, true);
                        }
                        smallSet.Clear();
                    }
                } else {
                    // Check suitability of BitArray
                    int count=this.hashSet.Count;
                    // When the middle dictionary holds spillThreshold ids, for example 5000, this
                    // add first moves them all into a BitArray. It then sets bitCount to 5000
                    // before the new id is added.
                    if (count>=spillThreshold) {
                        this.session.VN(this.lockToken);
                        try {
                            // Sized k()+1 so that an index equal to k() fits. Any da result of 0
                            // is rejected, so slot 0 is never set.
                            this.bits=new BitArray(this.idMap.k() + 1);
                            foreach (uint id in this.hashSet.Keys) {
                                int originalInstLiveId=this.idMap.da(id);
                                // A stored id that da maps to 0 aborts the conversion with
                                // InvalidOperationException.
                                if (originalInstLiveId==0) {
                                    throw new InvalidOperationException("InstanceSet contains invalid id");
                                }
                                this.bits[originalInstLiveId]=true;
                            }
                        } finally {
                            this.session.A();
                        }
                        this.hashSet=null;
                        this.bitCount=count;
                    }
                }
            }

            if (this.bits!=null) {
                int instLiveId;
                // In bit form the lookup runs under setLock after VW with this set's token. AddId
                // makes the same lookup without either.
                lock (this.setLock) {
                    this.session.VW(this.lockToken);
                    instLiveId=this.idMap.da(instanceId);
                }
                // An id that da maps to 0 cannot be stored in bit form and is rejected, although
                // the dictionary forms accept any id.
                if (instLiveId==0) {
                    throw new ArgumentException("Invalid instance id");
                }

                // Returns false for an id already present, as the dictionary branches do. Only a
                // newly set bit raises bitCount.
                if (!this.bits[instLiveId]) {
                    this.bits[instLiveId]=true;
                    this.bitCount++;
                    return true;
                }
                return false;
            } else if (this.hashSet!=null) {
                if (!this.hashSet.ContainsKey(instanceId)) {
                    this.hashSet.Add(instanceId, true);
                    return true;
                }
                return false;
            } else {
                if (!smallSet.ContainsKey(instanceId)) {
                    smallSet.Add(instanceId, true);
                    return true;
                }
                return false;
            }
        }

        public bool Remove(InstanceRecord instance)
        {
            uint instanceId=instance.y();
            if (this.bits!=null) {
                int instLiveId;
                lock (this.setLock) {
                    this.session.VW(this.lockToken);
                    instLiveId=this.idMap.da(instanceId);
                }
                // An unmapped id (0) or a clear bit means the id was not in the set, so nothing
                // changes.
                if (instLiveId!=0 && this.bits[instLiveId]) {
                    this.bitCount--;
                    this.bits[instLiveId]=false;
                    return true;
                }
                return false;
            } else if (hashSet!=null) {
                return hashSet.Remove(instanceId);
            } else {
                return smallSet.Remove(instanceId);
            }
        }

        internal bool ContainsId(uint instanceId)
        {
            if (this.bits!=null) {
                // da's result is used directly. An unmapped id yields 0, and because no add sets
                // slot 0, the answer is false.
                int instLiveId=this.idMap.da(instanceId);
                return this.bits[instLiveId];

            } else if (hashSet==null) {
                return smallSet.ContainsKey(instanceId);
            } else {
                return hashSet.ContainsKey(instanceId);
            }
        }

        /// <summary>
        /// Same as ContainsId but takes the record; it also makes no session or lock calls.
        /// </summary>
        internal bool HasItem(InstanceRecord instance)
        {
            uint instanceId=instance.y();
            if (this.bits!=null) {
                int instLiveId=this.idMap.da(instanceId);
                return this.bits[instLiveId];

            } else if (this.hashSet==null) {
                return smallSet.ContainsKey(instanceId);
            } else {
                return this.hashSet.ContainsKey(instanceId);
            }
        }

        public bool Contains(InstanceRecord instance)
        {
            uint instanceId=instance.y();
            // Unlike HasItem, the bit-form lookup here is made under setLock after VW.
            if (this.bits!=null) {
                int instLiveId;
                lock (this.setLock) {
                    this.session.VW(this.lockToken);
                    instLiveId=this.idMap.da(instanceId);
                }
                return this.bits[instLiveId];
            } else if (hashSet==null) {
                return smallSet.ContainsKey(instanceId);
            } else {
                return hashSet.ContainsKey(instanceId);
            }
        }

        public void Clear()
        {
            // All three forms are dropped back to an empty small dictionary, so later adds start
            // over at the 16-entry threshold.
            this.bits=null;
            smallSet.Clear();
            this.hashSet=null;
            this.bitCount=0;
        }

        /// <summary>
        /// Same growth and insertion as Add, but without setLock or session calls. AddRange calls
        /// it between VN and A.
        /// </summary>
        internal bool AddId(uint instanceId)
        {
            if (this.bits==null) {

                if (this.hashSet==null) {
                    if (smallSet.Count>=16) {
                        this.hashSet=new Dictionary<uint, bool>(32);
                        foreach (uint id in smallSet.Keys) {
                            this.hashSet.Add(id, true);
                        }
                        smallSet.Clear();
                    }
                } else {
                    // Check suitability of BitArray
                    int count=this.hashSet.Count;
                    if (count>=spillThreshold) {
                        this.bits=new BitArray(this.idMap.k() + 1);
                        foreach (uint id in this.hashSet.Keys) {
                            int originalInstLiveId=this.idMap.da(id);
                            if (originalInstLiveId==0) {
                                throw new InvalidOperationException("InstanceSet contains invalid id");
                            }
                            this.bits[originalInstLiveId]=true;
                        }
                        this.hashSet=null;
                        this.bitCount=count;
                    }
                }
            }

            if (this.bits!=null) {
                int instLiveId=this.idMap.da(instanceId);
                if (instLiveId==0) {
                    throw new ArgumentException("Invalid instance id");
                }

                if (!this.bits[instLiveId]) {
                    this.bits[instLiveId]=true;
                    this.bitCount++;
                    return true;
                }
                return false;
            } else if (this.hashSet!=null) {
                if (!this.hashSet.ContainsKey(instanceId)) {
                    this.hashSet.Add(instanceId, true);
                    return true;
                }
                return false;
            } else {
                if (!smallSet.ContainsKey(instanceId)) {
                    smallSet.Add(instanceId, true);
                    return true;
                }
                return false;
            }
        }

        internal bool AddItem(InstanceRecord instance)
        {
            return AddId(instance.y());
        }

        /// <summary>
        /// Same as Remove but without setLock or VW. RemoveRange and IntersectWith call it inside
        /// their VN and A bracket.
        /// </summary>
        internal bool RemoveId(uint instanceId)
        {
            if (this.bits!=null) {
                int instLiveId=this.idMap.da(instanceId);
                if (instLiveId!=0 && this.bits[instLiveId]) {
                    this.bitCount--;
                    this.bits[instLiveId]=false;
                    return true;
                }
                return false;

            } else if (this.hashSet!=null) {
                return this.hashSet.Remove(instanceId);

            } else {
                return smallSet.Remove(instanceId);
            }
        }

        public int Count
        {
            get
            {
                // In bit form the hand-kept bitCount is returned; otherwise the active
                // dictionary's count is.
                if (this.bits!=null) {
                    return this.bitCount;

                } else if (this.hashSet==null) {
                    return smallSet.Count;

                } else {
                    return hashSet.Count;
                }
            }
        }

        /// <summary>
        /// The interface version discards Add's result, so a duplicate add is ignored silently.
        /// </summary>
        void ICollection<InstanceRecord>.Add(InstanceRecord instance)
        {
            Add(instance);
        }

        public void CopyTo(InstanceRecord[] array, int arrayIndex)
        {
            // The array needs Count free slots from arrayIndex, and items land in enumeration
            // order.
            int i=arrayIndex;
            foreach (InstanceRecord instance in this) {
                array[i++]=instance;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<InstanceRecord> GetEnumerator()
        {
            // In bit form the records come from walking all of idMap.mV() in its own order,
            // keeping those whose bit at dB is set. The cost therefore grows with the index rather
            // than with the set, and the n and A pair spans the whole walk.
            if (this.bits!=null) {
                this.session.n();
                try {
                    foreach (InstanceRecord instance in this.idMap.mV()) {
                        this.session.VW(this.lockToken);
                        int instLiveId=this.idMap.dB(instance.y());
                        if (this.bits[instLiveId]) {
                            yield return instance;
                        }
                    }
                } finally {
                    this.session.A();
                }

            } else if (this.hashSet==null) {
                // The dictionary forms yield fresh records built from the stored ids.
                foreach (uint instanceId in this.smallSet.Keys) {
                    yield return new InstanceRecord(instanceId);
                }

            } else {
                foreach (uint instanceId in this.hashSet.Keys) {
                    yield return new InstanceRecord(instanceId);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
