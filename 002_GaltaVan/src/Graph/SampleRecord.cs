/*
 * Holds an id, a time span and two integers, kind and depth, built from values or read from a kA
 * stream, and written back with a BinaryWriter.
 */
using System;
namespace Graph;
internal sealed class SampleRecord {
    private uint id;
    private TimeSpan time;
    private int kind;
    private int depth;
    internal SampleRecord(uint id, TimeSpan time, int kind, int depth) {
        this.id = id;
        this.time = time;
        this.kind = kind;
        this.depth = depth;
    }
    internal SampleRecord(kA reader) {
        id = reader.M();
        time = TimeSpan.FromTicks(reader.h());
        kind = reader.Y();
        depth = reader.Y();
    }
    internal uint GetId() {
        return id;
    }
    internal int GetKind() {
        return kind;
    }
    internal int GetDepth() {
        return depth;
    }
    /// <summary>
    /// Writes fields in the order the kA constructor reads them, storing time as its tick count for
    /// TimeSpan.FromTicks.
    /// </summary>
    internal void Write(System.IO.BinaryWriter writer) {
        writer.Write(id);
        writer.Write(time.Ticks);
        writer.Write(kind);
        writer.Write(depth);
    }
}
