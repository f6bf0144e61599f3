/*
 * Supplies its IObjectStore base with the concrete entry types for ProfiledInstance: SetEntry for
 * collection entries and SingleEntry for single-item entries. Duplicate copies through the copy
 * constructor.
 */
namespace App.Analysis
{
    public class EntryFactory : IObjectStore<ProfiledInstance>
    {
        public EntryFactory(ProfiledInstance item, object state)
            : base(item, state)
        {
        }

        public EntryFactory(EntryFactory other)
            : base(other)
        {
        }

        public override IObjectStore<ProfiledInstance> Duplicate()
        {
            return new EntryFactory(this);
        }

        internal override EntryRef<ProfiledInstance> CreateCollection(NodeFlags flags, int size)
        {
            return new SetEntry(flags, size);
        }

        internal EntryRef<ProfiledInstance> CreateConfigured(NodeFlags flags, MemberEntry member, NodeKind kind)
        {
            // The cast throws InvalidCastException if the base Y call returns anything other than
            // a SetEntry; the entry is then set up with b before it is returned.
            SetEntry entry = (SetEntry)this.Y(flags);
            entry.b(member, kind);
            return entry;
        }

        internal EntryRef<ProfiledInstance> CreateNamed(NodeFlags flags, MemberEntry member, string name, int? index, NodeKind kind)
        {
            // Same pattern as CreateConfigured, but the entry is set up through s with a name and
            // an optional index.
            SetEntry entry = (SetEntry)this.Y(flags);
            entry.s(member, name, index, kind);
            return entry;
        }

        internal override EntryBase<ProfiledInstance> CreateEntry(EntryRegistry registry, NodeFlags flags, ProfiledInstance item, int first, int second, int third)
        {
            return new SingleEntry(registry, flags, item, first, second, third);
        }
    }
}
