/*
 * Builds a resource instance from an entry reader, reading and resolving its name only when asked,
 * and serializes it as the base fields followed by the size.
 */
namespace GaltaVan.Profiler.Memory.ResourceTracker
{
	using System;
	using System.IO;

	using App;
	using GaltaVan.Profiler.Memory;

	public class StdResourceInstance : ResourceInstanceBase
	{
        internal StdResourceInstance(EntryDataReader reader, bool resolveName, int stackId, AllocationSite allocationSite)
            : base(reader, stackId, allocationSite)
		{
			if (resolveName)
			{
                ResolveName(reader.ReadName());
			}
		}

        internal override void Serialize(BinaryWriter writer)
		{
            base.Serialize(writer);

			// A size of zero or less adds no bytes after the base fields.
			if (Size > 0)
			{
				writer.Write(Size);
			}
		}
	}
}
