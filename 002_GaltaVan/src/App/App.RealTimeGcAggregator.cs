/*
 * Connects the type-level entry and its two buffer item kinds to the generic GC aggregator base.
 * The overrides give the base each entry's ordinary GC and full-GC compressed buffers, and read
 * counts from individual buffered items. Live and disposed counts come from full-GC items, while
 * finalized and undisposed counts come from ordinary GC items.
 */
#pragma warning disable 1591

using GaltaVan.Profiler.RealTime.Memory;
using GaltaVan.Profiler.Memory;

namespace App
{
    class RealTimeTypeGcAggregator : RealTimeGcAggregator<RealTimeTypeEntry, RealTimeTypeGcBufferItem, RealTimeTypeFullGcBufferItem>
    {
        /// <summary>
        /// The id, enabled flag and size are passed to the base unchanged.
        /// </summary>
        internal RealTimeTypeGcAggregator(int id, bool enabled, 
            int size)
            : base(id, enabled, size)
        {
        }

        protected override GaltaVan.Profiler.RealTime.CompressedBuffer<RealTimeTypeGcBufferItem> GetGcBuffer(RealTimeTypeEntry entry)
        {
            return entry.GcBuffer;
        }

        protected override GaltaVan.Profiler.RealTime.CompressedBuffer<RealTimeTypeFullGcBufferItem> GetFullGcBuffer(RealTimeTypeEntry entry)
        {
            return entry.FullGcBuffer;
        }

        protected override ExtendedSize GetLiveCounts(ref RealTimeTypeFullGcBufferItem item)
        {
            // Instance count goes first and byte count second, matching the order in the item's
            // fields.
            return new ExtendedSize(item.LiveInstancesCount, item.LiveBytesCount);
        }

        protected override int GetDisposedInstancesCount(ref RealTimeTypeFullGcBufferItem item)
        {
            return item.DisposedInstancesCount;
        }

        protected override int GetFinalizedInstancesCount(ref RealTimeTypeGcBufferItem item)
        {
            return item.FinalizedInstancesCount;
        }

        protected override int GetUndisposedInstancesCount(ref RealTimeTypeGcBufferItem item)
        {
            return item.UndisposedInstancesCount;
        }
    }
}

#pragma warning restore 1591
