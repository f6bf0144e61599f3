using System;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace App.Analysis
{
    /// <summary>
    /// One criteria of an ignored issue: which types, call stacks, root paths or instances the
    /// ignore applies to, as the project file stores it.
    /// </summary>
    public sealed class RuleCriteria
    {
        private readonly IssueCriteria criteria;

        private RuleCriteria(IssueCriteria criteria)
        {
            this.criteria = criteria;
        }

        internal static RuleCriteria FromSerialized(IssueCriteria criteria)
        {
            if (criteria == null)
                throw new ArgumentNullException("criteria");

            return new RuleCriteria(criteria);
        }

        internal IssueCriteria ToSerialized()
        {
            return this.criteria;
        }
    }
}
