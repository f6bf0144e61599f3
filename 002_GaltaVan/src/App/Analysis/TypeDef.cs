/*
 * Models a runtime type that wraps a ManagedType and links it to a signature, attribute data, a
 * base TypeDef and generic arguments, either read from metadata through a TypeResolver or built
 * directly. Instance members go into a fixed-size array, sized by AllocateMembers and then filled
 * by TryAddMember until it reports full; static members go into a growing list. GetMembers and
 * FindMember refuse to run on a partly filled array. Flattened entry arrays are built lazily from
 * the instance members, cached and handed out as clones, while counts and member lookups walk the
 * baseType chain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;

using GaltaVan;
using App.Analysis;
using GaltaVan.Internal.Collections;

namespace App.Analysis
{
    public partial class TypeDef
    {
        private static readonly RuntimeTypeKey runtimeTypeKey = RuntimeTypeKeyFactory.M("GaltaVan.Metadata.Managed.RuntimeType");

        private MemberToken id;
        
        /// <summary>
        /// Null for a TypeDef made by the id-only constructor; in that case every property that
        /// forwards to it throws NullReferenceException.
        /// </summary>
        private ManagedType type;

        /// <summary>
        /// Exposed as Signature. A null value makes HasNoSignature return true, which is how
        /// ResolveNestedTypes recognises a deferred placeholder.
        /// </summary>
        private SignatureInfo containingType;

        private AttributeData genericMethod;

        private TypeDef baseType;

        /// <summary>
        /// Instance members, sized by AllocateMembers and filled in order by TryAddMember;
        /// baseFieldsCount is the next free slot.
        /// </summary>
        private MemberDefinition[] baseFields;

        /// <summary>
        /// Static members; the list is created on the first AddStaticMember, so null means none
        /// were added.
        /// </summary>
        private List<MemberDefinition> staticBaseFields;

        private MemberEntry[] allInstanceProperties;     // Flattened instance properties (not methods)

        private MemberEntry[] allInstanceNonEventMethods;      // Flattened instance methods (not properties or events)

        private int baseFieldsCount;

        /// <summary>
        /// Exposed as NestedTypes. The full and reading constructors replace null or empty input
        /// with a shared empty collection; the id-only constructor leaves it null.
        /// </summary>
        private ReadOnlyCollection<TypeDef> genericArgs;

        private TypeDef genericTypeDefinition;

        /// <summary>
        /// Creates an id-only placeholder. With no signature it returns true from HasNoSignature,
        /// so ResolveNestedTypes swaps it for the resolved TypeDef.
        /// </summary>
        internal TypeDef(MemberToken runtimeTypeId)
        {
            this.id = runtimeTypeId;
        }

        internal TypeDef(MemberToken runtimeTypeId, ManagedType td, SignatureInfo ct, AttributeData gm, TypeDef bt, TypeDef genericTypeDef, ReadOnlyCollection<TypeDef> genericArgs)
        {
            this.id = runtimeTypeId;
            this.type = td;
            this.containingType = ct;
            this.genericMethod = gm;
            this.genericTypeDefinition = genericTypeDef;
            // Normalising here means that a null and a zero-length argument list both end up as
            // the same empty collection.
            this.genericArgs = genericArgs != null && genericArgs.Count > 0 ? genericArgs : ArrayUtilities<TypeDef>.EmptyCollection;
            this.baseType = bt;
        }

        /// <summary>
        /// The stream order is fixed: own id, ManagedType id, declaring type id, declaring method
        /// id, base type id, generic definition id, then an argument count followed by that many
        /// argument ids.
        /// </summary>
        internal TypeDef(MetadataReader reader, TypeResolver data)
        {
            this.id = new MemberToken(reader.M());
            TypeToken mdTypeId = new TypeToken(reader.M());
            UInt32 declaringTypeId = reader.M();
            UInt32 declaringMethodId = reader.M();
            MemberToken rtBaseTypeId = new MemberToken(reader.M());
            MemberToken genericTypeDefinitionId = new MemberToken(reader.M());
            
            // The cast throws InvalidCastException if the resolver returns some other ManagedType
            // subclass; a null result is kept as null.
            this.type = (DefinedManagedType)data.W( mdTypeId );
            this.containingType = data.X( declaringTypeId );
            this.genericMethod = data.h( declaringMethodId );
            this.baseType = data.U(rtBaseTypeId);
            this.genericTypeDefinition = data.U(genericTypeDefinitionId);

            int genericParameterCount = reader.O();
            // A count of zero and a negative count both produce no arguments and consume no
            // further ids.
            if( genericParameterCount > 0)
            {
                TypeDef[] genericArgArray = new TypeDef[genericParameterCount];

                for( int i = 0; i < genericArgArray.Length; i++ )
                {
                    MemberToken genericArgId = new MemberToken(reader.M());
                    TypeDef genericArgType = data.U(genericArgId);
                    // Each id has one of three outcomes: a resolved TypeDef is stored, a nonzero
                    // id with no match becomes a placeholder, and an Empty id stays null. For
                    // example, ids 5 (known), 9 (unknown) and 0 give [T5, placeholder 9, null].
                    if( genericArgType == null && genericArgId != MemberToken.Empty)
                    {
                        // External type or faked generic type definition, deferred resolution
                        genericArgType = new TypeDef(genericArgId);
                    }
                    genericArgArray[i] = genericArgType;
                }                

                this.genericArgs = new ReadOnlyCollection<TypeDef>(genericArgArray);
            }
            else
            {
                this.genericArgs = ArrayUtilities<TypeDef>.EmptyCollection;
            }
        }

        /// <summary>
        /// Takes over another instance's links but keeps its own id. Member caches are shared only
        /// when the source has an instance member array; otherwise this object keeps its own arrays
        /// and count. Static members are never copied.
        /// </summary>
        internal void CopyFrom( TypeDef other )
        {
            this.type = other.type;
            this.genericMethod = other.genericMethod;
            this.containingType = other.containingType;
            this.baseType = other.baseType;
            this.genericTypeDefinition = other.genericTypeDefinition;
            if (other.baseFields != null)
            {
                // Share instance fields between all runtime types, just to save memory.
                this.baseFields = other.baseFields;
                this.allInstanceProperties = other.allInstanceProperties;
                this.allInstanceNonEventMethods = other.allInstanceNonEventMethods;
                this.baseFieldsCount = other.baseFieldsCount;
            }
            this.genericArgs = other.genericArgs;
        }

        [SpecialName]
        internal MemberToken GetToken()
        {
            return this.id;
        }

        /// <summary>
        /// True for placeholders from the id-only constructor, and also for any TypeDef built with
        /// a null signature.
        /// </summary>
        [SpecialName]
        internal bool HasNoSignature()
        {
            return this.containingType == null;
        }

        public ManagedType ManagedType
        {
            get
            {
                return this.type;
            }
        }

        public SignatureInfo Signature
        {
            get
            {
                return this.containingType;
            }
        }

        public AttributeData Attributes
        {
            get
            {
                return this.genericMethod;
            }
        }

        public TypeDef BaseType
        {
            get
            {
                return this.baseType;
            }
        }

        public ReadOnlyCollection<TypeDef> NestedTypes
        {
            get
            {
                return this.genericArgs;
            }
        }

        public TypeDef DeclaringType
        {
            get
            {
                return this.genericTypeDefinition;
            }
        }

        /// <summary>
        /// Starts at the base type, so a type is not its own subclass: given C : B : A,
        /// C.IsSubclassOf(A) is true and C.IsSubclassOf(C) is false.
        /// </summary>
        public bool IsSubclassOf(TypeDef type)
        {
            ArgumentCheck.J(type, "type");

            for (TypeDef delegateType = this.baseType; delegateType != null; delegateType = delegateType.baseType)
            {
                if (type.Equals(delegateType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates whether the specified type inherits from the current type.
        /// </summary>
        /// <param name="type">A type.</param>
        /// <returns>True if the specified type inherits from the current type.</returns>
        /// <remarks>An object inherits from itself.</remarks>
        public bool IsBaseOf(TypeDef type)
        {
            ArgumentCheck.J(type, "type");
            TypeDef baseType = type;

            // Unlike IsSubclassOf, the walk begins with the argument itself, so A.IsBaseOf(A) is
            // true.
            do
            {
                if (baseType.Equals(this))
                {
                    return true;
                }

                baseType = baseType.baseType;
            }
            while (baseType != null);

            return false;
        }

        /// <summary>
        /// Must precede TryAddMember, whose slots it sizes.
        /// </summary>
        internal void AllocateMembers(int count)
        {
            this.baseFields = new MemberDefinition[count];
        }

        /// <summary>
        /// Returns true exactly when the last slot is filled: with a count of 3, the three calls
        /// return false, false, true. A further call indexes past the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal bool TryAddMember(MemberDefinition field)
        {
            baseFields[this.baseFieldsCount++] = field;

            return this.baseFieldsCount == this.baseFields.Length;
        }

        internal void AddStaticMember( MemberDefinition field )
        {
            if( this.staticBaseFields == null )
                this.staticBaseFields = new List<MemberDefinition>();
            this.staticBaseFields.Add( field );
        }

        /// <summary>
        /// Checks the base chain first unless DeclaredOnly is set, then its own statics under
        /// Static and its own instance members under Instance. The instance test uses the array
        /// length, so allocated but unfilled slots still count.
        /// </summary>
        public bool HasMembers(BindingFlags flags)
        {
            if ((flags & BindingFlags.DeclaredOnly) == 0 && this.baseType != null )
            {
                if (this.baseType.HasMembers(flags))
                {
                    return true;
                }
            }

            if ((flags & BindingFlags.Static) != 0 && this.staticBaseFields != null && this.staticBaseFields.Count > 0)
            {
                return true;
            }

            if ((flags & BindingFlags.Instance) != 0 && this.baseFields != null && this.baseFields.Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The clone keeps callers from altering the cached array. The result is null when the type
        /// has no instance member array, and it holds only this type's own members, not those of
        /// its base types.
        /// </summary>
        public MemberEntry[] GetMemberEntries()
        {
            this.EnsureMemberEntries();

            if( this.allInstanceProperties == null )
            {
                return null;
            }

            return (MemberEntry[])this.allInstanceProperties.Clone();
        }

        private void EnsureMemberEntries()
        {
            if( this.allInstanceProperties == null && this.baseFields != null )
            {
                List<MemberEntry> flattenedProps = new List<MemberEntry>();

                foreach( MemberDefinition instanceField in this.baseFields )
                {
                    // A member of kind w is expanded into one entry per entry of instanceField.n,
                    // each paired with the outer member: a w-kind member p over entries x and y
                    // yields (p, x) and (p, y).
                    if( instanceField.P == ElementKind.w)
                    {
                        // Nested property, flatten it.
                        MemberEntry[] nestedProps = null;
                        if( instanceField.n != null)
                        {
                            nestedProps = instanceField.n.GetMemberEntries();
                        }
                        if( nestedProps != null)
                        {
                            foreach( MemberEntry prop in nestedProps)
                            {
                                flattenedProps.Add( new MemberEntry( instanceField, prop ));
                            }
                        }
                        else
                        {
                            // When there is nothing to expand, the w-kind member is kept as a
                            // single entry so that it is not lost.
                            flattenedProps.Add( new MemberEntry( instanceField, null) );
                        }
                    }
                    else
                    {
                        flattenedProps.Add( new MemberEntry( instanceField, null) );
                    }
                }

                // Once cached, the array is not rebuilt, so it reflects the members present at the
                // first call.
                this.allInstanceProperties = flattenedProps.ToArray();
            }
        }

        /// <summary>
        /// Adds this type's entry count to the total from its base chain; for example, a base with
        /// 2 entries and 3 of its own give 5. The result is null if this type, or any type further
        /// up the chain, has no instance member array.
        /// </summary>
        [SpecialName]
        internal int? GetMemberCount()
        {
            this.EnsureMemberEntries();

            int? count = null;
            if( this.allInstanceProperties != null )
            {
                if( this.baseType != null)
                {
                    count = this.baseType.GetMemberCount();
                    if( count != null )
                    {
                        count += this.allInstanceProperties.Length;
                    }
                }
                else
                {
                    count = this.allInstanceProperties.Length;
                }
            }

            return count;
        }

        public MemberEntry[] GetTypeEntries()
        {
            this.EnsureTypeEntries();

            if( this.allInstanceNonEventMethods == null )
            {
                return null;
            }

            return (MemberEntry[])this.allInstanceNonEventMethods.Clone();
        }

        /// <summary>
        /// Unlike member entries, only w-kind members and members whose kind passes IsReferenceKind
        /// contribute. A w-kind member with nothing to expand is dropped rather than kept.
        /// </summary>
        private void EnsureTypeEntries()
        {
            if( this.allInstanceNonEventMethods == null && this.baseFields != null )
            {
                List<MemberEntry> flattenedNonEventMethods = new List<MemberEntry>();

                foreach( MemberDefinition instanceField in this.baseFields )
                {
                    if( instanceField.P == ElementKind.w)
                    {
                        // Nested property, flatten it.
                        if( instanceField.n != null)
                        {
                            MemberEntry[] nestedMethods = instanceField.n.GetTypeEntries();

                            // Returning here leaves the cache null, so GetTypeEntries yields null
                            // and the next call rebuilds from scratch. A single such nested member
                            // makes the whole type report null.
                            if( nestedMethods == null )
                            {
                                // Placeholder type.
                                return;
                            }

                            if( nestedMethods.Length > 0 )
                            {
                                foreach( MemberEntry prop in nestedMethods)
                                {
                                    flattenedNonEventMethods.Add( new MemberEntry( instanceField, prop ));
                                }
                            }
                        }
                    }
                    else if (ManagedType.IsReferenceKind(instanceField.P))
                    {
                        flattenedNonEventMethods.Add(new MemberEntry(instanceField, null));
                    }
                }

                this.allInstanceNonEventMethods = flattenedNonEventMethods.ToArray();
            }
        }

        /// <summary>
        /// Uses the same base-chain summation as GetMemberCount, with null propagating from any
        /// type whose type entries are null.
        /// </summary>
        [SpecialName]
        internal int? GetTypeEntryCount()
        {
            this.EnsureTypeEntries();

            int? count = null;
            if( this.allInstanceNonEventMethods != null )
            {
                if( this.baseType != null)
                {
                    count = this.baseType.GetTypeEntryCount();
                    if( count != null )
                    {
                        count += this.allInstanceNonEventMethods.Length;
                    }
                }
                else
                {
                    count = this.allInstanceNonEventMethods.Length;
                }
            }

            return count;
        }

        private MemberLookupResult GetMemberById( int memberId, TypeDef owner, LookupOptions origin)
        {
            return this.Q( memberId, owner, origin, true );
        }

        /// <summary>
        /// Gets a collection of methods defined in this type.
        /// </summary>
        /// <param name="flags">
        /// Determines the visibility of members included in the result, and also
        /// specifies if this type should be traversed and the visibility of members in the inherited types.
        /// </param>
        /// <returns>A collection of MemberDefinition objects that match the specification.</returns>
        public MemberDefinition[] GetMembers(BindingFlags flags)
        {
            this.CheckInitialized();

            List<MemberDefinition> members = new List<MemberDefinition>();

            // Base members are added first, by recursion with the same flags, so the result runs
            // from the root of the chain down to this type. At each level, statics come before
            // instance members.
            if ((flags & BindingFlags.DeclaredOnly) == 0 && this.baseType != null)
            {
                // Add any members from base classes.
                members.AddRange(this.baseType.GetMembers(flags));
            }

            if( (flags & BindingFlags.Static) != 0 && this.staticBaseFields != null )
            {
                // Add static members.
                members.AddRange( this.staticBaseFields );
            }

            if( (flags & BindingFlags.Instance) != 0 && this.baseFields != null )
            {
                // Add instance members.
                members.AddRange( this.baseFields );
            }

            return members.ToArray();
        }

        /// <summary>
        /// Searches its own instance members, then its own static members, then the base type, and
        /// the first match wins. A candidate's h must be true to satisfy Public and false to
        /// satisfy NonPublic. The exception is static members searched in a base type under
        /// NonPublic, which are accepted when L or j is set.
        /// </summary>
        MemberDefinition FindMember(string name, BindingFlags flags, bool inBaseType)
        {
            ArgumentCheck.J(name, "name");

            this.CheckInitialized();

            if ((flags & BindingFlags.Instance) != 0 && this.baseFields != null)
            {
                // Look in own instance fields.
                for (int i = 0; i < this.baseFields.Length; i++)
                {
                    MemberDefinition instanceMember = this.baseFields[i];

                    if (NamesMatch(name, instanceMember.Q, flags))
                    {
                        if ((flags & BindingFlags.Public) != 0 && instanceMember.h)
                        {
                            return instanceMember;
                        }

                        if ((flags & BindingFlags.NonPublic) != 0 && !instanceMember.h)
                        {
                            return instanceMember;
                        }
                    }
                }
            }

            if ((flags & BindingFlags.Static) != 0 && this.staticBaseFields != null)
            {
                // Look in own static members.
                for (int i = 0; i < this.staticBaseFields.Count; i++)
                {
                    MemberDefinition staticMember = this.staticBaseFields[i];

                    if (NamesMatch(name, staticMember.Q, flags))
                    {
                        if ((flags & BindingFlags.Public) != 0 && staticMember.h)
                        {
                            return staticMember;
                        }

                        if ((flags & BindingFlags.NonPublic) != 0)
                        {
                            if (inBaseType)
                            {
                                // Include fields and events.
                                if (staticMember.L ||
                                    staticMember.j)
                                {
                                    return staticMember;
                                }
                            }
                            else 
                            {
                                // Only non-public fields.
                                if( !staticMember.h)
                                {
                                    return staticMember; // Non-public
                                }
                            }
                        }
                    }
                }
            }

            // Flags are narrowed before recursing: DeclaredOnly removes Instance, and without
            // FlattenHierarchy Static is removed too; the search stops if neither remains. For
            // example, Instance|Public continues into the base type with the same flags, while
            // Static|Public alone stops here.
            if (this.baseType != null)
            {
                if ((flags & BindingFlags.DeclaredOnly) != 0)
                {
                    flags &= ~BindingFlags.Instance;
                }

                if( (flags & BindingFlags.FlattenHierarchy) == 0)
                {
                    flags = flags & ~BindingFlags.Static;
                }

                if ((flags & (BindingFlags.Static | BindingFlags.Instance)) != 0)
                {
                    // Passing inBaseType as true switches the static NonPublic test to the L-or-j
                    // rule.
                    return this.baseType.FindMember(name, flags, true);
                }
            }

            return null;
        }

        public MemberDefinition GetMember(string name, BindingFlags flags)
        {
            return this.FindMember(name, flags, false);
        }

        /// <summary>
        /// No FlattenHierarchy is passed, so base types are searched for public instance members
        /// only.
        /// </summary>
        public MemberDefinition GetPublicMember( string name )
        {
            return this.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public );
        }

        /// <summary>
        /// Uses a culture-sensitive comparison under the invariant culture rather than an ordinal
        /// one; IgnoreCase switches to its case-insensitive form.
        /// </summary>
        private static bool NamesMatch(string name, string memName, BindingFlags flags)
        {
            if ((flags & BindingFlags.IgnoreCase) != 0)
            {
                return name.Equals(memName, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                return name.Equals(memName, StringComparison.InvariantCulture);
            }
        }

        /// <summary>
        /// A type with no instance array passes. A type with an array passes only after
        /// TryAddMember has filled every slot.
        /// </summary>
        private void CheckInitialized()
        {
            if (this.baseFields != null && this.baseFieldsCount < this.baseFields.Length)
            {
                throw new InvalidOperationException("Type fields are not correctly initialized.");
            }
        }

        /// <summary>
        /// These properties forward to the wrapped ManagedType, so on an id-only placeholder they
        /// throw NullReferenceException.
        /// </summary>
        public string FullName
        {
            get
            {
                return this.type.FullName;
            }
        }

        public string SimpleName
        {
            get
            {
                return this.type.SimpleName;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.type.DisplayName;
            }
        }

        public AssemblyRef Assembly
        {
            get
            {
                return this.type.Assembly;
            }
        }

        public ElementKind Kind
        {
            get
            {
                return this.type.Kind;
            }
        }

        public bool IsPointer
        {
            get
            {
                return this.type.IsPointer;
            }
        }

        public bool IsPrimitive
        {
            get
            {
                return this.type.IsPrimitive;
            }
        }

        public int Rank
        {
            get
            {
                return this.type.Rank;
            }
        }

        /// <summary>
        /// Only IsStruct of the wrapped type decides the result.
        /// </summary>
        public bool IsValueType
        {
            get
            {
                return this.type.IsStruct;
            }
        }

        public bool IsBuiltIn
        {
            get
            {
                return this.type.IsBuiltIn;
            }
        }

        public TypeFlags Flags
        {
            get
            {
                return this.type.GetFlags();
            }
        }

        public bool IsClass
        {
            get
            {
                return this.type.IsClass;
            }
        }

        public string FormatName(NameFormat format)
        {
            return type.FormatName(format);
        }

        /// <summary>
        /// Resolves the deferred references in generic arguments 
        /// </summary>
        /// <param name="provider">The resolver used for deferred references.</param>
        internal void ResolveNestedTypes( TypeResolver provider)
        {
            // Each argument whose Signature is null is replaced by the result of provider.U for
            // its token, which may itself be null. Other arguments and null entries carry over
            // unchanged into a new collection.
            if( this.genericArgs.Count > 0 )
            {
                TypeDef[] deferredResolvedArgs = new TypeDef[this.genericArgs.Count];
                for( int i = 0; i < deferredResolvedArgs.Length; i++)
                {
                    if( this.genericArgs[i] != null )
                    {
                        if (this.genericArgs[i].HasNoSignature())
                        {
                            deferredResolvedArgs[i] = provider.U(this.genericArgs[i].GetToken());
                        }
                        else
                        {
                            deferredResolvedArgs[i] = this.genericArgs[i];
                        }
                    }
                }

                this.genericArgs = new ReadOnlyCollection<TypeDef>(deferredResolvedArgs);
            }
        }

        public override string ToString()
        {
            return type.ToString();
        }

        public string Format(NameFormat format, NameContext context)
        {
            return type.Format(format, context);
        }
    }
}
