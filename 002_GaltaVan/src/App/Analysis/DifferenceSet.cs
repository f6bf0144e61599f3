/*
 * Presents the items of the source set biz minus the items held in bja, working out membership,
 * enumeration and counts on each call instead of storing the difference. Per-type accumulators in
 * N, the member count bjb and the total R are built lazily by EnsureTotals and cached.
 * TryExcludeEntry, TryRestoreEntry and ClearExclusions change bja and set N back to null, so the
 * next TotalValue, BuildMap or ResolveKey call rebuilds them. The copy constructor shares biz with
 * the original and takes over its cached totals.
 */
using System;
using System.Collections.Generic;

namespace App.Analysis
{
    public partial class DifferenceSet : IGroup<ProfiledInstance>, DictNode
    {
        internal DifferenceSet(ReferenceGraph graph, NodeFlags flags, InstanceSet source)
            : base(graph.J(), flags)
        {
            if (source == null)
            {
                throw new ArgumentNullException();
            }

            this.Q = graph;
            this.biz = source;
            bja = graph.Context.UW();
        }

        internal DifferenceSet(ReferenceGraph graph, DifferenceSet other)
            : base(other.s, other.D)
        {
            this.Q = graph;
            this.biz = other.biz;
            // If the original's N is null, the copy's N stays null and the copy rebuilds its
            // totals on first use. A non-null N goes into a new dictionary, and bjb and R are
            // carried over with it.
            bja = graph.Context.Pt(other.bja);
            if (other.N != null)
            {
                this.N = new Dictionary<ManagedType, Accumulator>(other.N);
            }

            bjb = other.bjb;
            this.R = other.R;
            bjc = other.bjc;
        }

        public long? TotalValue
        {
            get
            {
                // R is filled only when EnsureTotals builds N, so reading it without this call
                // could return a total left over from before the last exclusion change.
                this.EnsureTotals();
                return this.R;
            }
        }

        public override SetKind Kind
        {
            get
            {
                return SetKind.t;
            }
        }

        public IEnumerable<ProfiledInstance> Members
        {
            get
            {
                foreach (ProfiledInstance item in this.biz)
                {
                    if (!bja.Contains(item))
                    {
                        yield return item;
                    }
                }
            }
        }

        public bool IncludesItem(ProfiledInstance item)
        {
            return this.biz.Contains(item) && !bja.Contains(item);
        }

        public int DifferenceCount
        {
            get
            {
                // This subtraction equals the member count because TryExcludeEntry adds to bja
                // only items that biz contains. For example, 10 source items with 3 excluded give
                // 7.
                return this.biz.Count - bja.Count;
            }
        }

        public override int MaxCapacity
        {
            get
            {
                return int.MaxValue;
            }
        }

        public override int CurrentSize
        {
            get
            {
                return this.biz.Count - bja.Count;
            }
        }

        public override int MaxDepth
        {
            get
            {
                return int.MaxValue;
            }
        }

        public ProfiledInstance FirstDifference
        {
            get
            {
                // Returns the single remaining member only when exactly one is left; for zero or
                // several members it falls through to ProfiledInstance.W.
                if (this.DifferenceCount == 1)
                {
                    foreach (ProfiledInstance item in this.biz)
                    {
                        if (!bja.Contains(item))
                        {
                            return item;
                        }
                    }
                }

                return ProfiledInstance.W;
            }
        }

        public override object LockObject
        {
            get
            {
                // Created on first request. Each exclusion change sets bjc back to null, so the
                // first request after a change returns a new object.
                if (bjc == null)
                {
                    bjc = new object();
                }

                return bjc;
            }
        }

        internal InstanceSet Source()
        {
            return this.biz;
        }

        public bool Includes(ProfiledInstance item)
        {
            return this.biz.Contains(item) && !bja.Contains(item);
        }

        public IDictionary<ManagedType, Accumulator> BuildMap(SyncSession session)
        {
            this.EnsureTotals();
            return this.N;
        }

        public ManagedType ResolveKey(SyncSession session)
        {
            this.EnsureTotals();
            ManagedType key;
            // Returns the one type key when every member resolved to the same ManagedType, and
            // null when members span two or more types or there are none.
            if (this.N.Count == 1)
            {
                using (Dictionary<ManagedType, Accumulator>.KeyCollection.Enumerator enumerator = this.N.Keys.GetEnumerator())
                {
                    enumerator.MoveNext();
                    key = enumerator.Current;
                }
            }
            else
            {
                return null;
            }

            return key;
        }

        public override EntryNode<ProfiledInstance> GetEntry(ProfiledInstance item)
        {
            // Only biz is checked, so an item that bja excludes still gets an entry. An existing
            // entry from Q.y is reused before Q.u is asked for one.
            if (this.biz.Contains(item))
            {
                EntryBase<ProfiledInstance> entry = this.Q.y[item];
                if (entry != null)
                {
                    return entry;
                }

                return this.Q.u(this, item);
            }

            return null;
        }

        internal override bool TryRestoreEntry(EntryNode<ProfiledInstance> node)
        {
            EntryBase<ProfiledInstance> entry = node as EntryBase<ProfiledInstance>;
            // Succeeds only for an EntryBase whose item is in biz and is actually removed from
            // bja. N and bjc are then reset, so totals and the lock object are rebuilt on next
            // use.
            if (entry != null && this.biz.Contains(entry.r) && bja.Remove(entry.r))
            {
                this.N = null;
                bjc = null;
                return true;
            }

            return false;
        }

        internal override bool TryExcludeEntry(EntryNode<ProfiledInstance> node)
        {
            EntryBase<ProfiledInstance> entry = node as EntryBase<ProfiledInstance>;
            if (entry != null && this.biz.Contains(entry.r) && bja.TryAdd(entry.r))
            {
                bjc = null;
                this.N = null;
                return true;
            }

            return false;
        }

        private void EnsureTotals()
        {
            // Runs only while no totals are cached and a graph is present; otherwise N, bjb and R
            // are left as they are.
            if (this.N == null && this.Q != null)
            {
                SyncSession session = this.Q.Context;
                this.N = new Dictionary<ManagedType, Accumulator>();
                bjb = 0;
                this.R = 0;
                KeyIndex index = session.Y;
                foreach (ProfiledInstance item in this.biz)
                {
                    // For example, members with info.y of 10 and 5 under type T1 and 7 under T2
                    // give two accumulators, with D called with 10 then 5 on T1's, plus bjb 3 and
                    // R 22.
                    if (!bja.Contains(item))
                    {
                        ItemInfo info = session.Pf(item);
                        ManagedType type = index.cR(info.Q);
                        Accumulator accumulator;
                        if (!this.N.TryGetValue(type, out accumulator))
                        {
                            accumulator = new Accumulator();
                            this.N.Add(type, accumulator);
                        }

                        accumulator.D(info.y);
                        bjb++;
                        this.R += info.y;
                    }
                }
            }
        }

        internal void ClearExclusions()
        {
            // When nothing is excluded the cached totals are still valid, so they are kept.
            if (bja.Count > 0)
            {
                this.N = null;
                bjc = null;
                bja.Clear();
            }
        }
    }
}
