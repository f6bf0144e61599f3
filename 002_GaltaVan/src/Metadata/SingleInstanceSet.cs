using System;
using System.Collections;
using System.Collections.Generic;
namespace Metadata {
    /// <summary>
    /// A set that holds exactly one instance.
    /// </summary>
    public class SingleInstanceSet : InstanceNode<InstanceId>, IInstanceCollection {
        internal SingleInstanceSet(SetContext context, Scope scope, InstanceId instance, int first, int second, int third) : base(context, scope, instance, first, second, third) {
        }
        private SingleInstanceSet(SingleInstanceSet other) : base(other) {
        }

        #region Public API

        /// <summary>
        /// Always returns null for a single instance.
        /// </summary>
        public System.Nullable<long> OptionalKey {
            get {
                return default(System.Nullable<long>);
            }
        }

        /// <summary>
        /// Produce the set of instances included in "this" instance.
        /// </summary>
        public System.Collections.Generic.IEnumerable<InstanceId> Members {
            get {
                return new InstanceId[]{W};
            }
        }

        /// <summary>
        /// Returns "true" if an instance is included in "this" instance, otherwise
        /// it returns "false".
        /// </summary>
        public bool ContainsInstance(InstanceId instance) {
            return instance == W;
        }

        /// <summary>
        /// This property returns the number of distinct instances combined in
        /// "this" instance, which is always one.
        /// </summary>
        public int Count {
            get {
                return 1;
            }
        }

        /// <summary>
        /// Returns the single instance held by "this" set.
        /// </summary>
        public InstanceId SoleInstance {
            get {
                return W;
            }
        }

        /// <summary>
        /// Returns "true" if the specified instance is the instance held by "this" set.
        /// </summary>
        public bool HasInstance(InstanceId instance) {
            return instance == W;
        }

        #endregion

        internal override EntryBase<InstanceId> CreateCopy() {
            return new SingleInstanceSet(this);
        }
    }
}
