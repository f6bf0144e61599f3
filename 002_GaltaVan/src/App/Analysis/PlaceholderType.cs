using System;
using System.IO;

namespace App.Analysis
{
    /// <summary>
    /// Provides a dummy managed type for obsolete/non-default specific types.
    /// </summary>
    public class PlaceholderType : ManagedType
    {
        internal PlaceholderType(TypeToken typeId, string name, ElementKind typeKind)
            : base(typeId, "", name, false, typeKind)
        {
        }

        /// <summary>
        /// Placeholder types are never written to the stream, so a type graph that reaches one
        /// cannot be serialized.
        /// </summary>
        internal override void WriteContent(BinaryWriter writer)
        {
            // Should not be serialized.
            throw new NotImplementedException("An ObsoleteManagedType should not be serialized.");
        }
    }
}
