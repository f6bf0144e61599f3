/*
 * Holds two small data types: InstanceIdSnapshot, which keeps instance ids as an array together
 * with an IndexFullyHeldBy value that starts at -1, and ResourceKey2, a read-only pair of uint ids
 * exposed as Low and High. The snapshot keeps the passed collection itself when it is already an
 * array and otherwise converts it with CollectionConverter.ToArray.
 */
namespace App
{
    using System.Collections.Generic;

    using GaltaVan.Profiler.Memory;
    using TypeInstanceId = Graph.InstanceId;

    internal class InstanceIdSnapshot
    {
        private TypeInstanceId[]  instances;
        private int indexFullyHeldBy;

        internal InstanceIdSnapshot(ICollection<TypeInstanceId> instanceIds)
        {
            // When the caller passes an array, that same array object is stored, so later changes
            // made through either reference are shared.
            this.Instances = instanceIds as TypeInstanceId[];
            if (this.Instances == null)
            {
                this.Instances = CollectionConverter.ToArray<TypeInstanceId>(instanceIds);
            }

            // The starting value -1 lies outside every valid array index.
            this.IndexFullyHeldBy = -1;
        }

        internal TypeInstanceId[]  Instances
        {
            get
            {
                return this.instances;
            }

            set
            {
                this.instances = value;
            }
        }

        internal int IndexFullyHeldBy
        {
            get
            {
                return this.indexFullyHeldBy;
            }

            set
            {
                this.indexFullyHeldBy = value;
            }
        }
    }

    internal struct ResourceKey2
    {
        internal const uint Empty = 0;

        private readonly uint id0;

        private readonly uint id1;

        /// <summary>
        /// Low returns id0 and High returns id1, matching the constructor argument order.
        /// </summary>
        internal ResourceKey2(uint id0, uint id1)
        {
            this.id0 = id0;
            this.id1 = id1;
        }

        internal uint Low
        {
            get
            {
                return this.id0;
            }
        }

        internal uint High
        {
            get
            {
                return this.id1;
            }
        }
    }
}
