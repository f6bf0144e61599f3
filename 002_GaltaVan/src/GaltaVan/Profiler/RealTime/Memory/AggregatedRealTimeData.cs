#pragma warning disable 1591
using App;
using GaltaVan.Metadata.Managed;
namespace GaltaVan.Profiler.RealTime.Memory
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The aggregated real-time type data.
    /// </summary>
    public sealed class AggregatedRealTimeTypeData : AggregatedRealTimeEntryData
    {
        private ManagedTypeId _typeId;

        internal AggregatedRealTimeTypeData(ManagedTypeId _typeId)
        {
            this._typeId = _typeId;
        }

        internal AggregatedRealTimeTypeData(EntryDataReader reader)
        {
            // The constructor calls a virtual method, but the class is sealed, so no further
            // override can run on an unfinished object.
            this.ReadFrom(reader);
        }

        internal override void ReadFrom(EntryDataReader reader)
        {
            base.ReadFrom(reader);
            // The id travels as a raw 32-bit value and is rebuilt into a ManagedTypeId; WriteTo
            // emits it through ToUInt32.
            uint typeId = reader.ReadUInt32();
			_typeId = new ManagedTypeId(typeId);
        }

        internal override void WriteTo(BinaryWriter writer)
        {
            // The type id is written after the base fields, matching ReadFrom, which reads the
            // base fields first; swapping either side misaligns every later record in the stream.
            base.WriteTo(writer);
            writer.Write(_typeId.ToUInt32());
        }

        #region Properties

		/// <summary>
		/// Gets the type identifier of the type represented by the aggregated data object.
		/// </summary>
		public ManagedTypeId TypeId
		{
			get { return _typeId; }
		}
		#endregion
	}

	/// <summary>
	/// Aggregated real-time data holding the cost of a specific resource.
	/// </summary>
	public sealed class AggregatedRealTimeResourceData : AggregatedRealTimeEntryData
	{
		private uint _resourceId;

		/// <summary>
		/// Initializes a new AggregatedRealTimeResourceData instance for a specific resource.
		/// </summary>
		/// <param name="resourceId">The ID of the resource.</param>
		internal AggregatedRealTimeResourceData(uint resourceId)
		{
			this._resourceId = resourceId;
		}

		/// <summary>
		/// Reads the binary data of an instance of this type from the specified reader.
		/// </summary>
		/// <param name="reader">The reader to read the object data.</param>
		internal AggregatedRealTimeResourceData(EntryDataReader reader)
		{
			this.ReadFrom(reader);
		}

		/// <summary>
		/// Reads the object data from the specified reader.
		/// </summary>
		/// <param name="reader">The reader that will be used to read the object.</param>
		internal override void ReadFrom(EntryDataReader reader)
		{
			uint resourceId = reader.ReadUInt32();
			_resourceId = resourceId;
			base.ReadFrom(reader);
		}

		/// <summary>
		/// The resource id is written before the base fields, the reverse of the type record, so
		/// ReadFrom must read it first; the two layouts are not interchangeable.
		/// </summary>
		internal override void WriteTo(BinaryWriter writer)
		{
            writer.Write(_resourceId);
			base.WriteTo(writer);
		}

		/// <summary>
		/// Gets the ID of the current resource.
		/// </summary>
		public uint ResourceId
		{
			get { return _resourceId; }
		}
	}
}
#pragma warning restore 1591
