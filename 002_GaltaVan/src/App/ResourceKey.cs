/*
 * A value key for dictionaries and sets that matches on name ignoring case, on identifier and on
 * revision.
 */
using System;

namespace App
{
    internal struct ResourceKey : IEquatable<ResourceKey>
    {
        public string Name;
        public Guid Identifier;
        public int Revision;

        public ResourceKey(string name, Guid identifier, int revision)
        {
            Name = name;
            Identifier = identifier;
            Revision = revision;
        }

        public override int GetHashCode()
        {
            // Name is lowercased before hashing so that keys differing only in case, such as
            // "Report" and "REPORT", hash alike, as Equals requires; Name must be non-null here.
            return Name.ToLower().GetHashCode() ^ Identifier.GetHashCode() ^ Revision;
        }

        public override bool Equals(object obj)
        {
            return obj is ResourceKey && Equals((ResourceKey)obj);
        }

        public bool Equals(ResourceKey other)
        {
            // All three fields must match.
            if (Revision == other.Revision &&
                Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) &&
                Identifier == other.Identifier)
            { return true; }
            else { return false; }
        }
    }
}
