using System;
using System.Xml.Serialization;

namespace GraphLib
{
    /// <summary>
    /// Zero or more module names qualifying an identifier
    /// </summary>
    public sealed partial class Scope : IEquatable<Scope>
    {
        internal Scope(Identifier e, Scope q)
        {
            _id = e;
            _qualifier = q;
        }
        private readonly Identifier _id;
        private readonly Scope _qualifier;
        /// <summary>
        /// The simple name.
        /// </summary>
        public Identifier Name { get { return _id; } }
        /// <summary>
        /// The name at the root of the qualifier chain.
        /// </summary>
        public Identifier RootValue { get { return _qualifier == null ? _id : _qualifier.RootValue; } }
        /// <summary>
        /// Zero or more module references which qualify this name.
        /// e g Namespace-Context-Scope
        ///	</summary>
        public Scope Parent { get { return _qualifier; } }
        /// <summary>
        /// Natural notation
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/>
        /// </returns>
        public string Format()
        {
            return Format(Formats.N);
        }
        /// <summary>
        /// Natural notation
        /// </summary>
        /// <returns>A string</returns>
        public override string ToString()
        {
            return Format();
        }
        /// <summary>
        /// Value equality test for qualified names
        /// </summary>
        /// <param name="other">A qualified name</param>
        /// <returns>true if all the names match</returns>
        public bool Equals(Scope other)
        {
            // Object.Equals on the qualifiers recurses through Equals(Scope), comparing every
            // level.
            return other != null &&
                (Object.Equals(_id, other._id) && Object.Equals(_qualifier, other._qualifier));
        }
        /// <summary>
        /// Template equality test for qualified names
        /// </summary>
        /// <remarks>Allows template instances to test name qualifier compatibility</remarks>
        /// <param name="other">A qualified name</param>
        /// <returns>true if all the names match</returns>
        public bool Subsumes(Scope other)
        {
            if (other != null)
            {
                //id may be a type instance
                var gdar = _id as IReducible;
                if (gdar != null)
                {
                    // The test is one-way: this name is the template and the other is checked as
                    // an instance of it, so a.Subsumes(b) need not equal b.Subsumes(a).
                    if (!gdar.IsInstanceOf(other._id)) return false;
                }
                else
                    if (!Object.Equals(_id, other._id)) return false;
                //compare qualifiers
                if (_qualifier == null || other._qualifier == null)
                {
                    // Both qualifiers must be null together; if only one chain ends here, their
                    // depths differ and the match fails. The object casts keep this a plain
                    // reference test.
                    return (object)_qualifier == (object)other._qualifier;
                }
                return _qualifier.Subsumes(other._qualifier);
            }
            return false;
        }
        public override bool Equals(object other)
        {
            return Equals(other as Scope);
        }
        public override int GetHashCode()
        {
            // Adds the hashes up the qualifier chain, so names that are equal hash the same.
            return _id.GetHashCode() + (_qualifier != null ? _qualifier.GetHashCode() : 0);
        }
        /// <summary>
        /// Applies any template substitution
        /// </summary>
        public Scope Normalize()
        {
            // Qualifiers are normalized first, so substitution applies to the whole chain.
            var qi = _qualifier != null ? _qualifier.Normalize() : null;
            Identifier id = _id;
            var t = _id as IReducible;
            if (t != null)
            {
                id = t.Interpretation();
            }
            // Returns this unchanged when nothing was substituted, so callers can detect a no-op
            // by reference.
            if ((object)qi != (object)_qualifier || (object)id != (object)_id)
            {
                return new Scope(id, qi);
            }
            return this;
        }
    }
}
