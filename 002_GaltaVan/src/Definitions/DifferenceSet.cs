/*
 * Presents the instances held in X, minus those also held in G, as one component of the owning
 * PartitionSet r, so every membership test here is X.Contains && !G.Contains. TryAdd puts an
 * entry's instance into G and so drops it from Members, TryRemove takes it back out of G, and
 * ClearPending empties G. Each of these three changes resets the cached bindings u and the sync
 * handle B. Entry lookups go back to r.
 */
using System;
using System.Collections.Generic;

namespace Definitions
{
    /// <summary>
    /// 	Represents a weakly connected subgraph of a DiffGraph, which in aggregation
    /// composes the subgraph of type PartitionSet.
    /// </summary>
    public partial class DifferenceSet : kc<uu>, kg
    {
        /// <summary>
        /// The base is built from parent.S() before this body runs, so the null check on instances
        /// comes after that call.
        /// </summary>
        internal DifferenceSet(PartitionSet parent, Yg element, InstanceSet instances) : base(parent.S(), element)
        {
            if (instances == null) throw new ArgumentNullException();
            r = parent;//parent
            X = instances;//instances
            // G is taken fresh from the context's XT() for each component and starts out holding
            // no instance added through TryAdd.
            G = parent.Context.XT();//redirected
        }

        /// <summary>
        /// v() is called before m is read, as in GetBindings.
        /// </summary>
        public long? Version
        {
            get
            {
                v();
                return m;
            }
        }
        public override SW Kind
        {
            get { return SW.d; }
        }

        public IEnumerable<uu> Members
        {
            get
            {
                foreach (uu inst in X)
                {
                    if (!G.Contains(inst))
                        yield return inst;
                }
            }
        }
        public bool IsIncluded(uu instance)
        {
            return X.Contains(instance) && !G.Contains(instance);
        }

        /// <summary>
        /// This is equal to the number of members only while G holds nothing outside X. TryAdd
        /// keeps that rule by adding only instances that X contains.
        /// </summary>
        public int Size
        {
            get
            {
                return X.Count - G.Count;
            }
        }

        public override int MaxCapacity
        {
            get { return int.MaxValue; }
        }

        public override int Cardinality
        {
            get { return X.Count - G.Count; }
        }

        public override int MaxLevel
        {
            get { return int.MaxValue; }
        }

        public uu SoleMember
        {
            get
            {
                // Example: if X is {a, b} and G is {b}, Size is 1 and a is returned. For a Size of
                // 0 or 2 or more, uu.E is returned.
                if (Size == 1)
                    foreach (uu c in X)
                        if (!G.Contains(c))
                            return c;
                return uu.E;
            }
        }

        public override object SyncRoot
        {
            get
            {
                // B is created when first asked for, and it is set to null on every change. A
                // caller that reads SyncRoot after a change gets a new object.
                if (B == null) B = new object(); //handle to this component instance
                return B;
            }
        }


        /// <summary>
        /// Returns the full set X, including instances excluded through G. FindOwner relies on
        /// this.
        /// </summary>
        internal InstanceSet GetSet()
        {
            return X;
        }

        public bool Includes(uu instance)
        {
            return X.Contains(instance) && !G.Contains(instance);
        }

        /// <summary>
        /// The diff argument is not read. v() is called first because u is set to null whenever
        /// membership changes.
        /// </summary>
        public IDictionary<ManagedType, SL> GetBindings(Dj diff)
        {
            v();
            return u;
        }

        public ManagedType GetSingleBinding(Dj diff)
        {
            v();
            // A key is returned only when exactly one binding exists. When there are none or
            // several, the result is null.
            if (u.Count == 1)
                using (Dictionary<ManagedType, SL>.KeyCollection.Enumerator r1 = u.Keys.GetEnumerator())
                {
                    r1.MoveNext();
                    return r1.Current;
                }
            return null;
        }

        /// <summary>
        /// Only X is checked, so an instance excluded through G still resolves. A cached entry in
        /// r.n is preferred over one made by r.D.
        /// </summary>
        public override kF<uu> Resolve(uu instance)
        {
            if (X.Contains(instance))
            {
                km<uu> r1 = r.n[instance];
                if (r1 != null) return r1;
                return r.D(this, instance);
            }
            return null;
        }

        internal override bool TryRemove(kF<uu> item)
        {
            km<uu> r1 = item as km<uu>;
            // The instance is re-included only if it is in X and G actually removed it. Otherwise
            // the caches are kept and false is returned.
            if (r1 != null && X.Contains(r1.t) && G.Remove(r1.t))
            {
                u = null;
                B = null;
                return true;
            }
            return false;
        }

        internal override bool TryAdd(kF<uu> item)
        {
            km<uu> r1 = item as km<uu>;
            // Only km entries whose instance is in X can be excluded. A duplicate add fails in
            // G.TryAddItem and leaves the caches intact.
            if (r1 != null && X.Contains(r1.t) && G.TryAddItem(r1.t))
            {
                B = null;
                u = null;
                return true;
            }
            return false;
        }

        internal void ClearPending()
        {
            if (G.Count > 0)
            {
                u = null;
                B = null;
                G.Clear();
            }
        }
    }
}
