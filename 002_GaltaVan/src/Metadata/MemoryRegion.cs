namespace Metadata {
    /// <summary>
    /// Class used to manage attribute regions of the unmanaged address space
    /// to mapped ELTENOR defined reasons.
    /// </summary>
    internal sealed class MemoryRegion {

        private RegionKind kind;
        private RegionOwner source;
        private ulong start;
        private ulong size;
        private object tag;
        private bool synthetic;

        internal MemoryRegion (RegionOwner source, RegionKind kind, ulong start, ulong size, object tag, bool synthetic)
        {
            this.source = source;
            this.kind = kind;
            this.start = start;
            this.size = size;
            this.tag = tag;
            this.synthetic = synthetic;
        }

         /// <summary>
        ///<see cref="RegionOwner"/>
         /// </summary>
        internal RegionOwner GetSource () {
            return source;
        }

        /// <summary>
        /// <see cref="RegionKind"/>
        /// </summary>
        internal RegionKind GetKind () {
            return kind;
        }

        /// <summary>
        /// Base address of the region
        /// </summary>
        internal ulong GetStart () {
            return start;
        }

        /// <summary>
        /// Base + Length of the region
        /// </summary>
        internal ulong GetEnd () {
            // Unchecked ulong addition, so a region reaching the top of the address space wraps
            // around.
            return start + size;
        }

        /// <summary>
        /// Length of the region in bytes.
        /// </summary>
        internal ulong GetSize () {
            return size;
        }

        /// <summary>
        /// The object which is believed to own this range.
        /// </summary>
        internal object GetTag () {
            return tag;
        }

        /// <summary>
        /// The owner of the region as a module record, if it is one; otherwise null.
        /// </summary>
        internal ModuleRecord GetSymbolData () {
            // Null when the tag is a string or missing.
            return tag as ModuleRecord;
        }

        /// <summary>
        /// Containing range was split by the working set.
        /// </summary>
        internal bool IsSynthetic () {
            return synthetic;
        }
    }
}
