 /*
  * Keeps one object-reference count for each full garbage collection entry, in a buffer built on
  * CompressedBuffer. Each item holds a single int, which is written to and read from binary
  * streams as one 32-bit integer. The buffer reports itself as not compressed. AddItem wraps a
  * count in an item and passes it, with an id, to the base InternalAddItem.
  */
 using System;using System.Collections.Generic;using System.Text;using System.IO;using System.Diagnostics;using GaltaVan.Profiler.RTCommon;namespace GaltaVan.Profiler.RealTime.Memory{public struct RealTimeRuntimeFullGcBufferItem:System.IEquatable<RealTimeRuntimeFullGcBufferItem>{internal const int ObjectReferenceSize=4;private int objectReferencesCount;internal RealTimeRuntimeFullGcBufferItem(int objectReferencesCount){this.objectReferencesCount=objectReferencesCount;}internal RealTimeRuntimeFullGcBufferItem(App.EntryDataReader reader,int readBufferLength){objectReferencesCount=reader.ReadInt32();}internal void Write(BinaryWriter writer){writer.Write(objectReferencesCount);}public int ObjectReferencesCount{get{return objectReferencesCount;}}bool IEquatable<RealTimeRuntimeFullGcBufferItem>.Equals(RealTimeRuntimeFullGcBufferItem other){return false;
}}public class RealTimeRuntimeFullGcBuffer:CompressedBuffer<RealTimeRuntimeFullGcBufferItem>{internal RealTimeRuntimeFullGcBuffer(int capacity):base(capacity){}internal override bool IsCompressed{get{return false;}}
/// <summary>
/// Reads exactly one Int32 per item. This matches the four bytes WriteItem emits, so the two
/// formats must change together.
/// </summary>
internal override RealTimeRuntimeFullGcBufferItem CreateItem(App.EntryDataReader reader,int readBufferLength){return new RealTimeRuntimeFullGcBufferItem(reader,readBufferLength);}
/// <summary>
/// Delegates to the item, which calls BinaryWriter.Write(int) and writes four little-endian bytes
/// that CreateItem reads back.
/// </summary>
internal override void WriteItem(BinaryWriter writer,RealTimeRuntimeFullGcBufferItem item){item.Write(writer);
}internal void AddItem(int id,int objectReferencesCount){RealTimeRuntimeFullGcBufferItem item=new RealTimeRuntimeFullGcBufferItem(objectReferencesCount);InternalAddItem(id,item);}}}
