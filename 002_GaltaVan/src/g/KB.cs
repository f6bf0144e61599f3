/*
 * Maps Zm keys to values by the uint each key yields through e(), and stores them in one of two
 * layouts. While small, entries live in the Dictionary bow. Once bow reaches the threshold k,
 * SetValue moves everything into a dense layout: W.Dq turns an id into a 1-based slot, the
 * BitArray x marks which slots are filled, and n holds the values in pages of 65536. A non-null x
 * is the mode switch that every member tests first, and in dense mode D carries the count. Clear
 * is the only way back to the dictionary layout.
 */
using System.Collections;
using System.Collections.Generic;

namespace g
{
    public sealed partial class KB<KU> : IDictionary<Zm, KU>
    {
        /// <summary>
        /// Picks the layout up front. A capacity above k goes straight to dense storage. Otherwise
        /// a dictionary is made, sized by the capacity when it is zero or more and default-sized
        /// when it is negative. The calls on box from H to the T in finally bracket the reads from
        /// W, and T runs even if construction throws.
        /// </summary>
        internal KB(BH bH, int dict_initial_capacity)
        {
            box = bH.Lk();
            B = box.g();
            box.H();
            try
            {
                w = box.K();
                W = bH.dS();

                // The threshold is 30% of W.Qw() but never below 5000. For example, a Qw() of
                // 100000 gives 30000, while a Qw() of 10000 gives 5000.
                k = System.Math.Max(5000, (int)(W.Qw() * 0.3));
                if (dict_initial_capacity > k)
                {
                    uint num = W.QQ() + 1u - 1u;
                    x = new BitArray((int)num);
                    // The page count rounds up: 70000 slots give (70000 + 65535) >> 16 = 2 pages.
                    // Each page array itself is allocated only on its first write.
                    n = new KU[(num + 65535 >> 16)][];
                }
                else
                {
                    if (dict_initial_capacity >= 0)
                    {
                        bow = new Dictionary<uint, KU>(dict_initial_capacity);
                    }
                    else
                    {
                        bow = new Dictionary<uint, KU>();
                    }
                }
            }
            finally
            {
                box.T();
            }
        }

        /// <summary>
        /// Starts in the dictionary layout with capacity 0, since 0 never exceeds k.
        /// </summary>
        internal KB(BH bH)
            : this(bH, 0)
        {
        }

        /// <summary>
        /// Writes value under uid, adding or overwriting. With key_must_not_exist_before, an
        /// existing key throws ArgumentException in either layout; in the dictionary layout,
        /// Dictionary.Add does this itself. The layout switch happens here, before the write, as
        /// soon as bow holds k entries.
        /// </summary>
        internal void SetValue(uint uid, KU value, bool key_must_not_exist_before)
        {
            if (x == null && bow.Count >= k)
            {
                // Migration copies every dictionary entry into its slot, sets D to the entry count
                // and drops bow. All of this runs inside box.P(w) … T, so the bracket closes even
                // on failure.
                box.P(w);
                try
                {
                    x = new BitArray(W.QN() + 1 - 1);
                    uint num = W.QQ() + 1u - 1u;
                    n = new KU[num + 65535 >> 16][];
                    foreach (KeyValuePair<uint, KU> item in bow)
                    {
                        int num2 = W.Dq(item.Key);
                        // Dq gives a 1-based slot. Slot 70000 lands on page 70000 >> 16 = 1, at
                        // offset 70000 & 0xFFFF = 4464.
                        int num3 = num2 - 1;
                        x[num3] = true;
                        KU[] array = n[num3 >> 16];
                        if (array == null)
                        {
                            array = new KU[65536];
                            n[num3 >> 16] = array;
                        }
                        array[num3 & 0xFFFF] = item.Value;
                    }
                    D = bow.Count;
                    bow = null;
                }
                finally
                {
                    box.T();
                }
            }
            if (x != null)
            {
                object obj = B;
                int num4;
                // Only the lookup through W runs under the lock on B. The writes into x and n that
                // follow are outside it.
                lock (obj)
                {
                    box.X(w);
                    num4 = W.Dq(uid);
                }
                // Dense mode rejects any uid for which Dq gives 0, while the dictionary layout
                // would have accepted that uid.
                if (num4 == 0)
                {
                    throw new System.ArgumentException("Invalid instance id");
                }
                int num5 = num4 - 1;
                // D grows only when the slot was empty, so overwriting an entry keeps the count.
                if (!x[num5])
                {
                    D++;
                }
                else
                {
                    if (key_must_not_exist_before)
                    {
                        throw new System.ArgumentException("Key already exists");
                    }
                }
                x[num5] = true;
                KU[] array2 = n[num5 >> 16];
                if (array2 == null)
                {
                    array2 = new KU[65536];
                    n[num5 >> 16] = array2;
                }
                array2[num5 & 0xFFFF] = value;
            }
            else
            {
                if (key_must_not_exist_before)
                {
                    bow.Add(uid, value);
                }
                else
                {
                    bow[uid] = value;
                }
            }
        }

        /// <summary>
        /// Removes uid and reports whether it was present. In dense mode the bit is cleared and the
        /// slot is reset to default so the value is no longer held, but the page stays allocated.
        /// An id that Dq maps to 0 just returns false. The page is non-null here because a set bit
        /// means SetValue allocated it.
        /// </summary>
        internal bool RemoveId(uint uid)
        {
            if (x != null)
            {
                object obj = B;
                int num;
                lock (obj)
                {
                    box.X(w);
                    num = W.Dq(uid);
                }
                if (num != 0)
                {
                    num--;
                    if (x[num])
                    {
                        x[num] = false;
                        KU[] array = n[num >> 16];
                        array[num & 0xFFFF] = default(KU);
                        D--;
                        return true;
                    }
                }
                return false;
            }
            return bow.Remove(uid);
        }

        public void Add(Zm key, KU value)
        {
            SetValue(key.e(), value, true);
        }

        /// <summary>
        /// Dense mode answers true only when Dq knows the id and its bit is set.
        /// </summary>
        public bool ContainsKey(Zm key)
        {
            if (x != null)
            {
                int num;
                object obj = B;
                lock (obj)
                {
                    box.X(w);
                    num = W.Dq(key.e());
                }
                return num != 0 && x[num - 1];
            }
            return bow.ContainsKey(key.e());
        }

        public ICollection<Zm> F
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        ICollection<Zm> IDictionary<Zm, KU>.Keys
        {
            get
            {
                return F;
            }
        }

        public bool Remove(Zm key)
        {
            return RemoveId(key.e());
        }

        /// <summary>
        /// Uses the same lookup as ContainsKey and also returns the slot's value; on a miss, value
        /// is default(KU).
        /// </summary>
        public bool TryGetValue(Zm key, out KU value)
        {
            if (x != null)
            {
                int num;
                object obj = B;
                lock (obj)
                {
                    box.X(w);
                    num = W.Dq(key.e());
                }
                if (num != 0)
                {
                    num--;
                    if (x[num])
                    {
                        KU[] array = n[num >> 16];
                        value = array[num & 0xFFFF];
                        return true;
                    }
                }
                value = default(KU);
                return false;
            }
            return bow.TryGetValue(key.e(), out value);
        }

        public ICollection<KU> V
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        ICollection<KU> IDictionary<Zm, KU>.Values
        {
            get
            {
                return V;
            }
        }

        [System.Runtime.CompilerServices.IndexerName("H")]
        public KU this[Zm key]
        {
            // Both layouts throw KeyNotFoundException for a missing key: dense mode explicitly,
            // and dictionary mode through the Dictionary indexer.
            get
            {
                if (x != null)
                {
                    int num;
                    object obj = B;
                    lock (obj)
                    {
                        box.X(w);
                        num = W.Dq(key.e());
                    }
                    if (num != 0)
                    {
                        num--;
                        if (x[num])
                        {
                            KU[] array = n[num >> 16];
                            return array[num & 0xFFFF];
                        }
                    }
                    throw new KeyNotFoundException();
                }
                return bow[key.e()];
            }

            // The setter adds or overwrites and never throws for an existing key.
            set
            {
                SetValue(key.e(), value, false);
            }
        }

        void ICollection<KeyValuePair<Zm, KU>>.Add(KeyValuePair<Zm, KU> item)
        {
            SetValue(item.Key.e(), item.Value, true);
        }

        /// <summary>
        /// Resets to the dictionary layout. A dictionary with at most 16 entries is cleared and
        /// reused. A larger one, or none at all in dense mode, is replaced by a fresh default-sized
        /// dictionary, so its grown internal capacity is not kept.
        /// </summary>
        public void Clear()
        {
            D = 0;
            x = null;
            n = null;
            if (bow != null && bow.Count <= 16)
            {
                bow.Clear();
            }
            else
            {
                bow = new Dictionary<uint, KU>();
            }
        }

        /// <summary>
        /// Matches only when the key exists and the stored value equals item.Value under the
        /// default comparer for KU.
        /// </summary>
        bool ICollection<KeyValuePair<Zm, KU>>.Contains(KeyValuePair<Zm, KU> item)
        {
            KU value;
            return TryGetValue(item.Key, out value) && EqualityComparer<KU>.Default.Equals(value, item.Value);
        }

        void ICollection<KeyValuePair<Zm, KU>>.CopyTo(KeyValuePair<Zm, KU>[] array, int arrayIndex)
        {
            throw new System.NotImplementedException();
        }
        
        /// <summary>
        /// The count comes from D in dense mode and from bow otherwise.
        /// </summary>
        public int c
        {
            get
            {
                if (x != null)
                {
                    return D;
                }
                return bow.Count;
            }
        }

        int ICollection<KeyValuePair<Zm, KU>>.Count
        {
            get
            {
                return c;
            }
        }

        public bool O
        {
            get
            {
                return false;
            }
        }

        bool ICollection<KeyValuePair<Zm, KU>>.IsReadOnly
        {
            get
            {
                return O;
            }
        }

        bool ICollection<KeyValuePair<Zm, KU>>.Remove(KeyValuePair<Zm, KU> item)
        {
            throw new System.NotImplementedException();
        }

        public IEnumerator<KeyValuePair<Zm, KU>> GetEnumerator()
        {
            if (x != null)
            {
                throw new System.NotImplementedException();
            }
            // Each dictionary entry is yielded with a Zm rebuilt from its uint key.
            foreach (KeyValuePair<uint, KU> item in bow)
            {
                yield return new KeyValuePair<Zm, KU>(new Zm(item.Key), item.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
