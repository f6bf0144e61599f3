using System;
using System.Collections;
using System.Collections.Generic;
namespace Metadata {
    /// <summary>
    /// A set of instances made of a source instance set without the instances
    /// that have been excluded from it.
    /// </summary>
    public class DifferenceSet : MaskedSet<InstanceId>, IInstanceCollection {
        private readonly Universe universe;
        private readonly HybridInstanceSet sourceSet;
        private readonly HybridInstanceSet excludedSet;
        private object identity;

        internal DifferenceSet(Universe universe, Scope scope, HybridInstanceSet source) : base(universe.y(), scope) {
            if (source == null) {
                throw new System.ArgumentNullException();
            }
            this.universe = universe;
            sourceSet = source;
            excludedSet = universe.h.ph();
        }

        public System.Nullable<long> Revision {
            get {
                rb();
                return new System.Nullable<long>(R);
            }
        }

        public override SetKind Kind {
            get {
                return SetKind.H;
            }
        }

        /// <summary>
        /// Returns the instances of the source instance set that are not excluded.
        /// </summary>
        public System.Collections.Generic.IEnumerable<InstanceId> Members {
            get {
                foreach (InstanceId instance in sourceSet) {
                    if (!excludedSet.Contains(instance)) {
                        yield return instance;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the specified instance is a part of source instance set that
        /// is not present in excluded instances, otherwise returns false.
        /// </summary>
        public bool ContainsInstance(InstanceId instance) {
            return sourceSet.Contains(instance) && !excludedSet.Contains(instance);
        }

        /// <summary>
        /// This property returns the number of distinct instances combined in
        /// "this" instance.
        /// </summary>
        public int Count {
            get {
                return sourceSet.Count - excludedSet.Count;
            }
        }

        public override int UpperBound {
            get {
                return int.MaxValue;
            }
        }

        public override int LiveCount {
            get {
                return sourceSet.Count - excludedSet.Count;
            }
        }

        public override int MaximumCount {
            get {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Returns the only instance of "this" set, or the empty instance if the set
        /// doesn't hold exactly one instance.
        /// </summary>
        public InstanceId SoleDifference {
            get {
                if (Count == 1) {
                    foreach (InstanceId instance in sourceSet) {
                        if (!excludedSet.Contains(instance)) {
                            return instance;
                        }
                    }
                }
                return InstanceId.W;
            }
        }

        /// <summary>
        /// Returns an object that identifies the current contents of "this" set.
        /// </summary>
        public override object SyncRoot {
            get {
                if (identity == null) {
                    identity = new object();
                }
                return identity;
            }
        }

        internal HybridInstanceSet Source() {
            return sourceSet;
        }

        public bool Includes(InstanceId instance) {
            return sourceSet.Contains(instance) && !excludedSet.Contains(instance);
        }

        public System.Collections.Generic.IDictionary<ManagedType, GroupValue> GetGroups(FilterComparison filter) {
            rb();
            return bkx;
        }

        public ManagedType GetSingleGroup(FilterComparison filter) {
            rb();
            if (bkx.Count == 1) {
                using (System.Collections.Generic.Dictionary<ManagedType, GroupValue>.KeyCollection.Enumerator keys = bkx.Keys.GetEnumerator()) {
                    keys.MoveNext();
                    return keys.Current;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the corresponding entry for the specified instance if it is part
        /// of the source instance set, otherwise null.
        /// </summary>
        public override ISetEntry<InstanceId> GetEntry(InstanceId instance) {
            if (sourceSet.Contains(instance)) {
                InstanceNode<InstanceId> node = ((SetRegistry<InstanceId>)universe).d[instance];
                if (node != null) {
                    return node;
                }
                return universe.j(this, instance);
            }
            return null;
        }

        internal override bool RemoveEntry(ISetEntry<InstanceId> entry) {
            InstanceNode<InstanceId> node = entry as InstanceNode<InstanceId>;
            if (node != null && sourceSet.Contains(node.W) && excludedSet.Remove(node.W)) {
                bkx = null;
                identity = null;
                return true;
            }
            return false;
        }
        internal override bool AddEntry(ISetEntry<InstanceId> entry) {
            InstanceNode<InstanceId> node = entry as InstanceNode<InstanceId>;
            if (node != null && sourceSet.Contains(node.W) && excludedSet.TryAdd(node.W)) {
                identity = null;
                bkx = null;
                return true;
            }
            return false;
        }
        internal void Reset() {
            if (excludedSet.Count > 0) {
                bkx = null;
                identity = null;
                excludedSet.Clear();
            }
        }
    }
}
