/*
 * Maps ProfiledInstance keys to values by the uint id that each key's r() returns, in one of two
 * modes. Sparse mode keeps a Dictionary<uint, TValue> in bnh. Dense mode marks occupied slots in
 * the BitArray O and keeps values in 65536-element pages in bni, at index m.FD(id) minus one. A
 * capacity above the threshold bnk starts in dense mode, and Store switches from sparse to dense
 * once bnh holds bnk entries; only Clear returns to sparse. Single-key lookups call FD under a
 * lock on N after P.t(k).
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Analysis
{
    public sealed partial class IdIndexedDictionary<TValue> : IDictionary<ProfiledInstance, TValue>
    {
        internal IdIndexedDictionary(SyncSession session, int capacity)
        {
            this.P = session.se();
            this.N = this.P.lW();
            // P.KZ() is paired with P.ln() in the finally block, so ln runs even when reading the
            // threshold or allocating storage throws.
            this.P.KZ();
            try
            {
                this.k = this.P.lU();
                this.m = session.lq();
                // The threshold bnk is 30% of m.kQ(), but never below 5000. A kQ of 100000 gives
                // 30000; a kQ of 10000 gives 3000 and so becomes 5000.
                bnk = Math.Max(5000, (int)(this.m.kQ() * 0.3));
                // A capacity above bnk starts in dense mode at once. A negative capacity falls
                // through to a default-sized dictionary, since the Dictionary constructor rejects
                // negative capacities.
                if (capacity > bnk)
                {
                    uint size = this.m.kN();
                    O = new BitArray((int)size);
                    // The page count is size divided by 65536, rounded up: a size of 70000 gives
                    // (70000 + 65535) >> 16 = 2 pages. Each page is allocated only when a value
                    // first lands in it.
                    bni = new TValue[(size + 65535u) >> 16][];
                }
                else if (capacity >= 0)
                {
                    bnh = new Dictionary<uint, TValue>(capacity);
                }
                else
                {
                    bnh = new Dictionary<uint, TValue>();
                }
            }
            finally
            {
                this.P.ln();
            }
        }

        internal IdIndexedDictionary(SyncSession session)
            : this(session, 0)
        {
        }

        internal void Store(uint id, TValue value, bool add)
        {
            // The switch happens on the first Store after bnh reaches bnk entries, before the new
            // value is written. Later removals do not reverse it.
            if (this.O == null && bnh.Count >= bnk)
            {
                this.P.D(this.k);
                try
                {
                    this.O = new BitArray(this.m.kk());
                    uint size = this.m.kN();
                    this.bni = new TValue[(size + 65535u) >> 16][];

                    foreach (KeyValuePair<uint, TValue> pair in this.bnh)
                    {
                        int slot = this.m.FD(pair.Key);
                        int index = slot - 1;
                        this.O[index] = true;
                        TValue[] block = this.bni[index >> 16];
                        if (block == null)
                        {
                            block = new TValue[65536];
                            this.bni[index >> 16] = block;
                        }

                        block[index & ushort.MaxValue] = pair.Value;
                    }

                    // bnj takes over from bnh.Count as the entry count, and bnh is dropped, so
                    // from here on the null check on O alone decides the mode.
                    bnj = this.bnh.Count;
                    this.bnh = null;
                }
                finally
                {
                    this.P.ln();
                }
            }

            if (this.O != null)
            {
                int slot;
                lock (this.N)
                {
                    this.P.t(this.k);
                    slot = this.m.FD(id);
                }

                // FD returning 0 is treated as an unknown id. Other slots are one-based, so slot 1
                // maps to index 0.
                if (slot == 0)
                {
                    throw new ArgumentException("Invalid instance id");
                }

                int index = slot - 1;
                // bnj grows only when the slot was empty. With add set, an occupied slot throws;
                // otherwise the value is overwritten without changing the count.
                if (!this.O[index])
                {
                    bnj++;
                }
                else if (add)
                {
                    throw new ArgumentException("Key already exists");
                }

                this.O[index] = true;
                // index >> 16 picks the page and index & 65535 picks the offset, so index 65536
                // lands at offset 0 of page 1.
                TValue[] block = this.bni[index >> 16];
                if (block == null)
                {
                    block = new TValue[65536];
                    this.bni[index >> 16] = block;
                }

                block[index & ushort.MaxValue] = value;
            }
            else if (add)
            {
                // Sparse mode follows the same add rules: Dictionary.Add throws ArgumentException
                // for a duplicate id, and the indexer overwrites.
                bnh.Add(id, value);
            }
            else
            {
                bnh[id] = value;
            }
        }

        internal bool RemoveById(uint id)
        {
            if (this.O != null)
            {
                int slot;
                lock (this.N)
                {
                    this.P.t(this.k);
                    slot = this.m.FD(id);
                }

                if (slot != 0)
                {
                    slot--;
                    if (this.O[slot])
                    {
                        this.O[slot] = false;
                        TValue[] block = this.bni[slot >> 16];
                        block[slot & ushort.MaxValue] = default(TValue);
                        bnj--;

                        return true;
                    }
                }

                return false;
            }

            return bnh.Remove(id);
        }

        public void Add(ProfiledInstance key, TValue value)
        {
            this.Store(key.r(), value, true);
        }

        public bool ContainsKey(ProfiledInstance key)
        {
            if (this.O != null)
            {
                int slot;
                lock (this.N)
                {
                    this.P.t(this.k);
                    slot = this.m.FD(key.r());
                }

                // A key is present only if FD knows the id and its bit in O is set. A slot of 0
                // short-circuits before O could be indexed with -1.
                return slot != 0 && this.O[slot - 1];
            }

            return bnh.ContainsKey(key.r());
        }

        public ICollection<ProfiledInstance> Keys
        {
            get
            {
                // Keys, Values, CopyTo and the pair-based Remove are not supported in either mode.
                throw new NotSupportedException();
            }
        }

        public bool Remove(ProfiledInstance key)
        {
            return this.RemoveById(key.r());
        }

        public bool TryGetValue(ProfiledInstance key, out TValue value)
        {
            if (this.O != null)
            {
                int slot;
                lock (this.N)
                {
                    this.P.t(this.k);
                    slot = this.m.FD(key.r());
                }

                if (slot != 0)
                {
                    slot--;
                    if (this.O[slot])
                    {
                        TValue[] block = this.bni[slot >> 16];
                        value = block[slot & ushort.MaxValue];
                        return true;
                    }
                }

                value = default(TValue);
                return false;
            }

            return bnh.TryGetValue(key.r(), out value);
        }

        public ICollection<TValue> Values
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public TValue this[ProfiledInstance key]
        {
            get
            {
                if (this.O != null)
                {
                    int slot;
                    lock (this.N)
                    {
                        this.P.t(this.k);
                        slot = this.m.FD(key.r());
                    }

                    if (slot != 0)
                    {
                        slot--;
                        if (this.O[slot])
                        {
                            TValue[] block = this.bni[slot >> 16];
                            return block[slot & ushort.MaxValue];
                        }
                    }

                    // Both modes throw KeyNotFoundException on a miss, since the Dictionary
                    // indexer below does the same.
                    throw new KeyNotFoundException();
                }

                return bnh[key.r()];
            }
            set
            {
                this.Store(key.r(), value, false);
            }
        }

        void ICollection<KeyValuePair<ProfiledInstance, TValue>>.Add(KeyValuePair<ProfiledInstance, TValue> item)
        {
            this.Store(item.Key.r(), item.Value, true);
        }

        public void Clear()
        {
            // Clear always returns to sparse mode. A bnh of 16 or fewer entries is cleared and
            // reused, while a larger or missing one is replaced. Dense mode comes back only when
            // bnh again reaches bnk entries.
            bnj = 0;
            O = null;
            bni = null;
            if (bnh != null && bnh.Count <= 16)
            {
                bnh.Clear();
                return;
            }

            bnh = new Dictionary<uint, TValue>();
        }

        bool ICollection<KeyValuePair<ProfiledInstance, TValue>>.Contains(KeyValuePair<ProfiledInstance, TValue> item)
        {
            TValue value;
            return this.TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(
            value,
            item.Value);
        }

        void ICollection<KeyValuePair<ProfiledInstance, TValue>>.CopyTo(KeyValuePair<ProfiledInstance, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get
            {
                if (this.O != null)
                {
                    return bnj;
                }

                return bnh.Count;
            }
        }

        public bool IsDense
        {
            get
            {
                return false;
            }
        }

        bool ICollection<KeyValuePair<ProfiledInstance, TValue>>.IsReadOnly
        {
            get
            {
                return this.IsDense;
            }
        }

        bool ICollection<KeyValuePair<ProfiledInstance, TValue>>.Remove(KeyValuePair<ProfiledInstance, TValue> item)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<KeyValuePair<ProfiledInstance, TValue>> GetEnumerator()
        {
            // Enumeration is available only in sparse mode. In dense mode it throws on the first
            // MoveNext, because iterator bodies run lazily.
            if (this.O != null)
            {
                throw new NotSupportedException();
            }

            foreach (KeyValuePair<uint, TValue> pair in this.bnh)
            {
                yield return new KeyValuePair<ProfiledInstance, TValue>(new ProfiledInstance(pair.Key), pair.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
