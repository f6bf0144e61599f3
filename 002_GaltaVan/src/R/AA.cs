/*
 * Maps JO keys to values by the uint id that key.X() yields. Entries live either in a hash
 * dictionary or, once the count reaches a threshold, in a paged layout indexed by the slot that w
 * assigns to each id. In the paged layout a BitArray marks occupied slots, pages of 65536 values
 * are allocated on first write, and a separate counter holds Count. Each paged lookup takes the
 * lock object bpx and calls bpw.yV(bpy) before asking w.OG for the slot; OG returning 0 means the
 * id has no slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace R
{
    public sealed partial class AA<AH> : IDictionary<JO, AH>, ICollection<KeyValuePair<JO, AH>>, IEnumerable<KeyValuePair<JO, AH>>, IEnumerable
    {
        /// <summary>
        /// Starts paged only when capacity exceeds the threshold K; otherwise starts hashed, and a
        /// negative capacity means no presizing. The calls on bpw between mo() and the finally's
        /// mZ() are paired, so mZ runs even if setup throws.
        /// </summary>
        internal AA(FD map, int capacity)
        {
            this.bpw = map.xb();
            this.bpx = this.bpw.xT();
            this.bpw.mo();
            try
            {
                this.bpy = this.bpw.xS();
                this.w = map.Ks();
                // The threshold is 30% of w.Kx() but at least 5000; for example Kx() = 20000 gives
                // max(5000, 6000) = 6000.
                this.K = Math.Max(5000, (int)(this.w.Kx() * 0.3));
                if (capacity > this.K)
                {
                    uint size = this.w.N();
                    this.u = new BitArray((int)size);
                    // The page count rounds up: N() = 100000 gives (100000 + 65535) >> 16 = 2
                    // pages, covering slots 0 to 131071.
                    this.bpu = new AH[(size + 65535) >> 16][];
                }
                else if (capacity >= 0) { this.bpt = new Dictionary<uint, AH>(capacity); }
                else { this.bpt = new Dictionary<uint, AH>(); }
            }
            finally { this.bpw.mZ(); }
        }
        /// <summary>
        /// A capacity of 0 is never above K, which is at least 5000, so this overload always starts
        /// in the hashed layout.
        /// </summary>
        internal AA(FD map) : this(map, 0) { }
        /// <summary>
        /// Stores a value under a raw id. With unique set, a duplicate throws ArgumentException in
        /// both layouts; otherwise the old value is overwritten.
        /// </summary>
        internal void L(uint id, AH value, bool unique)
        {
            // The first insert that reaches the threshold moves every hashed entry into the paged
            // layout when the map knows every id, after which the dictionary is no longer used.
            if (this.u == null && this.bpt.Count >= this.K)
            {
                // The conversion runs under bpw.yj(bpy), which is released by mZ() in the finally.
                this.bpw.yj(this.bpy);
                try
                {
                    BitArray bits = new BitArray(this.w.KW());
                    uint size = this.w.N();
                    AH[][] pages = new AH[(size + 65535) >> 16][];
                    bool known = true;
                    foreach (KeyValuePair<uint, AH> pair in this.bpt)
                    {
                        int index = this.w.OG(pair.Key) - 1;
                        // If any id has no slot, the partial copy is dropped and the dictionary
                        // stays in use, so the conversion is tried again on the next insert while
                        // Count is still at or above K.
                        if (index < 0) { known = false; break; }
                        bits[index] = true;
                        AH[] page = pages[index >> 16];
                        if (page == null) { page = new AH[65536]; pages[index >> 16] = page; }
                        page[index & 65535] = pair.Value;
                    }
                    if (known)
                    {
                        this.u = bits;
                        this.bpu = pages;
                        // The paged count starts at the number of moved entries, and the
                        // dictionary is released so every other member now takes the paged branch.
                        this.bpv = this.bpt.Count;
                        this.bpt = null;
                    }
                }
                finally { this.bpw.mZ(); }
            }
            if (this.u != null)
            {
                int position;
                lock (this.bpx) { this.bpw.yV(this.bpy); position = this.w.OG(id); }
                if (position == 0) { throw new ArgumentException("Invalid instance id"); }
                int slot = position - 1;
                // Count grows only when the slot was empty; overwriting an occupied slot leaves it
                // unchanged.
                if (!this.u[slot]) { this.bpv++; }
                else if (unique) { throw new ArgumentException("Key already exists"); }
                this.u[slot] = true;
                // For slot 70000 the page is 70000 >> 16 = 1 and the offset is 70000 & 65535 =
                // 4464.
                AH[] page = this.bpu[slot >> 16];
                // A set bit always has its page allocated, because pages are created before the
                // write. RemoveId and the lookups rely on this when they index a page after seeing
                // a set bit.
                if (page == null) { page = new AH[65536]; this.bpu[slot >> 16] = page; }
                page[slot & 65535] = value;
                return;
            }
            if (unique) { this.bpt.Add(id, value); return; }
            this.bpt[id] = value;
        }
        /// <summary>
        /// Returns false for an id without a slot or with an empty slot. A removed slot has its
        /// value reset to default, so the page no longer holds it.
        /// </summary>
        internal bool RemoveId(uint id)
        {
            if (this.u != null)
            {
                int position;
                lock (this.bpx) { this.bpw.yV(this.bpy); position = this.w.OG(id); }
                if (position != 0)
                {
                    position--;
                    if (this.u[position])
                    {
                        this.u[position] = false;
                        AH[] page = this.bpu[position >> 16];
                        page[position & 65535] = default(AH);
                        this.bpv--;
                        return true;
                    }
                }
                return false;
            }
            return this.bpt.Remove(id);
        }
        public void Add(JO key, AH value) { this.L(key.X(), value, true); }
        public bool ContainsKey(JO key)
        {
            if (this.u != null)
            {
                int position;
                lock (this.bpx) { this.bpw.yV(this.bpy); position = this.w.OG(key.X()); }
                // position is 1-based, and 0 is checked first so u is never indexed at -1.
                return position != 0 && this.u[position - 1];
            }
            return this.bpt.ContainsKey(key.X());
        }
        public ICollection<JO> l { get { throw new NotImplementedException(); } }
        ICollection<JO> IDictionary<JO, AH>.Keys { get { return l; } }
        public bool Remove(JO key) { return this.RemoveId(key.X()); }
        public bool TryGetValue(JO key, out AH value)
        {
            if (this.u != null)
            {
                int position;
                lock (this.bpx) { this.bpw.yV(this.bpy); position = this.w.OG(key.X()); }
                if (position != 0)
                {
                    position--;
                    if (this.u[position]) { AH[] page = this.bpu[position >> 16]; value = page[position & 65535]; return true; }
                }
                value = default(AH);
                return false;
            }
            return this.bpt.TryGetValue(key.X(), out value);
        }
        public ICollection<AH> d { get { throw new NotImplementedException(); } }
        ICollection<AH> IDictionary<JO, AH>.Values { get { return d; } }
        [System.Runtime.CompilerServices.IndexerNameAttribute("h")]
        public AH this[JO key]
        {
            get
            {
                if (this.u != null)
                {
                    int position;
                    lock (this.bpx) { this.bpw.yV(this.bpy); position = this.w.OG(key.X()); }
                    if (position != 0)
                    {
                        position--;
                        if (this.u[position]) { AH[] page = this.bpu[position >> 16]; return page[position & 65535]; }
                    }
                    // A missing key throws KeyNotFoundException here, as Dictionary's indexer does
                    // in the hashed branch.
                    throw new KeyNotFoundException();
                }
                return this.bpt[key.X()];
            }
            // Setting overwrites, unlike Add, which passes unique = true.
            set { this.L(key.X(), value, false); }
        }
        void ICollection<KeyValuePair<JO, AH>>.Add(KeyValuePair<JO, AH> pair) { this.L(pair.Key.X(), pair.Value, true); }
        public void Clear()
        {
            // Clearing always returns to the hashed layout. A small existing dictionary is reused;
            // a large or absent one is replaced.
            this.bpv = 0; this.u = null; this.bpu = null;
            if (this.bpt != null && this.bpt.Count <= 16) { this.bpt.Clear(); return; }
            this.bpt = new Dictionary<uint, AH>();
        }
        bool ICollection<KeyValuePair<JO, AH>>.Contains(KeyValuePair<JO, AH> pair) { AH value; return this.TryGetValue(pair.Key, out value) && EqualityComparer<AH>.Default.Equals(value, pair.Value); }
        void ICollection<KeyValuePair<JO, AH>>.CopyTo(KeyValuePair<JO, AH>[] array, int index) { throw new NotImplementedException(); }
        /// <summary>
        /// In the paged layout Count comes from bpv, kept by L and RemoveId, not from the BitArray.
        /// </summary>
        public int r { get { if (this.u != null) { return this.bpv; } return this.bpt.Count; } }
        int ICollection<KeyValuePair<JO, AH>>.Count { get { return r; } }
        public bool W { get { return false; } }
        bool ICollection<KeyValuePair<JO, AH>>.IsReadOnly { get { return W; } }
        bool ICollection<KeyValuePair<JO, AH>>.Remove(KeyValuePair<JO, AH> pair) { throw new NotImplementedException(); }
        public IEnumerator<KeyValuePair<JO, AH>> GetEnumerator()
        {
            if (this.u != null) { throw new NotImplementedException(); }
            // Enumerates the hashed layout, rebuilding each key with new JO(id).
            foreach (KeyValuePair<uint, AH> pair in bpt) { yield return new KeyValuePair<JO, AH>(new JO(pair.Key), pair.Value); }
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
