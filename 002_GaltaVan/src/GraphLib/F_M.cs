/*
 * InstanceMap is a dictionary from InstanceKey to a value that keeps only each key's numeric id.
 * It uses one of two layouts. The small layout is a Dictionary<uint, TValue> keyed by the raw id.
 * The large layout has a BitArray of occupied indices and a jagged array of 65536-slot value
 * blocks, both indexed by the instance index the log returns for the id. The constructor picks the
 * layout from the preferred capacity, and SetValue can later move the small layout into the large
 * one. In the large layout, every lookup first validates the raw-data handle under the shared sync
 * root, so concurrent lookups share that lock. StorageContext also holds a deferred operation that
 * runs the historic instance collection through the context.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GraphLib
{
    /// <summary>
    /// Provides dictionary type that can be used to hold large quantities of objects by
    /// avoiding storing a reference to the key, i.e. an InstanceKey instance, in the dictionary.
    /// Only the id of the key is stored.
    /// </summary>
    public sealed partial class InstanceMap<TValue> :
        IDictionary<InstanceKey, TValue>
    {
        /// <summary>
        /// Size of one value block. It equals 2^16, which is why indices are split with "&gt;&gt;
        /// 16" for the block and "&amp; 0xffff" for the slot. For example, index 70000 lands in
        /// block 1 at slot 4464.
        /// </summary>
        private const uint ValueBlockSize = 65536;

        /// <summary>
        /// Sync root taken from the raw contents. Every large-layout lookup locks it around
        /// Validate and GetInstanceIndex.
        /// </summary>
        private object m_RawDataLock;
        /// <summary>
        /// Threshold between the two layouts. In the constructor, a preferred capacity above it
        /// starts in the large layout. In SetValue, a dictionary that reaches this many entries is
        /// converted.
        /// </summary>
        private int m_MaxValuesBeforeArray;
        /// <summary>
        /// Large layout only: bit i is set when instance index i + 1 holds a value. A null here is
        /// what every member tests to choose the dictionary path.
        /// </summary>
        private BitArray m_Keys;
        /// <summary>
        /// Large layout only: blocks are allocated lazily on first write into their range, so
        /// unused ranges cost one null reference each.
        /// </summary>
        private TValue[][] m_ValueBlocks;
        /// <summary>
        /// Small layout only: keyed by the raw key id, not by instance index. It is null while the
        /// large layout is active.
        /// </summary>
        private Dictionary<uint, TValue> m_Values;
        /// <summary>
        /// Entry count for the large layout, which has no collection to count. In the small layout,
        /// Count reads the dictionary instead.
        /// </summary>
        private int m_Count;

        /// <summary>
        /// Negative preferredCapacity gives an empty default dictionary; zero or any value up to
        /// the threshold sizes the dictionary; anything larger allocates the bit set and block
        /// table up front.
        /// </summary>
        internal InstanceMap(StorageContext rawData, int preferredCapacity)
        {
            m_RawData = rawData.GetRawContents();
            m_RawDataLock = m_RawData.GetSyncRoot();
            // The raw contents stay locked while the handle and log are read, and the finally
            // block releases them even if a read throws.
            m_RawData.Lock();
            try
            {
                m_RawDataHandle = m_RawData.GetHandle();
                m_Log = rawData.GetLog();
                // If the preferred capacity is big then store the dictionary values 
                // outside the dictionary itself, avoiding storing large amounts of 
                // managed objects.
                const double minCapacityRatio = 0.3;
                // The threshold is 30% of the log's object estimate, never below 5000. An estimate
                // of 100000 gives 30000; an estimate of 10000 gives 3000, so 5000 is used.
                m_MaxValuesBeforeArray = System.Math.Max(5000, (int)(m_Log.GetObjectCountEstimate() * minCapacityRatio));
                if (preferredCapacity > m_MaxValuesBeforeArray)
                {
                    uint maxInstanceId = m_Log.GetMaxInstanceId() + 1 - 1 /*DeserializeIdOffset */;
                    m_Keys = new System.Collections.BitArray((int)maxInstanceId);
                    // Rounds up to whole blocks: a max id of 100000 gives (100000 + 65535) >> 16 =
                    // 2 block slots. The blocks themselves are created on demand.
                    m_ValueBlocks = new TValue[(maxInstanceId + ValueBlockSize - 1) >> 16][];
                }
                else if (preferredCapacity >= 0)
                {
                    m_Values =new Dictionary<uint, TValue>(preferredCapacity);
                }
                else
                {
                    m_Values = new Dictionary<uint, TValue>();
                }
            }
            finally
            {
                m_RawData.Unlock();
            }
        }

        internal InstanceMap(StorageContext rawData)
            : this(rawData, 0)
        {
        }

        internal void SetValue(uint keyId, TValue value, bool addItem)
        {
            // Conversion is attempted only in the small layout and only once the dictionary has
            // reached the threshold. If it fails, it is tried again on each later call while the
            // count stays at or above the threshold.
            if (m_Keys == null && m_Values.Count >= m_MaxValuesBeforeArray)
            {
                m_RawData.Enter(m_RawDataHandle);
                try
                {

                    // The new structures are built in locals, so the map is untouched unless every
                    // key converts.
                    BitArray keys = new BitArray(m_Log.GetRawKeyCount() + 1 - 1 /*DeserializeIdOffset*/);
                    uint maxInstanceId = m_Log.GetMaxInstanceId() + 1 - 1 /*DeserializeIdOffset */;
                    TValue[][] valueBlocks = new TValue[(maxInstanceId + ValueBlockSize - 1) >> 16][];
                    bool known = true;
                    // Convert the existing dictionary to an array, when the log knows every key.
                    foreach (KeyValuePair<uint, TValue> item in m_Values)
                    {
                        int instanceIndex = m_Log.GetInstanceIndex( item.Key ); 
                        // An instance index of 0 means the log does not know this id. The array
                        // layout cannot hold such a key, so the whole conversion is abandoned and
                        // the dictionary stays.
                        if (instanceIndex == 0)
                        {
                            known = false;
                            break;
                        }
                        int index = instanceIndex - 1 /*DeserializeIdOffset*/ ;
                        keys[index] = true;

                        TValue[] valueBlock = valueBlocks[index >> 16];
                        if(valueBlock == null)
                        {
                            valueBlock = new TValue[ValueBlockSize];
                            valueBlocks[index >> 16] = valueBlock;
                        }
                        valueBlock[index & 0xffff] = item.Value;
                    }

                    // Swap in the new layout only after all entries are copied. m_Count takes over
                    // from the dictionary's count before the dictionary is dropped.
                    if (known)
                    {
                        m_Keys = keys;
                        m_ValueBlocks = valueBlocks;
                        m_Count = m_Values.Count;
                        m_Values = null;
                    }
                }
                finally
                {
                    m_RawData.Unlock();
                }
            }

            // The requested write happens after any conversion, so it goes to whichever layout is
            // now active.
            if (m_Keys == null)
            {
                if (addItem)
                {
                    // Dictionary.Add throws on a duplicate id, which matches the throw in the
                    // array branch.
                    m_Values.Add(keyId, value);
                }
                else
                {
                    m_Values[keyId] = value;

                }
            }
            else
            {
                int instanceIndex;
                lock (m_RawDataLock)
                {
                    m_RawData.Validate(m_RawDataHandle);
                    instanceIndex = m_Log.GetInstanceIndex(keyId);
                }
                // In the array layout, an id unknown to the log cannot be stored at all, so it is
                // rejected instead of being added.
                if (instanceIndex == 0)
                    throw new ArgumentException("Invalid instance id");
                int index = instanceIndex - 1;

                // The count grows only when the bit was clear. Overwriting an existing entry
                // through the indexer leaves it unchanged, and Add on a set bit throws.
                if (!m_Keys[index])
                {
                    ++m_Count;
                }
                else
                {
                    if (addItem)
                        throw new ArgumentException("Key already exists");
                }
                m_Keys[index] = true;
                TValue[] valueBlock = m_ValueBlocks[index >> 16];
                if (valueBlock == null)
                {
                    valueBlock = new TValue[ValueBlockSize];
                    m_ValueBlocks[index >> 16] = valueBlock;
                }
                
                valueBlock[index & 0xffff] = value;
            }
        }

        /// <summary>
        /// Returns false for an id that is absent or unknown to the log. In the array layout, a
        /// removed slot is reset to default so the block stops referencing the value, but the block
        /// itself stays allocated.
        /// </summary>
        internal bool RemoveById(uint keyId)
        {
            if (m_Keys == null)
            {
                return m_Values.Remove(keyId);
            }
            else
            {
                int instanceIndex;
                lock (m_RawDataLock)
                {
                    m_RawData.Validate(m_RawDataHandle);
                    instanceIndex = m_Log.GetInstanceIndex(keyId);
                }
                if (instanceIndex != 0)
                {
                    int index = instanceIndex - 1;
                    if (m_Keys[index])
                    {
                        m_Keys[index] = false;
                        var valueBlock = m_ValueBlocks[index >> 16];
                        valueBlock[index & 0xffff] = default(TValue);
                        --m_Count;
                        return true;
                    }
                }
                return false;
            }
        }

        #region IDictionary<InstanceKey,TValue> Members

		#pragma warning disable 1591

        public void Add(InstanceKey key, TValue value)
        {
            SetValue(key.GetId(), value, true);
        }

        /// <summary>
        /// In the array layout, an id the log does not know reports false instead of throwing.
        /// </summary>
        public bool ContainsKey(InstanceKey key)
        {
            if (m_Keys == null)
            {
                return m_Values.ContainsKey(key.GetId());
            }
            else
            {
                int instanceIndex;
                lock (m_RawDataLock)
                {
                    m_RawData.Validate(m_RawDataHandle);
                    instanceIndex = m_Log.GetInstanceIndex(key.GetId());
                }
                return instanceIndex != 0 && m_Keys[instanceIndex - 1];
            }
        }

        public bool Remove(InstanceKey key)
        {
            return RemoveById(key.GetId());
        }

        /// <summary>
        /// The array path mirrors ContainsKey's lookup and reads the slot only when its bit is set.
        /// Otherwise value is default and the result is false.
        /// </summary>
        public bool TryGetValue(InstanceKey key, out TValue value)
        {
            if (m_Keys == null)
            {
                return m_Values.TryGetValue(key.GetId(), out value);
            }
            else
            {
                int instanceIndex;
                lock (m_RawDataLock)
                {
                    m_RawData.Validate(m_RawDataHandle);
                    instanceIndex = m_Log.GetInstanceIndex(key.GetId());
                }
                if (instanceIndex != 0)
                {
                    int index = instanceIndex - 1;
                    if (m_Keys[index])
                    {
                        var valueBlock = m_ValueBlocks[index >> 16];
                        value = valueBlock[index & 0xffff];
                        return true;
                    }
                }
                value = default(TValue);
                return false;
            }
        }

        [IndexerName("Item")]
        public TValue this[InstanceKey key]
        {
            // Both layouts throw KeyNotFoundException for a missing key; in the array layout, that
            // includes an id the log does not know.
            get
            {
                if (m_Keys == null)
                {
                    return m_Values[key.GetId()];
                }
                else
                {
                    int instanceIndex;
                    lock (m_RawDataLock)
                    {
                        m_RawData.Validate(m_RawDataHandle);
                        instanceIndex = m_Log.GetInstanceIndex(key.GetId());
                    }
                    if (instanceIndex != 0)
                    {
                        int index = instanceIndex - 1;
                        if (m_Keys[index])
                        {
                            var valueBlock = m_ValueBlocks[index >> 16];
                            return valueBlock[index & 0xffff];
                        }
                    }
                    throw new KeyNotFoundException();
                }
            }
            // Setting through the indexer overwrites an existing entry, unlike Add.
            set { SetValue(key.GetId(), value, false); }
        }


        #endregion

        #region ICollection<KeyValuePair<InstanceKey,TValue>> Members

        void ICollection<KeyValuePair<InstanceKey, TValue>>.Add(KeyValuePair<InstanceKey, TValue> item)
        {
            SetValue(item.Key.GetId(), item.Value, true);
        }

        /// <summary>
        /// Always returns to the small layout, dropping the bit set and blocks. A dictionary with
        /// more than 16 entries is replaced rather than cleared, because Dictionary.Clear keeps its
        /// grown bucket storage.
        /// </summary>
        public void Clear()
        {
            m_Count = 0;
            m_Keys = null;
            m_ValueBlocks = null;
            if (m_Values == null || m_Values.Count > 16)
                m_Values = new Dictionary<uint, TValue>();
            else
                m_Values.Clear();
        }

        bool ICollection<KeyValuePair<InstanceKey, TValue>>.Contains(KeyValuePair<InstanceKey, TValue> item)
        {
            TValue value;
            // A pair matches only when the key is present and the stored value equals item.Value
            // under the default comparer for TValue.
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        public int Count
        {
            get
            {
                if (m_Keys == null)
                    return m_Values.Count;
                else
                    return m_Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

		#pragma warning restore 1591

        #endregion
    }

    public partial class StorageContext : IDisposable
    {
               
        /// <summary>
        /// Captures everything the historic instance collection needs, so that work can run later
        /// as an asynchronous operation.
        /// </summary>
        private sealed class DeferredOperation : AsyncOperationBase
        {
            private readonly StorageContext m_Context;
            private readonly SnapshotSource m_Source;
            private readonly SnapshotSource m_TargetSource;
            private readonly ReadStrategy m_ReadStrategy;
            private readonly WriteStrategy m_WriteStrategy;
            private readonly CloseStrategy m_CloseStrategy;
            private readonly object m_Subject;

            internal DeferredOperation(StorageContext context, SnapshotSource source, SnapshotSource targetSource,
                ReadStrategy readStrategy, WriteStrategy writeStrategy, CloseStrategy closeStrategy,
                object subject, object state)
                : base(null, null, state)
            {
                m_Context = context;
                m_Source = source;
                m_TargetSource = targetSource;
                m_ReadStrategy = readStrategy;
                m_WriteStrategy = writeStrategy;
                m_CloseStrategy = closeStrategy;
                m_Subject = subject;
            }

            /// <summary>
            /// With a null subject nothing is started, yet the result is still CompleteResult. The
            /// operation passes itself to the context call.
            /// </summary>
            protected override OperationResult Execute()
            {
                if (m_Subject != null)
                {
                    m_Context.DoCollectHistoricMemoryInstancesDeserializeFileAsync(
                        m_Source, m_TargetSource, m_ReadStrategy, m_WriteStrategy, 
                        m_CloseStrategy, m_Subject, this);
                }
                return OperationResult.CompleteResult;
            }
        }
    }
}
