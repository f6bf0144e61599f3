/*
 * A struct that pairs a Scope with a HybridInstanceSet through plain properties; as a value type,
 * each assignment copies both references.
 */
namespace Metadata {
    /// <summary>
    /// Pairs a scope with an instance set.
    /// </summary>
    public struct SetPair {
        private Scope scope;
        private HybridInstanceSet set;

        public Scope Scope {
            get {
                return scope;
            }
            set {
                scope = value;
            }
        }
        public HybridInstanceSet Set {
            get {
                return set;
            }
            set {
                set = value;
            }
        }
    }
}
