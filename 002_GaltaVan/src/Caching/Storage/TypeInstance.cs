using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Caching.Storage
{
    /// <summary>A managed type.</summary>
    public partial class TypeInstance
    {
        private ObjectId id;
        private ManagedType      type;
        private MemberLayout         layout;
        private TypeInfoBlock         infoBlock;
        private TypeInstance  baseType;
        private MemberEntry[]  declaredMembers;
        private List<MemberEntry> extraMembers;
        private ItemEntry[]  primaryItems;
        private ItemEntry[]  secondaryItems;
        private int     memberCount;
        private ReadOnlyCollection<TypeInstance> typeArguments;
        private TypeInstance  enclosing;

        internal TypeInstance(ObjectId instantiationId) { this.id = instantiationId; }

        internal TypeInstance(ObjectId instantiationId, ManagedType type, MemberLayout sourceInfo,  TypeInfoBlock     instanceSize,  TypeInstance parent, TypeInstance elementType, ReadOnlyCollection<TypeInstance> genericArguments)
        {
            this.id    = instantiationId;
            this.type  = type;
            this.layout = sourceInfo;
            this.infoBlock = instanceSize;
            this.baseType     = parent;
            this.enclosing = elementType;
            this.typeArguments   = genericArguments ?? GaltaVan.Internal.Collections.ArrayUtilities<TypeInstance>.EmptyCollection;
        }

        /// <summary>
        /// Field order must match the writer: id, token, layout id, info block id, base id,
        /// enclosing id, then a count and that many argument ids.
        /// </summary>
        internal TypeInstance(MetadataReader input, MetadataResolver assemblies)
        {
            this.id = new ObjectId(input.ReadUInt32());
            var token = new TypeToken(input.ReadUInt32());
            uint sourceInfoId = input.ReadUInt32();
            uint instanceSizeId = input.ReadUInt32();
            var parent = new ObjectId(input.ReadUInt32());
            var elementType = new ObjectId(input.ReadUInt32());
            // The cast throws if the token resolves to a type that is not a TypeDefinition.
            this.type = (TypeDefinition)assemblies.FindType(token);
            this.layout = assemblies.GetLayout(sourceInfoId);
            this.infoBlock = assemblies.GetInfoBlock(instanceSizeId);
            this.baseType = assemblies.GetTypeInstance(parent);
            this.enclosing = assemblies.GetTypeInstance(elementType);
            int genArgCount = input.ReadInt32();
            var genArgs = new TypeInstance[genArgCount];
            for(int i = 0; i < genArgs.Length; ++i)
            {
                var typeId = new ObjectId(input.ReadUInt32());
                var genArg = assemblies.GetTypeInstance(typeId);
                // An argument not resolved yet gets a bare placeholder holding only its id;
                // ResolveGenericArgs swaps it later. A zero id stays null.
                if(genArg == null && typeId != ObjectId.Empty)
                    genArg = new TypeInstance(typeId);
                genArgs[i] = genArg;
            }
            this.typeArguments = new ReadOnlyCollection<TypeInstance>(genArgs);
        }

        /// <summary>
        /// Copies base data onto this instance; the member arrays and counts are taken only when
        /// the source has members, else left as they are.
        /// </summary>
        internal void Assembly(TypeInstance baseType)
        {
            this.type = baseType.type;
            this.infoBlock = baseType.infoBlock;
            this.layout = baseType.layout;
            this.baseType = baseType.baseType;
            if(baseType.declaredMembers != null)
            {
                this.declaredMembers = baseType.declaredMembers;
                this.primaryItems = baseType.primaryItems;
                this.secondaryItems = baseType.secondaryItems;
                this.memberCount = baseType.memberCount;
            }
            this.typeArguments = baseType.typeArguments;
        }

        [System.Runtime.CompilerServices.SpecialName] internal ObjectId GetObjectId() { return this.id; }

        /// <summary>Determines whether no member layout has been assigned.</summary>
        [System.Runtime.CompilerServices.SpecialName] internal bool HasNoLayout() { return this.layout == null; }

        public ManagedType Type { get { return this.type; } }

        public MemberLayout Layout { get { return this.layout; } }

        public TypeInfoBlock InfoBlock { get { return this.infoBlock; } }

        public TypeInstance BaseType { get { return this.baseType; } }

        public ReadOnlyCollection<TypeInstance> TypeArguments { get { return this.typeArguments; } }

        public TypeInstance Enclosing { get { return this.enclosing; } }

        /// <summary>
        ///     Determines whether <paramref name="candidateType" /> is one of the base types of this type
        ///     (<see cref="P:BaseType" />).
        /// </summary>
        /// <param name="candidateType">The potential type.</param>
        /// <returns>
        ///     <see langword="true" /> if <paramref name="candidateType" /> is found in the base type chain;
        ///     otherwise, <see langword="false" />.
        /// </returns>
        public bool DerivesFrom(TypeInstance candidateType)
        {
            Guard.NotNull(candidateType, "type");
            // Starts at the base type, so a type never derives from itself.
            for(var baseType = this.baseType; baseType != null; baseType = baseType.baseType)
            {
                if(candidateType.Equals(baseType)) return true;
            }
            return false;
        }

        /// <summary>
        ///     Determines whether this type is the same as <paramref name="candidateType"/> or 
        ///     one of its base types.
        /// </summary>
        /// <param name="candidateType">The potential type.</param>
        /// <returns>
        ///     <see langword="true" /> if this type is <paramref name="candidateType" />
        ///     or one of its base types (<see cref="P:BaseType" />); 
        ///     otherwise, <see langword="false" />.
        /// </returns>
        public bool IsAncestorOf(TypeInstance candidateType)
        {
            Guard.NotNull(candidateType, "type");
            var type = candidateType;
            // Unlike DerivesFrom, this checks the candidate itself before walking up its base
            // chain.
            do
            {
                if(type.Equals(this)) return true;
                type = type.baseType;
            }
            while(type != null);

            return false;
        }

        /// <summary>Allocates room for the specified number of members.</summary>
        internal void AllocateMembers(int memberCount) { this.declaredMembers = new MemberEntry[memberCount]; }

        /// <summary>
        /// AllocateMembers must run first; adding beyond the allocated size throws.
        /// </summary>
        internal void AddMember(MemberEntry fieldInfo) { this.declaredMembers[this.memberCount++] = fieldInfo; }

        internal void AddExtraMember(MemberEntry fieldInfo)
        {
            if(this.extraMembers == null)
                this.extraMembers = new List<MemberEntry>();
            this.extraMembers.Add(fieldInfo);
        }

        /// <summary>
        ///     Determines whether this type (and potentially its base types) defines any
        ///     members.
        /// </summary>
        /// <param name="flags">A set of flags that specify how members are looked up.</param>
        public bool HasMembers(BindingFlags flags)
        {
            // Only instance lookups can succeed; a type with no member array reports none even
            // when its bases have members.
            if(this.declaredMembers == null || (flags & BindingFlags.Instance) == 0) return false;
            if(this.declaredMembers.Length > 0) return true;
            // Empty declared members fall through to the base chain unless DeclaredOnly is set.
            return (flags & BindingFlags.DeclaredOnly) == 0 && this.baseType != null && this.baseType.HasMembers(flags);
        }

        /// <summary>Gets the primary items defined directly by this type.</summary>
        public ItemEntry[] GetPrimaryItems()
        {
            this.EnsurePrimaryItems();
            // Returns a clone so callers cannot change the cache; null means the items are not
            // available.
            return this.primaryItems == null ? null : (ItemEntry[])this.primaryItems.Clone();
        }

        /// <summary>
        ///     Gets the total number of primary items in the inheritance hierarchy.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal int? GetPrimaryCount()
        {
            this.EnsurePrimaryItems();
            var member = default(int?);
            if(this.primaryItems != null)
                member = this.baseType == null ? new int?(this.primaryItems.Length) : this.baseType.GetPrimaryCount() + this.primaryItems.Length;
            return member;
        }

        /// <summary>Gets the secondary items defined directly by this type.</summary>
        public ItemEntry[] GetSecondaryItems()
        {
            this.EnsureSecondaryItems();
            return this.secondaryItems == null ? null : (ItemEntry[])this.secondaryItems.Clone();
        }

        /// <summary>
        ///     Gets the total number of secondary items in the inheritance hierarchy.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal int?            GetSecondaryCount()
        {
            this.EnsureSecondaryItems();
            var member = default(int?);
            if(this.secondaryItems != null)
                member = this.baseType == null ? new int?(this.secondaryItems.Length) : this.baseType.GetSecondaryCount() + this.secondaryItems.Length;
            return member;
        }

        private LookupResult Lookup(int index, TypeInstance baseType, ResolutionContext memberCache) { return this.LookupCore(index, baseType, memberCache, true); }

        internal ItemEntry FindItem(int index, ResolutionContext context) { return this.FindItemCore(index, context, true); }

        /// <summary>
        /// Base members come before declared ones, so the result lists fields from the root type
        /// down.
        /// </summary>
        public MemberEntry[]          GenericArguments(BindingFlags flags)
        {
            if(this.declaredMembers == null || (flags & BindingFlags.Instance) == 0) return null;
            this.EnsureMembersInitialized();
            // Returns a clone of the declared members when the base chain adds nothing.
            if((flags & BindingFlags.DeclaredOnly) != 0 || this.baseType == null || !this.baseType.HasMembers(flags))
                return (MemberEntry[])this.declaredMembers.Clone();
            var members = new List<MemberEntry>();
            members.AddRange(this.baseType.GenericArguments(flags));
            members.AddRange(this.declaredMembers);
            return members.ToArray();
        }

        public MemberEntry GetMember(string name, BindingFlags flags) { return this.FindMember(name, flags, false); }

        public MemberEntry GetMemberByName(string name) { return this.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public); }

        private static bool NamesMatch(string name, string memberName, BindingFlags flags) 
        { return (flags & BindingFlags.IgnoreCase) != 0 ? name.Equals(memberName, System.StringComparison.InvariantCultureIgnoreCase) : name.Equals(memberName, System.StringComparison.InvariantCulture); }

        private void EnsureMembersInitialized()
        {
            // Throws if fewer members were added than allocated.
            if(this.declaredMembers != null && this.memberCount < this.declaredMembers.Length)
                throw new System.InvalidOperationException("Type fields are not correctly initialized.");
        }

        /// <summary>Gets the name of the type.</summary>
        public string Name { get { return this.type.Name; } }

        /// <summary>
        ///     Gets the display name of the type.
        /// </summary>
        public string FullName { get { return this.type.DisplayName; } }

        /// <summary>Gets the assembly where the type is defined.</summary>
        public AssemblyRecord DefiningAssembly { get { return this.type.Assembly; } }

        /// <summary>Gets a value indicating whether the type is an interface.</summary>
        /// <value>
        ///     <see langword="true" /> if the type is an interface; otherwise,
        ///     <see langword="false" />.
        /// </value>
        public bool IsInterface { get { return this.type.IsInterface; } }

        /// <summary>Gets a value indicating whether the type is an array.</summary>
        /// <value>
        ///     <see langword="true" /> if the type is an array; otherwise,
        ///     <see langword="false" />.
        /// </value>
        public bool IsArrayType { get { return this.type.IsArray; } }

        /// <summary>Gets a value indicating whether the type is a built-in type.</summary>
        /// <value>
        ///     <see langword="true" /> if the type is a built-in type; otherwise,
        ///     <see langword="false" />.
        /// </value>
        public bool IsBuiltInType { get { return this.type.IsBuiltIn; } }

        /// <summary>
        ///     Gets the number of array dimensions of the type.
        /// </summary>
        public int Rank { get { return this.type.Rank; } }

        /// <summary>
        /// Has no setter, so it is only set by a constructor.
        /// </summary>
        public bool  IsPlaceholder { get; }

        /// <summary>Gets a value indicating whether the special wrapper flag is set for the type.</summary>
        public bool IsSpecialWrapperType { get { return this.type.IsSpecialWrapper; } }

        /// <summary>Gets a value indicating whether this is a primitive type.</summary>
        /// <value><see langword="true" /> if this instance is primitive type; otherwise, <see langword="false" />.</value>
        public bool IsPrimitiveType { get { return this.type.IsPrimitive; } }

        /// <summary>Gets the flags associated with the type.</summary>
        public ManagedFlags Flags { get { return this.type.GetFlags(); } }

        public bool  IsExternal { get; }

        /// <summary>
        ///     Returns the full name of this type in the specified style.
        /// </summary>
        public string GetFullName(NameStyle format) { return this.type.GetFullName(format); }

        /// <summary>Returns the source name of this type in the specified style.</summary>
        public string ToSourceName(NameStyle format) { return this.type.ToSourceName(format); }

        internal void ResolveGenericArgs(MetadataResolver assemblies)
        {
            if(this.typeArguments.Count > 0)
            {
                var members = new TypeInstance[this.typeArguments.Count];
                for(int i = 0; i < members.Length; ++i)
                {
                    if(this.typeArguments[i] != null)
                    {
                        // A bare placeholder has no layout; it is swapped for the resolved
                        // instance with its id, which may be null if none is registered.
                        if(this.typeArguments[i].HasNoLayout())
                            members[i] = assemblies.GetTypeInstance(this.typeArguments[i].GetObjectId());
                        else
                            members[i] = this.typeArguments[i];
                    }
                }
                this.typeArguments = new ReadOnlyCollection<TypeInstance>(members);
            }
        }

        public override string ToString() { return this.type.ToString(); }

        public string ToSourceText(NameStyle format, FormatOptions parameterType) { return this.type.FormatName(format, parameterType); }

        private static readonly MetadataHandle Trace = MetadataFactory.GetTrace("GaltaVan.Metadata.Managed.RuntimeType");
    }
}
