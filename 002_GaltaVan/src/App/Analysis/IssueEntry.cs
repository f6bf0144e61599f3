using System;
using System.Collections.Generic;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace App.Analysis
{
    /// <summary>
    /// An ignored issue: the issue's id, the criteria it is ignored for (none: everywhere) and
    /// whether it is a runtime issue.
    /// </summary>
    public sealed class IssueEntry
    {
        private readonly IssueId id;
        private readonly RuleCriteria[] criterias;
        private readonly bool runtimeIssue;

        public IssueEntry(IssueId id, ICollection<RuleCriteria> criterias, bool runtimeIssue)
        {
            this.id = id;
            // The collection is copied, so later changes to the caller's collection don't reach
            // this entry. Null becomes empty, meaning ignored everywhere.
            this.criterias = criterias != null ? new List<RuleCriteria>(criterias).ToArray() : new RuleCriteria[0];
            this.runtimeIssue = runtimeIssue;
        }

        public IssueId Id
        {
            get { return this.id; }
        }

        public bool RuntimeIssue
        {
            get { return this.runtimeIssue; }
        }

        public RuleCriteria[] GetCriterias()
        {
            // This is a shallow copy. The array is new, but its RuleCriteria elements are shared.
            return (RuleCriteria[])this.criterias.Clone();
        }

        internal IgnoredIssue ToSerialized()
        {
            IssueCriteria[] serialized = null;
            // No criteria serialize as null, not as an empty array.
            if (this.criterias.Length > 0)
                serialized = Array.ConvertAll(this.criterias, criteria => criteria.ToSerialized());

            return new IgnoredIssue
            {
                IssueId = this.id.Id,
                RuntimeIssue = this.runtimeIssue,
                Criterias = serialized
            };
        }
    }
}
