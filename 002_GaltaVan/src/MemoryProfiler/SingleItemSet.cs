/*
 * Represents a filter set holding exactly one InstanceRecord, the value V kept by FilterSetBase,
 * so its size, item list and membership tests all come from that one value. Copies go through a
 * private copy constructor. A nested read-only dictionary type holds one key and one value, and
 * each of its mutating members throws NotSupportedException.
 */
#pragma warning disable 1591

using System;
using System.Collections;
using System.Collections.Generic;

namespace MemoryProfiler
{
    /// <summary>
    /// Item set that holds a single instance.
    /// </summary>
    public class SingleItemSet
        : FilterSetBase<InstanceRecord>
        , IItemSet
    {
        internal SingleItemSet(ScopeHost state, InstanceScope index, InstanceRecord val, int level, int extent, int pos)
            : base(state, index, val, level, extent, pos)
        {
        }

        private SingleItemSet(SingleItemSet iset)
            : base(iset)
        { }

        public long? MaxLength
        {
            // Returns null rather than a length.
            get
            { return null; }
        }
        public System.Collections.Generic.IEnumerable<InstanceRecord> Items
        {
            // Returns a new one-element array on each call, so callers cannot change V through it.
            get
            { return new InstanceRecord[] { V }; }
        }

        public bool ContainsValue(InstanceRecord val)
        {
            // Compares with InstanceRecord's == operator, as Matches does.
            return val==V;
        }

        public int Count2
        {
            // Fixed at 1, since the set holds exactly one value.
            get
            { return 1; }
        }

        public InstanceRecord Value
        {
            get { return V; }
        }
        public bool Matches(InstanceRecord val)
        {
            return val==V;
        }

        internal override ISetCopy<InstanceRecord> CreateCopy()
        {
            return new SingleItemSet(this);
        }

        /// <summary>
        /// Fixed one-pair dictionary. Lookups succeed only for the stored key, compared with
        /// key.Equals.
        /// </summary>
        private sealed class SingleEntryDictionary<TKey, TValue>
            : IDictionary<TKey, TValue>
        {
            private readonly TKey key;
            private readonly TValue storedValue;

            public SingleEntryDictionary(TKey key, TValue value)
            {
                this.key=key;
                this.storedValue=value;
            }

            public int Count
            {
                get { return 1; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public ICollection<TKey> Keys
            {
                // Each call returns a fresh one-element array. Arrays used as ICollection are
                // read-only, so adding to them throws NotSupportedException.
                get { return new TKey[] { key }; }
            }

            public ICollection<TValue> Values
            {
                get { return new TValue[] { storedValue }; }
            }

            public TValue this[TKey k]
            {
                get
                {
                    // A wrong key throws KeyNotFoundException; TryGetValue is the path that does
                    // not throw.
                    if (key.Equals(k)) {
                        return storedValue;
                    }
                    throw new KeyNotFoundException();
                }
                set { throw new NotSupportedException(); }
            }

            public void Add(TKey k, TValue v)
            {
                throw new NotSupportedException();
            }

            public void Add(KeyValuePair<TKey, TValue> item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(KeyValuePair<TKey, TValue> item)
            {
                // Values are compared with object.Equals, so a null stored value or a null item
                // value compares without throwing.
                return key.Equals(item.Key) && object.Equals(storedValue, item.Value);
            }

            public bool ContainsKey(TKey k)
            {
                return key.Equals(k);
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
                // Writes one slot, so arrayIndex must lie within the array.
                array[arrayIndex]=new KeyValuePair<TKey, TValue>(key, storedValue);
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                yield return new KeyValuePair<TKey, TValue>(key, storedValue);
            }

            public bool Remove(TKey k)
            {
                throw new NotSupportedException();
            }

            public bool Remove(KeyValuePair<TKey, TValue> item)
            {
                throw new NotSupportedException();
            }

            public bool TryGetValue(TKey k, out TValue v)
            {
                if (key.Equals(k)) {
                    v=storedValue;
                    return true;
                }
                // A missing key sets v to default(TValue) and returns false.
                v=default(TValue);
                return false;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                yield return new KeyValuePair<TKey, TValue>(key, storedValue);
            }
        }
    }
}
