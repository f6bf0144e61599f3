using System;
using System.IO;

using TypeInstanceId = Graph.InstanceId;

namespace GaltaVan.Profiler.Memory
{
    /// <summary>
    /// Base of the referrers that hold a root: its root type, its flags and the type roots.
    /// </summary>
    public abstract class RootReferrer
    {
        RootType type;
        RootFlags flags;
        TypeInstanceId[] typeRoots;

        internal RootReferrer(RootType type, RootFlags flags, TypeInstanceId[] typeRoots)
        {
            this.type = type;
            this.flags = flags;
            this.typeRoots = typeRoots;
        }

        internal abstract void WriteTo(BinaryWriter dataWriter);

        /// <summary>
        /// The base comparison: the same root type and the same flags.
        /// </summary>
        public virtual bool Matches(RootReferrer other)
        {
            return other != null && type == other.type && flags == other.flags;
        }

        public virtual int GetMatchHashCode()
        {
            return (int)type ^ (int)flags;
        }

        internal void CopyFrom(RootReferrer referrer)
        {
            this.type = referrer.type;
            this.flags = referrer.flags;
            this.typeRoots = referrer.typeRoots;
        }
    }
}
