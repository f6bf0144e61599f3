using System;

namespace g
{
    /// <summary>
    /// A member path made of a member and an optional nested path.
    /// </summary>
    public sealed class giH : System.IEquatable<giH>
    {
        private wD member;
        private giH next;

        internal giH(wD member, giH next)
        {
            this.member = member;
            this.next = next;
        }

        /// <summary>
        /// Gets the first member of the path.
        /// </summary>
        public wD n { get { return this.member; } }

        /// <summary>
        /// Gets the last member of the path.
        /// </summary>
        public wD s { get { return this.next != null ? this.next.s : this.member; } }

        /// <summary>
        /// Gets the nested path or null reference.
        /// </summary>
        public giH h { get { return this.next; } }

        /// <summary>
        /// Converts the metadata to string with specified naming.
        /// </summary>
        public string K(ZN naming)
        {
            // Every member except the last is formatted with the given naming. The last member
            // always uses its plain t.
            if (this.next != null)
                return this.member.kG(naming) + "." + next.K(naming);
            else
                return this.member.t;
        }

        /// <summary>
        /// Converts the metadata to string using the default naming.
        /// </summary>
        public string A()
        {
            return this.K(ZN.x);
        }

        public override string ToString()
        {
            return this.A();
        }

        public bool Equals(giH other)
        {
            if (other == null)
                return false;

            // Equality walks the whole chain, because object.Equals on next calls back into
            // Equals(giH).
            return object.Equals(this.member, other.member) && object.Equals(this.next, other.next);
        }

        /// <summary>
        /// This is a looser match than Equals: a wS member is compared with its own e check instead
        /// of equality. The rest of the chain is matched the same way.
        /// </summary>
        public bool f(giH other)
        {
            if (other == null)
                return false;

            var wimType = this.member as wS;
            if (wimType != null)
            {
                if (!wimType.e(other.member))
                    return false;
            }
            else if (!object.Equals(this.member, other.member))
                return false;

            // Both chains must end at the same depth. If only one has a tail, the reference
            // comparison gives false; if neither has one, it gives true.
            if (this.next != null && other.next != null)
                return this.next.f(other.next);
            else
                return this.next == other.next;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as giH);
        }

        public override int GetHashCode()
        {
            // The hash is the sum of member hashes along the chain, so paths that are equal always
            // get equal hashes.
            return this.member.GetHashCode() + (this.next != null ? this.next.GetHashCode() : 0);
        }

        /// <summary>
        /// Return this or clone.
        /// </summary>
        public giH Y()
        {
            // The tail is cloned first so that a change anywhere below is seen when deciding
            // whether to rebuild this node.
            var cloneNext = this.next != null ? this.next.Y() : null;

            var cloneType = this.member;
            var wimType = this.member as wS;
            if (wimType != null)
                cloneType = wimType.b();

            // These are reference comparisons. When nothing below changed, the same instance is
            // returned, so unchanged paths keep their identity and nothing is allocated.
            if (cloneNext != this.next || cloneType != this.member)
                return new giH((wD)cloneType, (giH)cloneNext);

            return this;
        }
    }
}
