namespace Caching.Storage
{
    public partial class TypeName : ManagedType
    {
        internal TypeName(MetadataReader input)
        {
            TypeToken token = new TypeToken(input.ReadUInt32());
            string fullName = input.ReadString();
            // Name-only types are always given the ValueType kind and an unresolved full name.
            this.Initialize(token, "", fullName, true, TypeKind.ValueType);
        }

        public override bool IsNamed { get { return true; } }
    }
}
