/*
 * Records per-thread snapshots of collection level, GC count, report count and cumulative
 * allocated bytes in a CompressedBuffer. Each item is serialized through its own WriteTo and
 * rebuilt from the reader in CreateItem.
 */
namespace GaltaVan.Profiler.RealTime.Memory
{
    public class RealTimeDeltaBuffer : CompressedBuffer<RealTimeDeltaBufferItem>
    {
        internal RealTimeDeltaBuffer(int itemCapacity)
            : base(itemCapacity)
        {
        }

        internal override RealTimeDeltaBufferItem CreateItem(App.EntryDataReader reader, int bytesRemaining)
        {
            return new RealTimeDeltaBufferItem(reader, bytesRemaining);
        }

        internal override void WriteItem(System.IO.BinaryWriter writer, RealTimeDeltaBufferItem item)
        {
            item.WriteTo(writer);
        }

        /// <summary>
        /// The four values are copied unchanged into a new item, which is passed with the thread id
        /// to the base class's WriteItem overload.
        /// </summary>
        internal void Add(int threadId, int newLevel, long newGcCount, int newReportCount, long newAllocatedBytesCount)
        {
            RealTimeDeltaBufferItem item = new RealTimeDeltaBufferItem
            {
                CollectionLevel = newLevel,
                GCCounter = newGcCount,
                ReportCounter = newReportCount,
                CumAllocatedBytesCount = newAllocatedBytesCount
            };

            WriteItem(threadId, item);
        }
    }

}
