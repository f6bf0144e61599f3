/*
 * Appends items built from App.RuntimeGcInfo summaries to a CompressedBuffer, with the byte layout
 * left to the item's WriteTo and reader constructor.
 */
namespace GaltaVan.Profiler.RealTime.Memory
{
    using System.IO;

    public class RealTimeRuntimeGcBuffer : CompressedBuffer<RealTimeRuntimeGcBufferItem>
    {
        internal RealTimeRuntimeGcBuffer(int itemCapacity) : base(itemCapacity)
        {
        }

        /// <summary>
        /// Returns false, telling the base class that this buffer does not support deltas; the
        /// delta and resource-delta buffers do not override this property.
        /// </summary>
        internal override bool SupportsDeltas
        {
            get { return false; }
        }

        internal override RealTimeRuntimeGcBufferItem CreateItem(App.EntryDataReader reader, int bytesRemaining)
        {
            return new RealTimeRuntimeGcBufferItem(reader, bytesRemaining);
        }

        internal override void WriteItem(BinaryWriter writer, RealTimeRuntimeGcBufferItem item)
        {
            item.WriteTo(writer);
        }

        internal void Add(int threadId, App.RuntimeGcInfo summary)
        {
            RealTimeRuntimeGcBufferItem item = new RealTimeRuntimeGcBufferItem(summary);

            WriteItem(threadId, item);
        }
    }
}
