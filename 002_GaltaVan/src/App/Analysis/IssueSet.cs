/*
 * Keeps a lock-guarded set of ignored issue entries, bucketed by IssueId in a dictionary of lists
 * so lookups only scan entries sharing an id, with a separate running count. Entries come in from
 * the serialized IgnoredIssuesCollection form or through the ICollection methods. The serialized
 * form is read from an XML stream, optionally wrapped in a length-prefixed string, or passed in
 * already deserialized. Entries go back out through ToSerializable and Save. Mutations take
 * syncRoot and raise OnChanged after the change, and ReplaceWith mutes the event while rebuilding
 * and fires it once at the end. Duplicate and ReplaceWith back the IMergeable Clone and Assign
 * members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Core.Serialization;
using Metadata;

namespace App.Analysis
{
    public sealed class IgnoredIssueCollection : IMergeable<IssueEntry>, System.Collections.Generic.ICollection<IssueEntry>, System.Collections.Generic.IEnumerable<IssueEntry>
    {
        /// <summary>
        /// One bucket per IssueId. Within a bucket, List.Contains decides duplicates, so two
        /// unequal entries with the same id both stay. Remove leaves an emptied list in place and
        /// only Clear drops buckets.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IssueId, System.Collections.Generic.List<IssueEntry>> issues;
        private readonly object syncRoot;
        /// <summary>
        /// Total entries across all buckets, kept in step by every add, remove and clear so Count
        /// needs no walk.
        /// </summary>
        private int count;
        /// <summary>
        /// Set only while ReplaceWith rebuilds, so the per-entry Add calls inside it raise no
        /// OnChanged.
        /// </summary>
        private bool suppressChanged;

        public event System.EventHandler OnChanged;

        public IgnoredIssueCollection()
        {
            this.issues = new Dictionary<IssueId, List<IssueEntry>>();
            this.syncRoot = new Object();
        }

        /// <summary>
        /// isWrapped selects the framing. When true, the stream holds a BinaryReader
        /// length-prefixed string whose text is the XML. When false, the stream is the XML itself,
        /// the form Save writes. The reader settings turn any DTD into an XmlException and resolve
        /// no external resources.
        /// </summary>
        internal IgnoredIssueCollection(System.IO.Stream stream, bool isWrapped)
        {
            this.issues = new Dictionary<IssueId, List<IssueEntry>>();
            this.syncRoot = new Object();

            XmlSerializer serializer = XmlSerializerCache.GetFor(typeof(IgnoredIssuesCollection));
            IgnoredIssuesCollection collection;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

            if (isWrapped)
            {
                var binReader = new System.IO.BinaryReader(stream);
                var stringData = binReader.ReadString();
                using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(stringData), settings))
                {
                    collection = (IgnoredIssuesCollection)serializer.Deserialize(reader);
                }
            }
            else
            {
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    collection = (IgnoredIssuesCollection)serializer.Deserialize(reader);
                }
            }
            // A record without an IssueId makes the whole construction throw.
            Load(collection);
        }

        internal IgnoredIssueCollection(IgnoredIssuesCollection collection)
        {
            this.issues = new Dictionary<IssueId, List<IssueEntry>>();
            this.syncRoot = new Object();

            Load(collection);
        }

        /// <summary>
        /// Clears first, so the result holds exactly the serialized entries minus duplicates, and a
        /// null collection or null IgnoredIssues array yields an empty set. Entries go through Add,
        /// but Load runs only from constructors, so no OnChanged handler can be attached yet.
        /// </summary>
        private void Load(IgnoredIssuesCollection collection)
        {
            lock (this.syncRoot)
            {
                this.issues.Clear();
                this.count = 0;
                if (collection != null && collection.IgnoredIssues != null)
                {
                    foreach (var issue in collection.IgnoredIssues)
                    {
                        this.AddIssue(issue);
                    }
                }
            }
        }

        private void RaiseChanged()
        {
            if (this.suppressChanged)
            {
                return;
            }

            // Copying the delegate to a local before the null check keeps a handler removed on
            // another thread from turning the call into a null invocation.
            EventHandler eventHandler = this.OnChanged;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Converts one serialized record. A null Criterias array becomes an empty criteria list,
        /// and each criteria goes through RuleCriteria.FromSerialized. A null or empty IssueId
        /// throws XmlException, so bad input surfaces as a parse error.
        /// </summary>
        private void AddIssue(IgnoredIssue issue)
        {
            if (string.IsNullOrEmpty(issue.IssueId))
            {
                throw new XmlException("Missing IssueId");
            }
            IssueId id = new IssueId(issue.IssueId);
            bool runtimeIssue = issue.RuntimeIssue;
            List<RuleCriteria> criterias = new List<RuleCriteria>();
            if (issue.Criterias != null)
            {
                foreach (IssueCriteria criteria in issue.Criterias)
                {
                    criterias.Add(RuleCriteria.FromSerialized(criteria));
                }
            }
            this.Add(new IssueEntry(id, criterias, runtimeIssue));
        }

        public object SyncRoot => this.syncRoot;

        /// <summary>
        /// Raises OnChanged only when the entry was actually new; adding an equal entry again
        /// changes nothing and stays silent.
        /// </summary>
        public void Add(IssueEntry item)
        {
            if (this.AddEntry(item))
            {
                this.RaiseChanged();
            }
        }

        /// <summary>
        /// Returns whether the entry was inserted and creates the bucket for a new id on demand; a
        /// null item is rejected by Guard. Kept apart from Add so AddRange can count insertions
        /// under one lock and raise events afterwards.
        /// </summary>
        private bool AddEntry(IssueEntry item)
        {
            Guard.NotNull(item, nameof(item));
            bool added = false;
            lock (this.syncRoot)
            {
                List<IssueEntry> entries;
                if (!this.issues.TryGetValue(item.Id, out entries))
                {
                    entries = new List<IssueEntry>();
                    this.issues[item.Id] = entries;
                }
                if (!entries.Contains(item))
                {
                    entries.Add(item);
                    this.count++;
                    added = true;
                }
            }
            return added;
        }

        public void AddRange(System.Collections.Generic.ICollection<IssueEntry> items)
        {
            Guard.NotNull(items, nameof(items));
            // Holding the lock keeps the range insertion atomic for other threads. Changed fires
            // once per newly added entry, after the lock is released.
            int added = 0;
            lock (this.syncRoot)
            {
                foreach (IssueEntry item in items)
                {
                    if (this.AddEntry(item))
                    {
                        added++;
                    }
                }
            }
            for (int i = 0; i < added; i++)
            {
                this.RaiseChanged();
            }
        }

        /// <summary>
        /// Raises OnChanged every time, even when the collection was already empty.
        /// </summary>
        public void Clear()
        {
            lock (this.syncRoot)
            {
                this.issues.Clear();
                this.count = 0;
            }
            this.RaiseChanged();
        }

        /// <summary>
        /// Only the bucket for item.Id is searched; a null item throws when its Id is read.
        /// </summary>
        public bool Contains(IssueEntry item)
        {
            lock (this.syncRoot)
            {
                List<IssueEntry> entries;
                if (this.issues.TryGetValue(item.Id, out entries))
                {
                    return entries.Contains(item);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes buckets one after another in dictionary order starting at arrayIndex, advancing
        /// by each bucket's size; List.CopyTo throws if the array runs out of room.
        /// </summary>
        public void CopyTo(IssueEntry[] array, int arrayIndex)
        {
            int i;
            lock (this.syncRoot)
            {
                i = arrayIndex;
                foreach (List<IssueEntry> entries in this.issues.Values)
                {
                    entries.CopyTo(array, i);
                    i += entries.Count;
                }
            }
        }

        public int Count => this.count;

        public bool IsReadOnly => false;

        /// <summary>
        /// If a bucket for the id exists but lacks the item, a debug assertion fires and false is
        /// returned. If there is no bucket at all, false is returned quietly. OnChanged fires
        /// outside the lock and only on a real removal.
        /// </summary>
        public bool Remove(IssueEntry item)
        {
            bool removed = false;
            lock (this.syncRoot)
            {
                List<IssueEntry> entries;
                if (this.issues.TryGetValue(item.Id, out entries))
                {
                    if (entries.Remove(item))
                    {
                        this.count--;
                        removed = true;
                    }
                    else
                    {
                        System.Diagnostics.Debug.Fail("The entry's bucket does not hold it.");
                    }
                }
            }
            if (removed)
            {
                this.RaiseChanged();
            }
            return removed;
        }

        /// <summary>
        /// Walks buckets without taking syncRoot; ReplaceWith, Duplicate and ToSerializable hold
        /// the relevant SyncRoot around their enumeration.
        /// </summary>
        public IEnumerator<IssueEntry> GetEnumerator()
        {
            foreach (List<IssueEntry> entries in this.issues.Values)
            {
                foreach (IssueEntry entry in entries)
                {
                    yield return entry;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Snapshots other under its own lock, then rebuilds this collection under this lock, so
        /// the two locks are never held together. Duplicates in the snapshot collapse as in Add,
        /// and listeners see a single OnChanged after the rebuild.
        /// </summary>
        public void ReplaceWith(IgnoredIssueCollection other)
        {
            Guard.NotNull(other, nameof(other));
            List<IssueEntry> entries;
            lock (other.SyncRoot)
            {
                entries = new List<IssueEntry>(other);
            }
            lock (this.syncRoot)
            {
                this.suppressChanged = true;
                try
                {
                    this.issues.Clear();
                    this.count = 0;
                    foreach (IssueEntry entry in entries)
                    {
                        this.Add(entry);
                    }
                }
                finally
                {
                    this.suppressChanged = false;
                }
            }
            this.RaiseChanged();
        }

        /// <summary>
        /// The copy holds the same IssueEntry instances, not clones. AddRange takes the copy's lock
        /// while this one is held, and the copy's OnChanged has no subscribers yet.
        /// </summary>
        public IgnoredIssueCollection Duplicate()
        {
            IgnoredIssueCollection copy = new IgnoredIssueCollection();
            lock (this.syncRoot)
            {
                copy.AddRange(this);
            }
            return copy;
        }

        void IMergeable<IssueEntry>.Assign(IMergeable<IssueEntry> other)
        {
            // Throws InvalidCastException if other is not an IgnoredIssueCollection.
            this.ReplaceWith((IgnoredIssueCollection)other);
        }

        IMergeable<IssueEntry> IMergeable<IssueEntry>.Clone()
        {
            return this.Duplicate();
        }

        #region Serialization

        /// <summary>
        /// Count sets the list capacity, and the lock keeps the enumerated entries consistent with
        /// it. Each entry converts itself through ToSerialized.
        /// </summary>
        internal IgnoredIssuesCollection ToSerializable()
        {
            List<IgnoredIssue> serializedIssues;
            lock (this.syncRoot)
            {
                serializedIssues = new List<IgnoredIssue>(this.Count);
                foreach (var entry in this)
                {
                    serializedIssues.Add(entry.ToSerialized());
                }
            }

            IgnoredIssuesCollection collection = new IgnoredIssuesCollection()
            {
                IgnoredIssues = serializedIssues.ToArray()
            };
            return collection;
        }

        /// <summary>
        /// Writes the contents of the collection to a stream.
        /// </summary>
        internal void Save(System.IO.Stream stream)
        {
            IgnoredIssuesCollection collection;

            lock (this.syncRoot)
            {
                collection = this.ToSerializable();
            }
            // Serialization runs after the lock is released, on the freshly built array. The
            // output is plain XML with no length prefix, matching the unwrapped branch of the
            // stream constructor.
            XmlSerializer serializer = XmlSerializerCache.GetFor(collection.GetType());
            serializer.Serialize(stream, collection);
        }

        #endregion
    }
}
