/*
 * Represents a GC root held through a GC handle, identified by the handle's instance id. Two such
 * referrers match only when both are handle referrers with equal ids and the base comparison also
 * succeeds.
 */
using System;
using System.IO;

using TypeInstanceId = Graph.InstanceId;

namespace GaltaVan.Profiler.Memory
{
    public sealed class GCHandleRootReferrer : RootReferrer
    {
        TypeInstanceId gcHandleInstanceId;

        internal GCHandleRootReferrer(TypeInstanceId gcHandleInstanceId, RootFlags flags, TypeInstanceId[] typeRoots)
            : base(RootType.GCHandle, flags, typeRoots)
        {
            this.gcHandleInstanceId = gcHandleInstanceId;
        }

        public TypeInstanceId GcHandleInstanceId => gcHandleInstanceId;

        internal override void WriteTo(BinaryWriter dataWriter)
        {
            dataWriter.Write(gcHandleInstanceId.GetValue());
        }

        public override bool Matches(RootReferrer other)
        {
            // Any other referrer subclass gives null here, so it never matches.
            var otherHandle = other as GCHandleRootReferrer;
            if(otherHandle != null)
            {
                if (gcHandleInstanceId == otherHandle.gcHandleInstanceId)
                    return base.Matches(other);

            }

            return false;
        }

        public override int GetMatchHashCode()
        {
            // Combines the base hash with the handle id's hash, the same two parts that Matches
            // compares.
            return base.GetMatchHashCode() + gcHandleInstanceId.GetHashCode();
        }

        internal void CopyFrom(GCHandleRootReferrer referrer)
        {
            base.CopyFrom(referrer);
        }   
    }
}
