/*
 * Holds one memory-usage record: an owner, a kind, an optional attached value (text, int or module
 * record) and a running byte size. Equality and hashing use only owner, kind and data, never size,
 * so one entry can serve as a hashtable key while Add grows its total. The reader constructor
 * decodes a versioned binary record, and Write emits a type-tagged layout: 1 for text, 2 for int,
 * 3 for a module record token, 0 otherwise.
 */
using System;
using System.IO;

namespace Metadata {
    /// <summary>
    /// Object used to report details of allocation / ownership to tooling.
    /// </summary>
    public sealed class MemoryInfoEntry {
        private RegionOwner source;
        private RegionKind kind;
        private object data;
        private int hashCode;
        private long size;
        /// <summary>
        /// Leaves every field at its default, including hashCode 0, so Set must run before the
        /// instance is used as a lookup key.
        /// </summary>
        internal
            MemoryInfoEntry
            ()
        {}

        internal MemoryInfoEntry(RegionOwner source, RegionKind kind, object data)
        {
            Set(source, kind, data);
        }

        internal MemoryInfoEntry(RegionOwner source, RegionKind kind, object data, long size)
        {
            Set(source, kind, data);
            this.size = size;
        }

        internal MemoryInfoEntry(ReportReader reader, int version, ReportContext context)
        {
            RegionOwner entrySource = (RegionOwner)reader.J();
            RegionKind entryKind = (RegionKind)reader.J();
            object entryData = null;
            // From version 784 on, data carries a type tag. Earlier versions store only a string,
            // where an empty string means no data.
            if (version >= 784)
            {
                entryData = ReadData(reader, context);
            }
            else
            {
                string text = reader.G();
                // Storing null for an empty string makes such an entry equal to one built with
                // null data.
                if (text.Length > 0)
                {
                    entryData = text;
                }
            }
            Set(entrySource, entryKind, entryData);
            // From version 660 the size is read with K, and earlier with J. Either result is
            // stored in the long field.
            if (version >= 660)
            {
                size = reader.K();
            }
            else
            {
                size = reader.J();
            }
        }

        /// <summary>
        /// Type of the data stored with an entry.
        /// </summary>
        private enum DataKind
        {
            None = 0,
            Text = 1,
            Number = 2,
            Token = 3
        }

        private
            static
            object ReadData(ReportReader reader,
                                              ReportContext context)
        {
            object result;
            DataKind dataKind = (DataKind)reader.m();
            switch (dataKind)
            {
            case DataKind.Text:
                result = reader.G();
                break;
            case DataKind.Number:
                result = reader.J();
                break;
            case DataKind.Token:
                uint token = reader.B();
                result = context.E(token);
                break;
            case DataKind.None:
                result = null;
                break;
            // Any tag outside 0–3 aborts the read rather than guessing a payload.
            default:
                throw new IOException(
                    "Unexpected data type when reading MemoryEntry.");
            }
            return result;
        }

        internal
            void Set(RegionOwner source,
                                   RegionKind kind,
                                   object data) {
            this.source = source;
            this.kind = kind;
            this.data = data;
            // Worked example: source 2, kind 3 and null data give 2 + 3*73 + 0 = 221. Overflow
            // wraps in the default unchecked context.
            hashCode = ((int) source) + ((int) kind)*73 + (data !=  null ? data.GetHashCode() : 0);
        }

        internal void Add(long amount) {
            // Only size changes here, so the cached hash stays valid and the entry remains
            // findable in the hashtable that holds it.
            size += amount;
        }

        public override int GetHashCode() {
            return hashCode;
        }

        public override bool Equals(object obj) {
            MemoryInfoEntry other = obj as MemoryInfoEntry;
            // Size is ignored. Object.Equals also treats two null data values as equal.
            return ((other !=  null) && (other.source == source && other.kind == kind && Object.Equals(other.data, data)));
        }

        /// <summary>
        /// Total number of bytes being used.
        /// </summary>
        public long Size { get { return size; } }

        /// <summary>
        /// Owner or general type of memory block
        /// </summary>
        public RegionKind Kind { get { return kind; } }

        /// <summary>
        /// Memory type of the block
        /// </summary>
        public RegionOwner Source { get { return source; } }

        /// <summary>
        /// Object which owns the unmanaged memory allocation.
        /// </summary>
        public object Data { get { return data; } }

        /// <summary>
        /// A string name corresponding to the owner of the block
        /// </summary>
        public string Text
        {
            get
            {
                String text = data as String;
                // Any non-string data, including null, yields an empty string rather than null.
                return text ?? "";
            }
        }

        /// <summary>
        /// Module record owning the block, if any
        /// </summary>
        public ModuleRecord Record { get { return data as ModuleRecord; } }

        /// <summary>
        /// A numeric identifier corresponding to a block of memory.
        /// </summary>
        public Int32 Number
        {
            get
            {
                // Only a boxed Int32 counts. Other numeric types and a module record both yield 0.
                if (data is Int32)
                {
                    return (Int32)data;
                }
                else
                {
                    return 0;
                }
            }
        }

        internal
            void Write(BinaryWriter writer)
        {
            writer.Write((Int32) source);
            writer.Write((Int32) kind);
            // Data of any type other than these three, and null, is written as tag 0 with no
            // payload.
            if (data is String)
            {
                writer.Write((Byte) 1);
                writer.Write((String) data);
            }
            else if (data is int)
            {
                writer.Write((Byte) 2);
                writer.Write((Int32) data);
            }
            else if (data is ModuleRecord)
            {
                writer.Write((Byte) 3);
                writer.Write(((ModuleRecord) data).GetToken());
            }
            else
            {
                writer.Write((Byte) 0);
            }
            // Size is written last, after the optional payload.
            writer.Write(size);
        }
    }
}
