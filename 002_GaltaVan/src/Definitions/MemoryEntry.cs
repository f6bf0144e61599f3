/*
 * Holds one aggregated memory record: an owner, a kind, an optional value (string, int,
 * ModuleIdentity or null) and a running byte total. Equality and hashing cover owner, kind and
 * value but not the total, so a hash table can fold many regions into one entry and grow it
 * through AddSize. The reading constructor and Write handle the same fields in the same order:
 * owner, kind, a tagged value and the total.
 */
using System;
using System.IO;

namespace Definitions {
    public sealed partial class MemoryEntry {
        private MemoryOwner owner;
        private ItemKind type;
        private object data;
        private int hashCode;
        private long totalSize;
        internal static char[] ScratchBuffer;

        internal MemoryEntry(MemoryOwner owner, ItemKind type, object data) {
            SetFields(owner, type, data);
        }
        internal MemoryEntry(MemoryOwner owner, ItemKind type, object data, long size) {
            SetFields(owner, type, data);
            totalSize = size;
        }
        /// <summary>
        /// Version 784 and later store a tagged value, while older streams store a plain string in
        /// which an empty string means no value. Version 660 and later read the size with T(), and
        /// older ones read it with r().
        /// </summary>
        internal MemoryEntry(BinaryDataReader reader, int version, MetadataContext context) {
            MemoryOwner entryOwner = (MemoryOwner)reader.r();
            ItemKind entryType = (ItemKind)reader.r();
            object entryData = null;
            if (version >= 784) {
                entryData = ReadValue(reader, context);
            } else {
                string text = reader.O();
                if (text.Length > 0) {
                    entryData = text;
                }
            }
            SetFields(entryOwner, entryType, entryData);
            if (version >= 660) {
                totalSize = reader.T();
            }
            else {
                totalSize = reader.r();
            }
        }

        private static object ReadValue(BinaryDataReader reader, MetadataContext context) {
            object result;
            // The tag read first selects the value's type. Any tag outside the four handled kinds
            // ends the read with an IOException.
            switch ((EntryValueKind)reader.x()) {
                case EntryValueKind._string:
                    result = reader.O();
                    break;
                case EntryValueKind._int:
                    result = reader.r();
                    break;
                case EntryValueKind._MemorySite:
                    uint id = reader.Q();
                    result = context.x(id);
                    break;
                case EntryValueKind._null:
                    result = null;
                    break;
                default:
                    throw new IOException("Unexpected data type when reading MemoryEntry.");
            }
            return result;
        }

        /// <summary>
        /// Leaves every field at its default. Callers fill it through SetFields, which is how
        /// MemoryTracker.GetEntries uses it as a reusable lookup key.
        /// </summary>
        internal MemoryEntry() {
        }
        internal void SetFields(MemoryOwner owner, ItemKind type, object data) {
            this.owner = owner;
            this.type = type;
            this.data = data;
            // The hash is cached here, so any change of owner, kind or value must go through
            // SetFields. Example: owner 1, kind 2 and a null value give 1 + 2 * 73 + 0 = 147.
            hashCode = (int) owner + (int)type * 73 + (data != null ? data.GetHashCode() : 0);
        }
        internal void AddSize(long size) {
            totalSize += size;
        }
        public override int GetHashCode() {
            return hashCode;
        }
        /// <summary>
        /// The total size is left out, so entries with equal owner, kind and value match whatever
        /// bytes each has accumulated.
        /// </summary>
        public override bool Equals(object obj) {
            MemoryEntry other = obj as MemoryEntry;
            return other != null && (other.owner == owner && other.type == type && object.Equals(other.data, data));
        }
        public long TotalSize {
            get {
                return totalSize;
            }
        }
        public ItemKind Type {
            get {
                return type;
            }
        }
        public MemoryOwner Owner {
            get {
                return owner;
            }
        }
        public object Value {
            get {
                return data;
            }
        }
        public string StringValue {
            get {
                string text = data as string;
                if (text == null)
                    return "";
                return text;
            }
        }

        public ModuleIdentity StackTrace
        {
            get {
                return data as ModuleIdentity;
            }
        }

        public int IntValue
        {
            get {
                if (data is int)
                    return (int)data;
                return 0;
            }
        }

        /// <summary>
        /// Writes owner and kind as ints, then a tag byte with its payload, then the total as a
        /// long. The tag is 1 for a string, 2 for an int, 3 for a ModuleIdentity (written as its
        /// generation) and 0 for anything else, including null.
        /// </summary>
        internal void Write(BinaryWriter writer) {
            writer.Write((int)owner);
            writer.Write((int)type);
            if (data is string) {
                writer.Write((byte)1);
                writer.Write((string)data);
            }
            else if (data is int) {
                writer.Write((byte)2);
                writer.Write((int)data);
            }
            else if (data is ModuleIdentity) {
                writer.Write((byte)3);
                writer.Write(((ModuleIdentity)data).GetGeneration());
            }
            else {
                writer.Write((byte)0);
            }
            writer.Write(totalSize);
        }
    }
}
