/*
 * Extends the delta-buffer layout with live and garbage-collected instance and byte counts,
 * storing each reading as a RealTimeResourceDeltaBufferItem in a CompressedBuffer. Writing and
 * reading go through the item's WriteTo and reader constructor, so the byte layout is defined by
 * the item type alone.
 */
namespace GaltaVan.Profiler.RealTime.Memory
{
    public class RealTimeResourceDeltaBuffer : CompressedBuffer<RealTimeResourceDeltaBufferItem>
    {
        internal RealTimeResourceDeltaBuffer(int itemCapacity)
            : base(itemCapacity)
        {
        }

        internal override RealTimeResourceDeltaBufferItem CreateItem(App.EntryDataReader reader, int bytesRemaining)
        {
            return new RealTimeResourceDeltaBufferItem(reader, bytesRemaining);
        }

        internal override void WriteItem(System.IO.BinaryWriter writer, RealTimeResourceDeltaBufferItem item)
        {
            item.WriteTo(writer);
        }

        /// <summary>
        /// The first four arguments match RealTimeDeltaBuffer.Add, and the last four add live and
        /// collected counts, each instance count paired with its byte count. The filled item goes
        /// to the base WriteItem overload with the thread id.
        /// </summary>
        internal void Add(int threadId,
            int newLevel, long newGcCount, int newReportCount,
            long newAllocatedBytesCount,
            int newLiveInstancesCount, long newLiveBytesCount,
            int newGcedInstancesCount, long newGcedBytesCount)
        {
            RealTimeResourceDeltaBufferItem item = new RealTimeResourceDeltaBufferItem
            {
                CollectionLevel = newLevel,
                GCCounter = newGcCount,
                ReportCounter = newReportCount,
                CumAllocatedBytesCount = newAllocatedBytesCount,
                LiveInstancesCount = newLiveInstancesCount,
                LiveBytesCount = newLiveBytesCount,
                GcedInstancesCount = newGcedInstancesCount,
                GcedBytesCount = newGcedBytesCount
            };

            WriteItem(threadId, item);
        }
    }
}
