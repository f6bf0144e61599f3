using System;
using System.Collections;
using System.Collections.Generic;

namespace Definitions
{
    /// <summary>
    /// 	Provides a collection to hold instances (<see cref="uu"/>)of data elements (<see cref="Yg"/>)
    /// within a Catagraph.
    /// </summary>
    /// <remarks>
    /// 	Represents a memory-optimized implementation of <see cref="ICollection{T}"/> which can provide
    /// better performance and lower memory footprint than HashSet if it is used to represent
    /// a great amount of data items.
    /// </remarks>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class InstanceSet : ICollection<uu>, IDisposable
    {
        /// <summary>
        /// 	Initializes a new instance of the <see cref="InstanceSet"/> class. Called by an instance of <see cref="Dj"/>.
        /// </summary>
        /// <param name="diff">
        /// 	Reference to the data structure in which the instances are managed.
        /// </param>
        internal InstanceSet(Dj diff)
        {
            // Storage moves through three stages: btj up to 16 ids, then W, then the bit array btk
            // once W holds m ids. Only one stage is active at a time.
            btj = new Dictionary<uint, bool>();
            btl = diff.Xd();//with lock
            btm = btl.D();
            btl.O();
            try
            {
                r = btl.v();
                H = diff.Ag();
                // The threshold for the bit array is at least 5000, or 0.5% of H.Lr(), whichever
                // is larger. For example, Lr = 2,000,000 gives 10000.
                m = Math.Max(5000, (int)(H.Lr() * 0.005));
            }
            finally
            {
                btl.T();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
        }
        #endregion

        /// <summary>
        /// 	Copies the elements of the specified <see cref="IEnumerable{T}"/> to the
        /// end of the collection.
        /// </summary>
        /// <param name="collection">
        /// 	An enumerable of data element instances to be added to the collection.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// 	<paramref name="collection"/> is null.
        /// </exception>
        public void AddAll(IEnumerable<uu> collection)
        {
            // btl.c(r) is held for the whole batch and released in finally, even if an add throws.
            btl.c(r);
            try
            {
                foreach (uu inst in collection)
                    AddId(inst.c());
            }
            finally
            {
                btl.T();
            }
        }

        public void RemoveAll(IEnumerable<uu> collection)
        {
            btl.c(r);
            try
            {
                foreach (uu inst in collection)
                    RemoveId(inst.c());
            }
            finally
            {
                btl.T();
            }
        }

        /// <summary>
        /// 	Removes all elements in the specified <see cref="IEnumerable{T}"/> from
        /// the collection.
        /// </summary>
        /// <param name="collection">
        /// 	An enumerable of data element instances to be removed from the
        /// collection.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// 	<paramref name="collection"/> is null.
        /// </exception>
        public void IntersectWith(IEnumerable<uu> collection)
        {
            btl.c(r);
            try
            { // 1. discover what is incoming in the enumerable
                InstanceSet collDN = collection as InstanceSet;//quick version for which no copying is required
                Dictionary<uu, bool> incoming;

                List<uu> toRemove = new List<uu>();

                // Any other enumerable is copied into a dictionary first, so it is read only once.
                // Removals are gathered before any are made, so this set is not changed while it
                // is being enumerated.
                if (collDN == null)
                {
                    incoming = new Dictionary<uu, bool>();
                    //important: don't call c.Cj -> makes a circular reference!
                    foreach (uu inst in collection)
                        incoming[inst] = true;
                    foreach (uu inst in this)
                        if (!incoming.ContainsKey(inst))
                            toRemove.Add(inst);
                }
                else
                {
                    // When the other set is an InstanceSet, its ids are tested directly and no
                    // copy is made.
                    btl.i(collDN.r);
                    foreach (uu inst in this)
                        if (!collDN.ContainsId(inst.c()))
                            toRemove.Add(inst);
                }
                // 2. we know what to remove
                foreach (uu inst in toRemove)
                    RemoveId(inst.c()); //inline Remove
            }
            finally
            {
                btl.T();
            }
        }

        /// <summary>
        /// 	Adds an instance to the collection.
        /// </summary>
        /// <param name="inst">
        /// 	An instance of a data element to be added to the collection.
        /// </param>
        /// <returns>
        /// 	True if the data element was not already in the collection and then added
        /// to it, otherwise false.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// 	<paramref name="inst"/> does not identifies an instance (of the represented
        /// data element) within a Catagraph (determined by collection's Ok).
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// 	Given that the collection is empty, if the Ok of
        /// the instances of the represented data element of the collection does not match
        /// with this Ok, the underlying structure cannot be properly initialized.
        /// <para/>
        /// 	Given that the collection is not empty, if the Ok of
        /// the instances of the represented data element of the collection does not match
        /// with this Ok, the underlying structure may produce corrupt results.
        /// </exception>
        public bool TryAddItem(uu inst)
        {
            uint id = inst.c();
            if (btk == null)
                if (W == null)
                {
                    // Once 16 ids are held, they move into a larger dictionary. The id being added
                    // goes in afterwards, below.
                    if (btj.Count >= 16)
                    {
                        W = new Dictionary<uint, bool>(32);
                        foreach (uint id2 in btj.Keys)
                            W.Add(id2, true);
                        btj.Clear();
                    }
                }
                else
                {
                    // switching from hash-set to bit-array?
                    int count = W.Count;
                    // At m ids, the set moves to a bit array sized by H.Lq() + 1. Q then keeps the
                    // count, because BitArray has no count.
                    if (count >= m)
                    {
                        btl.c(r);
                        try
                        {
                            btk = new BitArray(H.Lq() + 1);
                            foreach (uint id2 in W.Keys)
                            {
                                int x = H.XC(id2);
                                // Index 0 marks an id that H cannot map, so a stored id that maps
                                // to 0 stops the switch. At that point btk is already set while W
                                // still holds the ids.
                                if (x == 0)
                                    throw new InvalidOperationException("InstanceSet contains invalid id");
                                btk[x] = true;
                            }
                        }
                        finally
                        {
                            btl.T();
                        }
                        W = null;
                        Q = count;
                    }
                }
            if (btk != null)
            {
                int x;
                // The id is looked up under btm so it cannot race the lock on btl.
                lock (btm)
                {
                    btl.i(r);
                    x = H.XC(id);
                }
                // Bit mode throws on an id it cannot map. Dictionary mode accepts any id.
                if (x == 0)
                    throw new ArgumentException("Invalid instance id");
                if (!btk[x])
                {
                    btk[x] = true;
                    Q++;
                    return true;
                }
                return false;
            }
            if (W != null)
            {
                if (!W.ContainsKey(id))
                {
                    W.Add(id, true);
                    return true;
                }
                return false;
            }
            if (!btj.ContainsKey(id))
            {
                btj.Add(id, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 	Removes an instance from the collection.
        /// </summary>
        /// <param name="inst">
        /// 	An instance of a data element to be removed from the collection.
        /// </param>
        /// <returns>
        /// 	True if the data element was in the collection and it was succesfully removed
        /// from it, otherwise false. If the data element identified by data element
        /// instance (<see cref="inst"/>) was not in the collection, the
        /// method also returns false.
        /// <para/>
        /// 	The method, however, returns incorrect results, if the data element instance
        /// identifier does not represent valid instance within the Catagraph (determined
        /// by the Ok of the collection).
        /// </returns>
        public bool Remove(uu inst)
        {
            uint id = inst.c();
            if (btk != null)
            {
                int x;
                lock (btm)
                {
                    btl.i(r);
                    x = H.XC(id);
                }
                // Unmapped ids report false instead of throwing.
                if (x != 0 && btk[x])
                {
                    Q--;
                    btk[x] = false;
                    return true;
                }
                return false;
            }
            if (W != null)
                return W.Remove(id);
            return btj.Remove(id);
        }

        /// <summary>
        /// Unlike Contains, this takes no lock and does not check for index 0. Callers such as
        /// IntersectWith already hold btl.
        /// </summary>
        internal bool ContainsId(uint id)
        {
            if (btk != null)
            {
                int x = H.XC(id);
                return btk[x];
            }
            if (W == null)
                return btj.ContainsKey(id);
            else
                return W.ContainsKey(id);
        }
        internal bool HasItem(uu inst)
        {
            uint id = inst.c();
            if (btk != null)
            {
                int x = H.XC(id);
                return btk[x];
            }
            if (W == null)
                return btj.ContainsKey(id);
            else
                return W.ContainsKey(id);
        }

        /// <summary>
        /// 	Determines whether the collection contains a specific item.
        /// </summary>
        /// <param name="inst">
        /// 	An instance of a data element to locate in the collection.
        /// </param>
        /// <returns>
        /// 	True if the data element identified by the instance (<see cref="inst"/>)
        /// of the data element is in the collection, otherwise false.
        /// <para/>
        /// 	The method, however, returns incorrect results if the identifier of the data
        /// element instance does not represent valid instance within the Catagraph.
        /// </returns>
        public bool Contains(uu inst)
        {
            uint id = inst.c();
            if (btk != null)
            {
                int x;
                lock (btm)
                {
                    btl.i(r);
                    x = H.XC(id);
                }
                return btk[x];
            }
            if (W == null)
                return btj.ContainsKey(id);
            else
                return W.ContainsKey(id);
        }

        /// <summary>
        /// 	Removes all elements from the collection.
        /// </summary>
        public void Clear()
        {
            // Goes back to the first stage. The bit array is dropped and must be rebuilt if the
            // set grows again.
            btk = null;
            btj.Clear();
            W = null;
            Q = 0;
        }

        /// <summary>
        /// Same staged growth as TryAddItem, but without taking btl for the switch. Callers are
        /// expected to hold it, as AddAll does.
        /// </summary>
        internal bool AddId(uint id)
        {
            if (btk == null)
            {
                if (W == null)
                {
                    if (btj.Count >= 16)
                    {
                        W = new Dictionary<uint, bool>(32);
                        foreach (uint id2 in btj.Keys)
                            W.Add(id2, true);
                        btj.Clear();
                    }
                }
                else
                {
                    // switching from hash-set to bit-array?
                    int count = W.Count;
                    if (count >= m)
                    {
                        btk = new BitArray(H.Lq() + 1);
                        foreach (uint id2 in W.Keys)
                        {
                            int x = H.XC(id2);
                            if (x == 0)
                                throw new InvalidOperationException("InstanceSet contains invalid id");
                            btk[x] = true;
                        }
                        W = null;
                        Q = count;
                    }
                }
            }
            if (btk != null)
            {
                int x = H.XC(id);
                if (x == 0)
                    throw new ArgumentException("Invalid instance id");
                if (!btk[x])
                {
                    btk[x] = true;
                    Q++;
                    return true;
                }
                return false;
            }
            if (W != null)
            {
                if (!W.ContainsKey(id))
                {
                    W.Add(id, true);
                    return true;
                }
                return false;
            }
            if (!btj.ContainsKey(id))
            {
                btj.Add(id, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 	Adds an instance to the collection.
        /// </summary>
        /// <param name="inst">
        /// 	An instance of a data element to be added to the collection.
        /// </param>
        /// <remarks>
        /// 	No difference from <see cref="TryAddItem"/>.
        /// </remarks>
        /// <returns>
        /// 	True if the data element was not already in the collection and then added
        /// to it, otherwise false.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// 	<paramref name="inst"/> does not identifies an instance (of the represented
        /// data element) within a Catagraph (determined by collection's Ok).
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// 	Given that the collection is empty, if the Ok of
        /// the instances of the represented data element of the collection does not match
        /// with this Ok, the underlying structure cannot be properly initialized.
        /// <para/>
        /// 	Given that the collection is not empty, if the Ok of
        /// the instances of the represented data element of the collection does not match
        /// with this Ok, the underlying structure may produce corrupt results.
        /// </exception>
        internal bool AddItem(uu inst)
        {
            return AddId(inst.c());
        }

        internal bool RemoveId(uint id)
        {
            if (btk != null)
            {
                int x = H.XC(id);
                if (x != 0 && btk[x])
                {
                    Q--;
                    btk[x] = false;
                    return true;//data changed.
                }
                return false;
            }
            if (W != null)
                return W.Remove(id);
            return btj.Remove(id);
        }

        /// <summary>
        /// 	Gets the number of element instances contained within the collection.
        /// </summary>
        public int Count
        {
            // In bit mode the count comes from Q, which each add and remove keeps in step.
            get
            {
                if (btk != null)
                    return (int)Q;
                if (W == null)
                    return btj.Count;
                return W.Count;
            }
        }
        #region ICollection<uu> Members
        void ICollection<uu>.Add(uu inst)
        {
            TryAddItem(inst);
        }

        /// <summary>
        /// Writes in enumeration order. There is no bounds check beyond the array's own.
        /// </summary>
        public void CopyTo(uu[] array, int arrayIndex)
        {
            int i = arrayIndex;
            foreach (uu inst in this)
                array[i++] = inst;
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
        #endregion
        #region IEnumerable<uu> Members
        /// <summary>
        /// In bit mode, every instance from H.Lc() is walked and filtered by its bit, with btl held
        /// until enumeration ends or is disposed. Dictionary mode builds each uu from its stored
        /// id.
        /// </summary>
        public IEnumerator<uu> GetEnumerator()
        {
            if (btk != null)
            {
                btl.O();
                try
                {
                    foreach (uu inst in H.Lc())
                    {
                        btl.i(r);
                        int x = H.Xy(inst.c());
                        if (btk[x])
                            yield return inst;
                    }
                }
                finally
                {
                    btl.T();
                }
            }
            else
            {
                IEnumerator<uint> e;
                if (W == null)
                    e = btj.Keys.GetEnumerator();//private hash set
                else
                    e = W.Keys.GetEnumerator();
                while (e.MoveNext())
                    yield return new uu(e.Current);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
