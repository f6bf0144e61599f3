/*
 * Keeps ignored-issue entries grouped by issue id in a dictionary of lists, with a separate
 * running count so Count needs no walk. Entries come in through Add or AddRange, or through Load,
 * which turns each deserialized IgnoredIssue into an entry with its filters. BuildSerializable and
 * Save run the same conversion the other way. Every method that reads or writes the dictionary
 * does so under syncRoot, and Changed is raised only after the lock is released. ReplaceWith sets
 * suppressChanged so its per-item Add calls stay silent, then raises a single event at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Caching.Storage
{
    /// <summary>
    /// A collection of <see cref="IgnoredIssueEntry"/> instances.
    /// </summary>
    public sealed partial class IgnoredIssueList : ICopyableCollection<IgnoredIssueEntry>, ICollection<IgnoredIssueEntry>
    {
        /// <summary>
        /// Raised by OnChanged after Add, AddRange, Clear, a successful Remove and ReplaceWith, but
        /// not while suppressChanged is set.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IgnoredIssueList()
        {
            issuesById = new Dictionary<IssueId, List<IgnoredIssueEntry>>();
            syncRoot = new object();
        }

        /// <summary>
        /// In binary form the stream holds one length-prefixed string, read with
        /// BinaryReader.ReadString and then parsed as XML; otherwise the stream itself is parsed as
        /// XML.
        /// </summary>
        internal IgnoredIssueList(Stream stream, bool isBinary)
        {
            issuesById = new Dictionary<IssueId, List<IgnoredIssueEntry>>();
            syncRoot = new object();
            IgnoredIssuesCollection collection;
            XmlSerializer serializer = XmlSerializationHelper.B(typeof(IgnoredIssuesCollection));

            if (isBinary)
            {
                BinaryReader reader = new BinaryReader(stream);
                string xml = reader.ReadString();
                collection = (IgnoredIssuesCollection)serializer.Deserialize(new StringReader(xml));
            }
            else
            {
                collection = (IgnoredIssuesCollection)serializer.Deserialize(stream);
            }

            Load(collection);
        }

        internal IgnoredIssueList(IgnoredIssuesCollection collection)
        {
            issuesById = new Dictionary<IssueId, List<IgnoredIssueEntry>>();
            syncRoot = new object();
            Load(collection);
        }

        /// <summary>
        /// Each entry is converted back with a() under the lock, so the array is a consistent
        /// snapshot; entries that share an id come out next to each other because enumeration walks
        /// one id list at a time.
        /// </summary>
        internal IgnoredIssuesCollection BuildSerializable()
        {
            List<IgnoredIssue> issues;
            IgnoredIssuesCollection collection;

            lock (this.syncRoot)
            {
                issues = new List<IgnoredIssue>(this.Count);
                foreach (IgnoredIssueEntry entry in this)
                {
                    issues.Add(entry.a());
                }

                collection = new IgnoredIssuesCollection();
                collection.IgnoredIssues = issues.ToArray();

            }
            return collection;
        }

        internal void Save(Stream stream)
        {
            IgnoredIssuesCollection collection;

            // Monitor locks are re-entrant, so taking syncRoot again inside BuildSerializable does
            // not block; the XML is then written outside the lock from the snapshot.
            lock (this.syncRoot)
            {
                collection = this.BuildSerializable();
            }

            XmlSerializer serializer = XmlSerializationHelper.k(collection);
            serializer.Serialize(stream, collection);
        }

        /// <summary>
        /// Replaces all content. A null collection or a null IgnoredIssues array leaves the list
        /// empty, and each issue goes through Add, which takes the same lock again re-entrantly.
        /// </summary>
        private void Load(IgnoredIssuesCollection collection)
        {
            lock (this.syncRoot)
            {
                issuesById.Clear();
                itemCount = 0;
                if (collection != null && collection.IgnoredIssues != null)
                {
                    foreach (IgnoredIssue issue in collection.IgnoredIssues)
                    {
                        AddIssue(issue);
                    }
                }
            }
        }

        /// <summary>
        /// Copying the handler to a local keeps a concurrent unsubscribe from nulling it between
        /// the check and the call.
        /// </summary>
        private void OnChanged()
        {
            if (this.suppressChanged)
                return;

            EventHandler handler = this.Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// A missing or empty IssueId throws, and the entries loaded before it stay in the list;
        /// null Criterias gives an entry with an empty filter list.
        /// </summary>
        private void AddIssue(IgnoredIssue issue)
        {
            if (string.IsNullOrEmpty(issue.IssueId))
                throw new XmlException("Missing IssueId");

            IssueId id = new IssueId(issue.IssueId);
            bool runtimeIssue = issue.RuntimeIssue;

            List<IssueFilter> filters = new List<IssueFilter>();
            if (issue.Criterias != null)
            {
                foreach (IssueCriteria criteria in issue.Criterias)
                {
                    filters.Add(IssueFilter.n(criteria));
                }
            }

            Add(new IgnoredIssueEntry(id, filters, runtimeIssue));
        }

        public object SyncRoot
        {
            get { return this.syncRoot; }
        }

        /// <summary>
        /// Yields one id list after another and takes no lock itself; BuildSerializable gets a
        /// stable view by enumerating while it holds syncRoot.
        /// </summary>
        public IEnumerator<IgnoredIssueEntry> GetEnumerator()
        {
            foreach (List<IgnoredIssueEntry> entries in issuesById.Values)
            {
                foreach (IgnoredIssueEntry entry in entries)
                {
                    yield return entry;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(IgnoredIssueEntry item)
        {
            lock (this.syncRoot)
            {
                AddEntry(item);
            }

            this.OnChanged();
        }

        public void AddRange(ICollection<IgnoredIssueEntry> items)
        {
            Guard.k(items, "items");
            Int32 added = 0;
            lock (this.syncRoot)
            {
                foreach (IgnoredIssueEntry item in items)
                {
                    // Each item raises Changed on its own after the lock is released, so one range
                    // gives one event per item.
                    AddEntry(item);
                    ++added;
                }
            }

            // Events are counted rather than raised inside the loop, so that no handler runs while
            // syncRoot is held; if AddEntry throws part way through, the items already added stay
            // in the list and no events are raised for them.
            for (Int32 i = 0; i < added; i++)
                this.OnChanged();
        }

        /// <summary>
        /// The caller must hold syncRoot. An id's list is created on its first entry, and
        /// duplicates are not rejected: adding the same entry twice stores it twice and counts it
        /// twice.
        /// </summary>
        private void AddEntry(IgnoredIssueEntry item)
        {
            Guard.k(item, "item");
            List<IgnoredIssueEntry> entries;
            if (!issuesById.TryGetValue(item.f, out entries))
            {
                entries = new List<IgnoredIssueEntry>();
                issuesById[item.f] = entries;
            }

            entries.Add(item);
            ++itemCount;
        }

        public void Clear()
        {
            lock (this.syncRoot)
            {
                issuesById.Clear();
                itemCount = 0;
            }
            this.OnChanged();
        }

        /// <summary>
        /// An unknown id returns false without searching; otherwise List.Contains decides, using
        /// the equality of IgnoredIssueEntry.
        /// </summary>
        public Boolean Contains(IgnoredIssueEntry item)
        {
            List<IgnoredIssueEntry> entries;

            lock (this.syncRoot)
            {
                if (issuesById.TryGetValue(item.f, out entries))
                    return entries.Contains(item);
            }

            return false;
        }

        /// <summary>
        /// Copies one id list at a time, advancing the target index by each list's count; bounds
        /// errors come from List.CopyTo.
        /// </summary>
        public void CopyTo(IgnoredIssueEntry[] array, Int32 arrayIndex)
        {
            lock (this.syncRoot)
            {
                Int32 index = arrayIndex;
                foreach (List<IgnoredIssueEntry> entries in issuesById.Values)
                {
                    entries.CopyTo(array, index);
                    index += entries.Count;
                }
            }
        }

        public Int32 Count
        {
            get { return itemCount; }
        }

        public Boolean IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Only the first matching entry in its id list is removed, and a list emptied this way
        /// stays in the dictionary as an empty group.
        /// </summary>
        public Boolean Remove(IgnoredIssueEntry item)
        {
            Boolean removed = false;
            List<IgnoredIssueEntry> entries;
            lock (this.syncRoot)
            {
                if ((issuesById.TryGetValue(item.f, out entries)) && (entries.Remove(item)))
                {
                    --itemCount;
                    removed = true;
                }
            }

            if (removed)
                this.OnChanged();

            return removed;
        }

        /// <summary>
        /// Copies all items from the <paramref name="other"/> collection to this collection.
        /// </summary>
        /// <remarks>
        /// This will clear the current collection and add all items from the other collection.
        /// </remarks>
        public void ReplaceWith(IgnoredIssueList other)
        {
            Guard.k(other, "other");
            lock (this.syncRoot)
            {
                // Add re-enters syncRoot and calls OnChanged for each entry; the flag turns those
                // calls into no-ops, so subscribers see one event for the whole replacement.
                this.suppressChanged = true;
                issuesById.Clear();
                itemCount = 0;

                foreach (IgnoredIssueEntry entry in other)
                {
                    Add(entry);
                }

                this.suppressChanged = false;
            }

            this.OnChanged();
        }

        /// <summary>
        /// Returns a clone of the current set.
        /// </summary>
        public IgnoredIssueList Clone()
        {
            // The new list builds its own dictionary and lists and has no subscribers yet, so the
            // events raised by AddRange reach no handler.
            IgnoredIssueList clone = new IgnoredIssueList();
            clone.AddRange(this);
            return clone;
        }

        void ICopyableCollection<IgnoredIssueEntry>.H(ICopyableCollection<IgnoredIssueEntry> other)
        {
            // The cast throws InvalidCastException when other is some other ICopyableCollection
            // implementation.
            ReplaceWith((IgnoredIssueList)other);
        }

        ICopyableCollection<IgnoredIssueEntry> ICopyableCollection<IgnoredIssueEntry>.j()
        {
            return Clone();
        }
    }
}
