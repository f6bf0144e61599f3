/*
 * Holds ignore rules grouped by IssueKey in a dictionary of lists, with a separate running count,
 * and raises Changed after whole-set edits such as Clear and ReplaceWith. Rules arrive either
 * through the collection methods or by loading an IgnoredIssuesCollection. That collection is read
 * from a stream either as XML directly or as an XML string stored length-prefixed for
 * BinaryReader. Reads and rebuilds of the groups run under syncLock, which SyncRoot exposes so
 * callers can enumerate under the same lock. ToSerializable and Save turn the rules back into the
 * serializable form.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace MemoryProfiler
{
    /// <summary>
    /// Collection of ignore rules. Supports modification notification.
    /// </summary>
    public sealed partial class IgnoredIssueSet
        : ICopyableSet<IgnoreRule>
        , ICollection<IgnoreRule>
    {
        /// <summary>
        /// Rules sharing an issue key live in one list. Enumeration and CopyTo both walk these
        /// lists in dictionary order, so they yield the same sequence.
        /// </summary>
        private Dictionary<IssueKey, List<IgnoreRule>> issueGroups;
        private object syncLock;
        /// <summary>
        /// While true, OnChanged does nothing. ReplaceWith sets it so the rebuild ends in a single
        /// notification.
        /// </summary>
        private bool suppressNotify;
        /// <summary>
        /// Kept beside the groups rather than summed from them. Clear, Load and ReplaceWith reset
        /// it to 0 together with issueGroups.
        /// </summary>
        private int count;

        public event EventHandler Changed;

        public IgnoredIssueSet()
        {
            issueGroups=new Dictionary<IssueKey, List<IgnoreRule>>();
            syncLock=new object();
        }

        internal IgnoredIssueSet(Stream stream, bool binary)
        {
            issueGroups=new Dictionary<IssueKey, List<IgnoreRule>>();
            syncLock=new object();
            IgnoredIssuesCollection serIssues;
            XmlSerializer serializer=SerializerFactory.T(typeof(IgnoredIssuesCollection));
            // In binary mode the stream holds one length-prefixed string, which
            // BinaryReader.ReadString reads and which is then parsed as XML text.
            if (binary) {
                string xml=new BinaryReader(stream).ReadString();
                serIssues=(IgnoredIssuesCollection)serializer.Deserialize(new StringReader(xml));
            } else {
                serIssues=(IgnoredIssuesCollection)serializer.Deserialize(stream);
            }

            Load(serIssues);
        }

        internal IgnoredIssueSet(IgnoredIssuesCollection serIssues)
        {
            issueGroups=new Dictionary<IssueKey, List<IgnoreRule>>();
            syncLock=new object();
            Load(serIssues);
        }

        internal IgnoredIssuesCollection ToSerializable()
        {
            IgnoredIssuesCollection serIssues;
            List<IgnoredIssue> issueList;
            // Monitor locks are reentrant, so Save can call this while already holding syncLock.
            lock (syncLock) {
                // Count only presizes the list; the enumeration decides what goes in.
                issueList=new List<IgnoredIssue>(Count);
                foreach (IgnoreRule identAndCriteria in this) {
                    issueList.Add(identAndCriteria.v());
                }

                serIssues=new IgnoredIssuesCollection();
                serIssues.IgnoredIssues=issueList.ToArray();
            }
            return serIssues;
        }

        internal void Save(Stream stream)
        {
            IgnoredIssuesCollection serIssues;
            lock (syncLock) {
                serIssues=ToSerializable();
            }

            XmlSerializer serializer=SerializerFactory.B(serIssues);

            serializer.Serialize(stream, serIssues);
        }

        private void Load(IgnoredIssuesCollection serIssues)
        {
            // Deserializes the issues
            lock (syncLock) {
                // The old rules go first, so a load replaces the set instead of merging into it. A
                // null collection or a null IgnoredIssues array leaves the set empty.
                issueGroups.Clear();
                count=0;
                if (serIssues!=null && serIssues.IgnoredIssues!=null) {
                    foreach (IgnoredIssue issue in serIssues.IgnoredIssues) {
                        // ReadIssue throws on an issue without an id, which stops the loop and
                        // leaves the rules read so far in place.
                        ReadIssue(issue);
                    }
                }
            }
        }

        private void OnChanged()
        {
            if (!suppressNotify) {
                // Copying the handler first means an unsubscribe on another thread between the
                // null check and the call cannot leave a null delegate to invoke.
                EventHandler changed=Changed;
                if (changed!=null)
                    changed(this, EventArgs.Empty);
            }
        }

        private void ReadIssue(IgnoredIssue issue)
        {
            // Both a null and an empty IssueId are reported as XmlException.
            if (issue.IssueId==null || issue.IssueId.Length==0) {
                throw new System.Xml.XmlException("Missing IssueId");
            }
            IssueKey ident=new IssueKey(issue.IssueId);
            bool runtimeIssue=issue.RuntimeIssue;
            List<CriteriaFilter> criteria=new List<CriteriaFilter>();
            if (issue.Criterias!=null) {
                foreach (IssueCriteria isoCriteria in issue.Criterias) {
                    // Each serialized criterion becomes one filter, in document order. A null
                    // Criterias array gives a rule with no criteria.
                    criteria.Add(CriteriaFilter.C(isoCriteria));
                }
            }

            Add(new IgnoreRule(ident, criteria, runtimeIssue));
        }

       public object SyncRoot
        {
            get { return syncLock; }
        }

        public void AddRange(
            ICollection<IgnoreRule> items)
        {
            Guard.y(items, "items");
            // The whole batch is added under one lock hold, so no reader that takes the lock sees
            // it half done.
            lock (syncLock) {
                foreach (IgnoreRule i in items) {
                    Add(i);
                }
            }
        }

        public void Clear()
        {
            lock (syncLock) {
                issueGroups.Clear();
                count=0;
            }

            // Changed is raised after the lock is released, so handlers run outside it.
            OnChanged();
        }

        public void CopyTo(IgnoreRule[] array, int arrayIndex)
        {
            lock (syncLock) {
                // Each group list is copied as a block and the target index moves on by that
                // list's size. The array needs Count free slots from arrayIndex.
                int i=arrayIndex;
                foreach (List<IgnoreRule> list in issueGroups.Values) {
                    list.CopyTo(array, i);
                    i+=list.Count;
                }
            }
        }

        public int Count
        {
            get { return count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<IgnoreRule> GetEnumerator()
        {
            // Takes no lock itself. The methods here that enumerate hold SyncRoot around the loop.
            foreach (var outer in issueGroups.Values) {
                foreach (var inner in outer) {
                    yield return inner;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void ReplaceWith(IgnoredIssueSet other)
        {
            Guard.y(other, "other");

            List<IgnoreRule> rules;
            // The other set's rules are copied under its own lock first, so the two locks are
            // never held together. Replacing a set with itself still works, because the snapshot
            // is taken before the Clear.
            lock (other.SyncRoot) {
                rules=new List<IgnoreRule>(other);
            }
            lock (SyncRoot) {
                suppressNotify=true;
                try {
                    issueGroups.Clear();
                    count=0;
                    foreach (IgnoreRule i in rules)
                        Add(i);
                } finally {
                    suppressNotify=false;
                }
            }
            // One Changed is raised after the rebuild, outside the lock, whether or not the rules
            // differ.
            OnChanged();
        }

        public IgnoredIssueSet Duplicate()
        {
            IgnoredIssueSet other=new IgnoredIssueSet();
            lock (syncLock) {
                // AddRange takes the new set's lock while this set's lock is held, so the copy
                // reflects one consistent state.
                other.AddRange(this);
            }
            return other;
        }

        void ICopyableSet<IgnoreRule>.O(ICopyableSet<IgnoreRule> other)
        {
            // The cast throws InvalidCastException when the other set is a different ICopyableSet
            // implementation.
            this.ReplaceWith((IgnoredIssueSet)other);
        }

        ICopyableSet<IgnoreRule> ICopyableSet<IgnoreRule>.e()
        {
            return Duplicate();
        }
    }
}
