/*
 * Value key made of an index and a sequence number; the Equals overloads and the == and !=
 * operators all treat two keys as equal only when both fields match.
 */
using System;
using System.Runtime.InteropServices;

namespace Definitions
{
    [StructLayout(LayoutKind.Auto, Pack = 4)]
    public struct EntryKey : IEquatable<EntryKey>
    {
        public EntryKey(int index, long sequence)
        {
            Index = index;
            Sequence = sequence;
        }

        public bool Equals(EntryKey other)
        {
            return Index == other.Index && Sequence == other.Sequence;
        }

        public override bool Equals(object obj)
        {
            return obj is EntryKey && Equals((EntryKey)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only the low 32 bits of Sequence, so Sequence 4294967301 hashes to 5, and
            // keys that differ only in Index share a hash.
            return (int)Sequence;
        }

        public static bool operator ==(EntryKey left, EntryKey right)
        {
            return left.Index == right.Index && left.Sequence == right.Sequence;
        }

        public static bool operator !=(EntryKey left, EntryKey right)
        {
            return left.Index != right.Index || !(left.Sequence == right.Sequence);
        }

        public readonly int Index;

        public readonly long Sequence;
    }
}
