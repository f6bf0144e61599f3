/*
 * Holds two booleans set once in the constructor and exposed through getters only, so a flags
 * instance cannot change after it is created.
 */
namespace MemoryProfiler {
    /// Flags describing how a snapshot was collected.
    public class SnapshotFlags {
        private bool isReadOnly;
        private bool isCached;

        internal SnapshotFlags(bool a, bool b) {
            isReadOnly = a;
            isCached = b;
        }

        public bool IsReadOnly {
            get {
                return isReadOnly;
            }
        }

        public bool IsCached {
            get {
                return isCached;
            }
        }
    }
}
