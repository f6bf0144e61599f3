/*
 * Entry for exactly one ProfiledInstance, stored in r, that answers the same membership, count and
 * per-type map queries as DifferenceSet, but with fixed results instead of cached totals. Its type
 * key comes from session.Pf followed by session.Y.cR, the same chain that
 * DifferenceSet.EnsureTotals uses for each member. BuildMap wraps the result in the nested
 * read-only SingleKeyDictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Analysis
{
    public partial class SingleEntry : EntryBase<ProfiledInstance>, DictNode
    {
        internal SingleEntry(EntryRegistry registry, NodeFlags flags, ProfiledInstance item, int first, int second, int third)
            : base(registry, flags, item, first, second, third)
        {
        }

        private SingleEntry(SingleEntry other)
            : base(other)
        {
        }

        public long? OptionalLength
        {
            get
            {
                // No total is kept for a single entry, so this returns null, unlike
                // DifferenceSet.TotalValue.
                return null;
            }
        }

        public IEnumerable<ProfiledInstance> Items
        {
            get
            {
                // A new one-element array is built on each read.
                return new ProfiledInstance[]
                {
                    this.r
                };
            }
        }

        public bool ContainsItem(ProfiledInstance item)
        {
            // Compares with the == operator of ProfiledInstance; IsMember below does the same.
            return item == this.r;
        }

        public int ItemCount
        {
            get
            {
                return 1;
            }
        }

        public ProfiledInstance SoleItem
        {
            get
            {
                return this.r;
            }
        }

        public ManagedType ResolveKey(SyncSession session)
        {
            // Nothing is cached: each call repeats both session lookups.
            ItemInfo info = session.Pf(this.r);
            return session.Y.cR(info.Q);
        }

        public bool IsMember(ProfiledInstance item)
        {
            return item == this.r;
        }

        public IDictionary<ManagedType, Accumulator> BuildMap(SyncSession session)
        {
            ItemInfo info = session.Pf(this.r);
            ManagedType key = session.Y.cR(info.Q);
            // The accumulator is constructed with 1 and info.y. Each call returns a new read-only
            // dictionary, so callers cannot add other types to it.
            return new SingleKeyDictionary<ManagedType, Accumulator>(key, new Accumulator(1, info.y));
        }

        internal override EntryCopyBase<ProfiledInstance> CreateCopy()
        {
            // Copies go through the private copy constructor, which defers to the base copy
            // constructor.
            return new SingleEntry(this);
        }

        #region Nested Type: SingleKeyDictionary
        private sealed partial class SingleKeyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
        {
            /// <summary>
            /// Holds one key in O and one value in D. Every mutating member below throws
            /// NotSupportedException, so the pair stays fixed after construction.
            /// </summary>
            public SingleKeyDictionary(TKey key, TValue value)
            {
                this.O = key;
                this.D = value;
            }

            #region IDictionary<TKey,TValue> Members
            public int Count
            {
                get
                {
                    return 1;
                }
            }

            public bool IsReadOnly
            {
                get
                {
                    return true;
                }
            }

            public ICollection<TKey> Keys
            {
                get
                {
                    // Keys and Values return new arrays. As ICollection views, arrays are
                    // fixed-size and reject Add or Remove with NotSupportedException.
                    return new TKey[]
                    {
                        this.O
                    };
                }
            }

            public ICollection<TValue> Values
            {
                get
                {
                    return new TValue[]
                    {
                        this.D
                    };
                }
            }

            public TValue this[TKey key]
            {
                get
                {
                    TKey storedKey = this.O;
                    // Lookups call Equals on the stored key, not on the argument. A miss throws
                    // KeyNotFoundException, as an ordinary dictionary does.
                    if (storedKey.Equals(key))
                    {
                        return this.D;
                    }

                    throw new KeyNotFoundException();
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public void Add(TKey key, TValue value)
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
                TKey storedKey = this.O;
                // The value is compared with object.Equals, which also handles a null D.
                return storedKey.Equals(item.Key) && object.Equals(this.D, item.Value);
            }

            public bool ContainsKey(TKey key)
            {
                TKey storedKey = this.O;
                return storedKey.Equals(key);
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
                // Writes the single pair at arrayIndex; an index past the end makes the array
                // access throw IndexOutOfRangeException.
                array[arrayIndex] = new KeyValuePair<TKey, TValue>(this.O, this.D);
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                yield return new KeyValuePair<TKey, TValue>(this.O, this.D);
            }

            public bool Remove(TKey key)
            {
                throw new NotSupportedException();
            }

            public bool Remove(KeyValuePair<TKey, TValue> item)
            {
                throw new NotSupportedException();
            }

            public bool TryGetValue(TKey key, out TValue value)
            {
                TKey storedKey = this.O;
                if (storedKey.Equals(key))
                {
                    value = this.D;
                    return true;
                }

                value = default(TValue);
                return false;
            }
            #endregion

            #region IEnumerable Members
            IEnumerator IEnumerable.GetEnumerator()
            {
                // Yields the same single pair, boxed, for non-generic callers.
                yield return new KeyValuePair<TKey, TValue>(this.O, this.D);
            }
            #endregion
        }
        #endregion
    }
}
