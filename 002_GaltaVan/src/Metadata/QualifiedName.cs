/*
 * Stores a dotted name as a singly linked chain, where each node holds one segment plus the rest
 * of the name, and a null rest marks the end. Formatting, equality, matching and canonicalisation
 * all recurse down that chain. Matches differs from Equals only in letting array shape segments
 * use their own comparison. Canonicalize rebuilds nodes only where something changed.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Metadata
{
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        private MemberDefinition segment;
        private QualifiedName rest;

        internal QualifiedName(MemberDefinition segment, QualifiedName rest)
        {
            this.segment = segment;
            this.rest = rest;
        }

        // The first segment of this name.
        public MemberDefinition Segment => segment;

        // The segment at the end of the chain.
        public MemberDefinition LastSegment
        {
            get
            {
                // Recurses until it reaches the node whose rest is null.
                if (rest != null) return rest.LastSegment;

                return segment;
            }
        }

        // The segments following the first one. Null if there are none.
        public QualifiedName Rest => rest;

        public string Format(TypeNameStyle style)
        {
            // For A.B.C, A and B are formatted with the style and joined by dots, while C, the
            // last segment, comes from E, which takes no style.
            if (rest != null) return segment.AM(style) + "." + rest.Format(style);

            return segment.E;
        }

        public string FormatDefault()
        {
            return Format(TypeNameStyle.Word);
        }

        public override string ToString()
        {
            return FormatDefault();
        }

        public bool Equals(QualifiedName other)
        {
            if (other == null) return false;

            // Compares node by node, so names of different length end up comparing a null rest
            // with a non-null one and are unequal.
            if (!object.Equals(segment, other.segment)) return false;

            return object.Equals(rest, other.rest);
        }

        public bool Matches(QualifiedName other)
        {
            if (other == null) return false;

            var shape = segment as ArrayShape;
            if (shape != null)
            {
                if (!shape.n(other.segment)) return false;
            }
            else if (!object.Equals(segment, other.segment)) return false;

            // Both chains must end together: if either rest is null, they match only when both
            // are.
            if (rest == null || other.rest == null) return rest == other.rest;

            return rest.Matches(other.rest);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QualifiedName);
        }

        public override int GetHashCode()
        {
            // The hash is the sum of segment hashes, so equal chains always hash alike.
            var rv = segment.GetHashCode();
            if (rest != null) rv += rest.GetHashCode();
            return rv;
        }

        // Returns this name with every array shape segment replaced by its canonical equivalent.
        public QualifiedName Canonicalize()
        {
            var newRest = rest?.Canonicalize();

            var newSegment = segment;
            var shape = segment as ArrayShape;
            if (shape != null) newSegment = shape.e();

            // Unchanged subchains come back as the same instance, so this reference test is enough
            // to reuse this node without allocating.
            if (ReferenceEquals(newRest, rest) && ReferenceEquals(newSegment, segment)) return this; // No change.

            return
              new QualifiedName(newSegment, newRest);
        }
    }
}
