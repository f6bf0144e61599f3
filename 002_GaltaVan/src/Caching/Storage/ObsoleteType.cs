using System;
using System.IO;

namespace Caching.Storage
{
    public class ObsoleteType : ManagedType
    {
        /// <summary>
        /// The name is always empty and the full name is taken as already resolved.
        /// </summary>
        internal ObsoleteType(TypeToken token, string fullName, TypeKind   elementType) : base(token, "", fullName, false, elementType) { }
        /// <summary>
        /// Always throws; types of this class cannot be written.
        /// </summary>
        internal override void WriteBody(System.IO.BinaryWriter output) { throw new System.NotImplementedException("An ObsoleteManagedType should not be serialized."); }
    }
}
