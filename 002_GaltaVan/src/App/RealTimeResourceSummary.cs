namespace App
{
    using System;
    using GaltaVan.Profiler.RealTime;
    using GaltaVan.Profiler.RealTime.Memory;

    /// <summary>
    /// Read-only buffer for the older record layout; capacity zero because it is only filled by
    /// reading stored data.
    /// </summary>
    internal class ObsoleteResourceGcBuffer : CompressedBuffer<ObsoleteRealTimeResourceGcBufferItem>
    {
        internal ObsoleteResourceGcBuffer()
            : base(0)
        {
        }

        /// <summary>
        /// Deserialize an item from the buffer.
        /// </summary>
        internal override ObsoleteRealTimeResourceGcBufferItem CreateItem(EntryDataReader reader, int bytesRemaining)
        {
            return new ObsoleteRealTimeResourceGcBufferItem(reader, bytesRemaining);
        }

        /// <summary>
        /// Writing obsolete items is not supported.
        /// </summary>
        internal override void WriteItem(System.IO.BinaryWriter writer, ObsoleteRealTimeResourceGcBufferItem item)
        {
            // Only reading this format is supported, so any write attempt fails here instead of
            // producing records in the old layout.
            throw new InvalidOperationException();
        }
    }
}

namespace GaltaVan.Profiler.RealTime.Memory
{
    using System;
    using GaltaVan.Metadata.Native;

    /// <summary>
    /// Entry in memory/resource summary.
    /// </summary>
    public struct ObsoleteRealTimeResourceGcBufferItem : IEquatable<ObsoleteRealTimeResourceGcBufferItem>
    {
        /// <summary>
        /// Number of bytes of the serialized data.
        /// </summary>
        internal const int RecordSize = 28;

        internal int LiveInstances;
        internal long LiveBytes;

        // Amount and size relative to an association
        internal int AssociatedInstances;
        internal long AssociatedBytes;

        internal int Reports;

        /// <summary>
        /// Fields must be read in exactly the order WriteTo writes them; bytesRemaining is not
        /// checked here.
        /// </summary>
        internal ObsoleteRealTimeResourceGcBufferItem(App.EntryDataReader reader, int bytesRemaining)
        {
            LiveInstances = reader.ReadInt32();
            LiveBytes = reader.ReadInt64();
            AssociatedInstances = reader.ReadInt32();
            AssociatedBytes = reader.ReadInt64();
            Reports = reader.ReadInt32();
        }

        internal void WriteTo(System.IO.BinaryWriter writer)
        {
            writer.Write(LiveInstances);
            writer.Write(LiveBytes);
            writer.Write(AssociatedInstances);
            writer.Write(AssociatedBytes);
            writer.Write(Reports);
        }

        /// <summary>
        /// Gets the live amount.
        /// </summary>
        public int LiveInstancesCount
        {
            get { return LiveInstances; }
        }

        /// <summary>
        /// Gets the live bytes amount.
        /// </summary>
        public long LiveBytesCount
        {
            get { return LiveBytes; }
        }

        /// <summary>
        /// Gets the associated live amount.
        /// </summary>
        public int AssociatedLiveInstancesCount
        {
            get { return AssociatedInstances; }
        }

        /// <summary>
        /// Gets the associated live bytes amount.
        /// </summary>
        public long AssociatedLiveBytesCount
        {
            get { return AssociatedBytes; }
        }

        /// <summary>
        /// Gets the report count.
        /// </summary>
        public int ReportCount
        {
            get { return Reports; }
        }

        /// <summary>
        /// Returns TRUE if the other item is equal to this item.
        /// </summary>
        public bool Equals(ObsoleteRealTimeResourceGcBufferItem other)
        {
            // Reports is left out, so two items that differ only in report count compare equal.
            return LiveInstances == other.LiveInstances && LiveBytes == other.LiveBytes
                && AssociatedInstances == other.AssociatedInstances
                && AssociatedBytes == other.AssociatedBytes;
        }
    }


    /// <summary>
    /// Collects the last deltas of many resource entries into one running total, written out per
    /// thread on Flush.
    /// </summary>
    public class RealTimeResourceSummaryEntry : RealTimeResourceEntry
    {
        private App.ResourceSummaryTotals lastItem;

        internal RealTimeResourceSummaryEntry(int key, App.RuntimeContext allocationItem)
            : base((UnmanagedResource)null, key, allocationItem)
        {
        }

        internal RealTimeResourceSummaryEntry(App.RuntimeContext gcItem)
            : base(gcItem, (UnmanagedResource)null)
        {
        }

        internal void AccumulateLastDelta(RealTimeResourceEntry entry)
        {
            // Only the most recent delta of the entry is added, so calling this twice for one
            // entry between flushes counts it twice.
            RealTimeResourceDeltaBufferItem lastItem = entry.DeltaBuffer.LastItem.Item;

            this.lastItem.Accumulate(lastItem);
        }

        internal void Flush(int threadId)
        {
            // The totals are appended before being reset; swapping these steps would write an
            // empty record.
            AppendItemTimes(threadId, ref lastItem);

            // Clear info on items
            lastItem = new App.ResourceSummaryTotals();
        }
    }
}
