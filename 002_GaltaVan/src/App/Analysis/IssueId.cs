using System;

namespace App.Analysis
{
    /// <summary>
    /// The identifier of an analysis issue, e.g. "UndisposedInstances"; compared ordinally.
    /// </summary>
    public struct IssueId : IEquatable<IssueId>
    {
        private readonly string id;

        public IssueId(string id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            this.id = id;
        }

        public string Id
        {
            // The default struct has a null id; reading it through Id lets Equals, GetHashCode and
            // ToString work on a default IssueId without a null check.
            get { return this.id ?? ""; }
        }

        public bool Equals(IssueId other)
        {
            return string.Equals(this.Id, other.Id, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is IssueId && Equals((IssueId)obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(this.Id);
        }

        public override string ToString()
        {
            return this.Id;
        }
    }
}
