using System;

namespace g
{
    /// <summary>
    /// An obsolete managed type that is never serialized.
    /// </summary>
    public class giS : gig
    {
        /// <summary>
        /// Initializes a new instance of giS.
        /// </summary>
        internal giS(gii id, string name, wi kind)
            : base(id, "", name, false, kind)
        {
        }

        /// <summary>
        /// This type exists only in memory and is never written to a metadata file. Any attempt to
        /// serialize it fails at once.
        /// </summary>
        internal override void kj(System.IO.BinaryWriter writer)
        {
            throw new NotImplementedException("An ObsoleteManagedType should not be serialized.");
        }
    }
}
