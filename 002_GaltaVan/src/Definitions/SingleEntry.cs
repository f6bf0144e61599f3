/*
 * Models an entry that stands for exactly one instance, base.t. Every query reduces to that:
 * Items, Representative, Contains2 and IsEntry all compare with t or return it, while Weight is
 * always 1 and Key always null. Clone copies through the private copy constructor. The nested
 * SingleDictionary is a read-only IDictionary holding one fixed pair, Q and N. Each mutator throws
 * NotSupportedException, and reads answer by comparing against Q.
 */
using System;
using System.Collections.Generic;

namespace Definitions
{
    /// <summary>
    /// 	Represents a run-time instantiation of a single data element.
    /// </summary>
    public partial class SingleEntry : km<uu>, kg
    {
        internal SingleEntry(kY key, Yg element, uu instance, int first, int second, int third) : base(key, element, instance, first, second, third)
        {
        }

        SingleEntry(SingleEntry other) : base(other)
        {
        }
        public long? Key
        {
            // Key is always null.
            get { return null; }
        }

        public IEnumerable<uu> Items
        {
            get
            {
                // Each read builds a new one-element array, so a caller that edits it does not
                // change the entry.
                return new uu[] { base.t };
            }
        }


        public bool Contains2(uu instance)
        {
            return instance == base.t;
        }

        public int Weight
        {
            get { return 1; }
        }

        public uu Representative
        {
            get { return base.t; }
        }

        /// <summary>
        /// IsEntry behaves the same as Contains2, using == on t.
        /// </summary>
        public bool IsEntry(uu instance)
        {
            return instance == base.t;
        }

        /// <summary>
        /// The private copy constructor is used so that the clone keeps the base state of this
        /// entry.
        /// </summary>
        internal override rg<uu> Clone()
        {
            return new SingleEntry(this);
        }

        #region Nested type: SingleDictionary

        sealed partial class SingleDictionary<TKey, TValue> : IDictionary<TKey, TValue>
        {
            public SingleDictionary(TKey key, TValue value)
            {
                Q = key;
                N = value;
            }

            #region IDictionary<TKey,TValue> Members
            public int Count
            {
                get { return 1; }
            }

            /// <summary>
            /// This reports true, in keeping with the mutators below, which all throw
            /// NotSupportedException.
            /// </summary>
            public bool IsReadOnly
            {
                get { return true; }
            }

            public ICollection<TKey> Keys
            {
                // Keys and Values return new one-element arrays. Arrays are fixed-size, so the
                // collection interface rejects adds to them.
                get { return new TKey[] { Q }; }
            }

            public ICollection<TValue> Values
            {
                get { return new TValue[] { N }; }
            }

            public TValue this[TKey key]
            {
                get
                {
                    // The key is compared by calling Equals on Q, so a null Q of a reference type
                    // throws NullReferenceException. Any key that does not match gets
                    // KeyNotFoundException.
                    if (Q.Equals(key))
                        return N;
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
                // Both the key and the value must match. The static Equals is used for the value,
                // so a null N is compared without calling a method on it.
                return Q.Equals(item.Key) && Equals(N, item.Value);
            }

            public bool ContainsKey(TKey key)
            {
                return Q.Equals(key);
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
                // Exactly one slot is written, and arrayIndex must lie inside the array.
                array[arrayIndex] = new KeyValuePair<TKey, TValue>(Q, N);
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                yield return new KeyValuePair<TKey, TValue>(Q, N);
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
                if (Q.Equals(key))
                {
                    value = N;
                    return true;
                }
                // On a miss, value is set to the type's default and false is returned, as
                // IDictionary requires.
                value = default(TValue);
                return false;
            }
            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                yield return new KeyValuePair<TKey, TValue>(Q, N);
            }

            #endregion
        }

        #endregion
    }
}
