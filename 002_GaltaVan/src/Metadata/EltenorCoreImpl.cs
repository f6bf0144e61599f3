/*
 * Models managed type metadata that is read from and written to a binary report: assembly
 * identities, modules, types, and the member layouts of types. Constructors that take a
 * ReportReader read their fields in a fixed order and obtain referenced entries from a
 * ReportContext. The WriteTo and WriteBody methods of AssemblyIdentity, ManagedModule and
 * TypeDefinition2 write fields in the order their readers consume them, using 0 or an empty token
 * for an absent reference. ManagedType answers questions about kind, visibility and flags, and
 * subclasses refine these through virtual members. TypeDefinition2 adds base-type chains, generic
 * arguments and member lists, from which it lazily builds cached slot tables. It then maps a flat
 * slot number, through base types and array elements, to a chain of ChildKind entries.
 */
namespace Metadata
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Reflection;
    using GaltaVan.Internal.Collections;

    /// <summary>
    /// Holds an id and an assembly display name built from fields read from a ReportReader; WriteTo
    /// writes those fields back in the order the constructor reads them.
    /// </summary>
    public class AssemblyIdentity
    {
        /// <summary>
        /// Value read first by the constructor and returned unchanged by GetFlags and WriteTo;
        /// ManagedModule.WriteBody writes it for the module's assembly.
        /// </summary>
        private uint id;
        /// <summary>
        /// Display name produced by AssemblyName.FullName, or "&lt;Invalid&gt;" when building it
        /// failed; WriteTo parses it back into its parts.
        /// </summary>
        private string fullName;

        /// <summary>
        /// Reads, in order: the id, the name, a length, that many bytes when the length is above
        /// zero, then four version parts. This order must stay in step with WriteTo.
        /// </summary>
        internal AssemblyIdentity(ReportReader reader)
        {
            id = reader.B();
            string data = StringUtil.l(reader.G());
            byte[] data2 = null;
            // A length outside 0 to 65536 stops loading with IOException before any key bytes are
            // read; a length of 0 leaves the token null.
            int num = reader.J();
            if (((num < 0) || (num > 65536)))
            {
                throw new System.IO.IOException("Failed to read ManagedAssembly, invalid public key token in file.");
            }
            if ((num > 0))
            {
                data2 = reader.O(num);
            }
            int major = reader.c();
            int minor = reader.c();
            int build = reader.c();
            int revision = reader.c();
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName();
            // System.Version throws ArgumentOutOfRangeException for a negative part, so a bad
            // version lands in the catch below instead of escaping.
            try
            {
                System.Version vers = new System.Version(major, minor, build, revision);
                assemblyName.Name = data;
                assemblyName.Version = vers;
                assemblyName.SetPublicKeyToken(data2);
                fullName = StringUtil.l(assemblyName.FullName);
            }
            catch (System.Exception ex)
            {
                // An exception for which ExceptionPolicy.V returns true is rethrown; any other
                // leaves the identity usable under the name "<Invalid>".
                if (ExceptionPolicy.V(ex))
                {
                    throw;
                }
                assemblyName.Name = "<Invalid>";
                fullName = StringUtil.l(assemblyName.Name);
            }
        }
        
        /// <summary>
        /// Returns the id read by the constructor.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal uint GetFlags()
        {
            return this.id;
        }

        public string FullName
        {
            get
            {
                return this.fullName;
            }
        }
        
        public System.Reflection.Assembly LoadAssembly(bool load)
        {
            return null;
        }
        
        /// <summary>
        /// Rebuilds the parts from fullName with an AssemblyName and writes them: the id, the name,
        /// the key length as an int followed by the key bytes (or a single 0 when there is no
        /// token), then four ushort version parts, or four zeros when the parsed name has no
        /// version.
        /// </summary>
        internal void WriteTo(System.IO.BinaryWriter writer)
        {
            writer.Write(this.id);
            System.Reflection.AssemblyName name = new System.Reflection.AssemblyName(this.fullName);
            writer.Write(name.Name);
            byte[] key = name.GetPublicKeyToken();
            if ((key != null))
            {
                writer.Write(key.Length);
                writer.Write(key);
            }
            else
            {
                writer.Write(0);
            }
            System.Version version = name.Version;
            if ((version != null))
            {
                writer.Write(((ushort)(version.Major)));
                writer.Write(((ushort)(version.Minor)));
                writer.Write(((ushort)(version.Build)));
                writer.Write(((ushort)(version.Revision)));
            }
            else
            {
                writer.Write(((ushort)(0)));
                writer.Write(((ushort)(0)));
                writer.Write(((ushort)(0)));
                writer.Write(((ushort)(0)));
            }
        }
        
        /// <summary>
        /// Takes only the display name; id keeps its own value, so GetFlags and WriteTo still write
        /// this instance's id.
        /// </summary>
        internal void CopyFrom(AssemblyIdentity other)
        {
            this.fullName = other.fullName;
        }
    }

    /// <summary>
    /// Module entry with a name and an optional AssemblyIdentity, built either from a report stream
    /// or from a name plus a counter shared across instances.
    /// </summary>
    public class ManagedModule : ModuleDescriptor
    {
        private string name;
        private AssemblyIdentity assembly;
        /// <summary>
        /// Shared by every ManagedModule made with the name-only constructor; it starts at 0, so
        /// the first such module gets 1.
        /// </summary>
        private static uint nextId;

        /// <summary>
        /// base(reader) runs first, so the base fields are read before the name and the assembly
        /// reference, matching the order in WriteBody.
        /// </summary>
        internal ManagedModule(ReportReader reader, ReportContext context)
            : base(reader)
        {
            this.name = reader.G();
            uint assemblyOffset = reader.B();
            // An offset of 0 means no assembly and leaves the property null. Any other value must
            // be found through context.i, or loading stops with IOException.
            if ((assemblyOffset != 0))
            {
                this.assembly = context.i(assemblyOffset);
                if ((this.assembly == null))
                {
                    throw new System.IO.IOException("Assembly not found.");
                }
            }
        }
        
        internal ManagedModule(string name)
        {
            // Pre-increments the static counter, so successive calls get 1, 2, 3 and so on; that
            // value and the name are passed to m.
            uint index = (ManagedModule.nextId = (ManagedModule.nextId + 1U));
            this.m(((uint)(index)), name);
            this.name = name;
        }
        
        public string Name
        {
            get
            {
                return this.name;
            }
        }
        
        public AssemblyIdentity Assembly
        {
            get
            {
                return this.assembly;
            }
        }
        
        /// <summary>
        /// Allows the first assignment and re-assigning the same instance. A different instance,
        /// including null once one is set, throws InvalidOperationException.
        /// </summary>
        internal void SetAssembly(AssemblyIdentity value)
        {
            if (((this.assembly != null)
                        && (this.assembly != value)))
            {
                throw new System.InvalidOperationException("Cannot reassign an Assembly to a Module.");
            }
            this.assembly = value;
        }
        
        internal override void WriteBody(System.IO.BinaryWriter writer)
        {
            // Base fields go first, matching the reading constructor.
            base.WriteBody(writer);
            writer.Write(this.name);
            // Writes 0 when there is no assembly, the same value the reading constructor treats as
            // no assembly.
            writer.Write((this.assembly != null) ? ((uint)(this.assembly.GetFlags())) : 0U);
        }
    }

    /// <summary>
    /// Base for type entries. It holds a module key, an element kind and a TypeName, and derives
    /// most Is* answers from Attributes, GetTypeFlags and kind. In this class the virtual members
    /// return null, false, 0 or an empty collection; subclasses override them.
    /// </summary>
    public abstract class ManagedType
    {
        private ModuleKey moduleHandle;
        private ElementKind kind;
        private TypeName typeName;
        /// <summary>
        /// TypeDefinition2 entries for this type. AddDefinition adds to this list, and
        /// GetDefinitionList hands out the same instance rather than a copy.
        /// </summary>
        private ItemCollection<TypeDefinition2> definitions;

		internal ManagedType(ModuleKey moduleHandle, string namespaceName, string name, bool isValid, ElementKind kind)
			: this()
		{
			this.Initialize(moduleHandle, namespaceName, name, isValid, kind);
		}

		/// <summary>
		/// Leaves all fields unset. Initialize or CopyFrom must run before any member that reads
		/// typeName, such as Name, IsValid or FormatName.
		/// </summary>
		internal ManagedType()
		{
		}
        
        internal void Initialize(ModuleKey moduleHandle, string namespaceName, string name, bool isValid, ElementKind kind)
        {
            this.moduleHandle = moduleHandle;
            // The new TypeName receives this instance as its first argument.
            this.typeName = new TypeName(this, namespaceName, name, isValid, null, kind);
            this.kind = kind;
        }
        
        /// <summary>
        /// Copies the kind, the module key and the TypeName reference, but not definitions. The
        /// shared TypeName was constructed with the other object as its first argument.
        /// </summary>
        internal void CopyFrom(ManagedType other)
        {
            this.moduleHandle = other.moduleHandle;
            this.kind = other.kind;
            this.typeName = other.typeName;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal bool IsValid()
        {
            return this.typeName.IsMarked();
        }
        
        public ModuleKey ModuleHandle
        {
            get
            {
                return this.moduleHandle;
            }
        }
        
        public TypeName NameInfo
        {
            get
            {
                return this.typeName;
            }
        }
        
        public string Namespace
        {
            get
            {
                return this.typeName.FullName;
            }
        }
        
        public string Name
        {
            get
            {
                return this.typeName.AssemblyQualifiedName;
            }
        }
        
        public virtual AssemblyIdentity Assembly
        {
            get
            {
                return null;
            }
        }
        
        public virtual ManagedModule Module
        {
            get
            {
                return null;
            }
        }
        
        /// <summary>
        /// Appends ", " and the assembly's FullName to Name when Assembly is non-null. In this base
        /// class Assembly is null, so only subclasses that override it produce the longer form.
        /// </summary>
        public string AssemblyQualifiedName
        {
            get
            {
                AssemblyIdentity tAssembly = this.Assembly;
                if ((tAssembly != null))
                {
                    return (this.Name + (", " + tAssembly.FullName));
                }
                return this.Name;
            }
        }
        
        public virtual bool IsGenericInstance
        {
            get
            {
                return false;
            }
        }
        
        public virtual bool IsModuleType
        {
            get
            {
                return false;
            }
        }
        
        internal TypeDefinition2[] GetTypeDefinitions()
        {
            return CollectionExtensions.E<TypeDefinition2>(this.definitions);
        }

		[System.Runtime.CompilerServices.SpecialName]
		internal ItemCollection<TypeDefinition2> GetDefinitionList()
		{
			return this.definitions;
		}

		/// <summary>
		/// Skips a definition already in the list, so adding the same entry twice keeps a single
		/// copy.
		/// </summary>
		internal void AddDefinition(TypeDefinition2 definition)
        {
            if ((false == this.definitions.Contains(definition)))
            {
                this.definitions.Add(definition);
            }
        }
        
        
		public virtual ReadOnlyCollection<ManagedType> GenericArguments
        {
            get
            {
                return ArrayUtilities<ManagedType>.EmptyCollection;
            }
        }
        
		/// <summary>
		/// The base result is TypeFlags.I. IsForwarded, IsByRef, IsDelegate and the kind tests all
		/// read through this virtual method, so a subclass override changes them together.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal virtual TypeFlags GetTypeFlags()
        {
			var ctype = TypeFlags.I;
			return ctype;
        }
        
        public bool IsForwarded
        {
            get
            {
                return ((this.GetTypeFlags() & TypeFlags.n) 
                            != 0);
            }
        }
        
        public virtual System.Reflection.TypeAttributes Attributes
        {
            get
            {
                return System.Reflection.TypeAttributes.NotPublic;
            }
        }
        
        public virtual ManagedType DeclaringType
        {
            get
            {
                return null;
            }
        }

		public bool IsByRef
		{
			get
			{
				return ((this.GetTypeFlags() & TypeFlags.t)
							!= 0);
			}
		}

		public bool IsVisible
		{
			get
			{
				// As a value, VisibilityMask equals TypeAttributes.NestedFamORAssem (7), so that
				// case covers family-or-assembly nested types. Nested public, family and
				// family-or-assembly types are visible only when DeclaringType is non-null and
				// itself visible, checked recursively up the nesting chain; the other nested
				// levels are never visible.
				switch ((this.Attributes & System.Reflection.TypeAttributes.VisibilityMask))
				{
					case System.Reflection.TypeAttributes.NestedPrivate:
					case System.Reflection.TypeAttributes.NestedAssembly:
					case System.Reflection.TypeAttributes.NestedFamANDAssem:
						return false;

					case System.Reflection.TypeAttributes.NestedPublic:
					case System.Reflection.TypeAttributes.NestedFamily:
					case System.Reflection.TypeAttributes.VisibilityMask:

						if (this.DeclaringType != null && this.DeclaringType.IsVisible)
						{
							return true;
						}
						else
						{
							return false;
						}

					case System.Reflection.TypeAttributes.Public:
						return true;

					case System.Reflection.TypeAttributes.NotPublic:
						return false;

					default:
						throw new System.InvalidOperationException("Unexpected type attribute");
				}
			}
		}
        
        public bool IsInterface
        {
            get
            {
                // TypeAttributes.Interface and ClassSemanticsMask are both 0x20, so this is true
                // exactly when the interface bit is set.
                return ((this.Attributes & System.Reflection.TypeAttributes.ClassSemanticsMask) 
                            == System.Reflection.TypeAttributes.ClassSemanticsMask);
            }
        }
        
        public bool IsNested
        {
            get
            {
                // Every visibility value except Public and NotPublic is a nested one; here, as in
                // IsVisible, VisibilityMask stands for NestedFamORAssem.
                switch ((this.Attributes & System.Reflection.TypeAttributes.VisibilityMask))
                {
                    case System.Reflection.TypeAttributes.NestedPublic:
                    case System.Reflection.TypeAttributes.NestedPrivate:
                    case System.Reflection.TypeAttributes.NestedFamily:
                    case System.Reflection.TypeAttributes.NestedAssembly:
                    case System.Reflection.TypeAttributes.NestedFamANDAssem:
                    case System.Reflection.TypeAttributes.VisibilityMask:
                        return true;

                    default:
                        return false;
                }
            }
        }
        
        public bool IsDelegate
        {
            get
            {
                return ((this.GetTypeFlags() & TypeFlags.y) 
                            != 0);
            }
        }
        
        public bool IsClassKind
        {
            get
            {
                // IsClassKind, IsStruct, IsArray and HasGenericParams each mask the flags with
                // TypeFlags.r and compare the result with a single value.
                return ((this.GetTypeFlags() & TypeFlags.r) 
                            == TypeFlags.k);
            }
        }
        
        public bool IsStruct
        {
            get
            {
                return ((this.GetTypeFlags() & TypeFlags.r) 
                            == TypeFlags.M);
            }
        }
        
        public bool IsArray
        {
            get
            {
                return ((this.GetTypeFlags() & TypeFlags.r) 
                            == TypeFlags.q);
            }
        }

		public ElementKind Kind
		{
			get
			{
				return this.kind;
			}
		}

		public bool IsArrayType
		{
			get
			{
				// Decided by kind, unlike IsArray, which reads the flags. Both accepted kinds also
				// count as composite in IsCompositeKind.
				return ((this.kind == ElementKind.g)
							|| (this.kind == ElementKind.kI));
			}
		}

		public bool IsPointerType
		{
			get
			{
                return (this.kind == ElementKind.J);
			}
		}

		public bool IsTypeParameter
		{
			get
			{
                return (this.kind == ElementKind.P);
			}
		}
        
        public bool IsContainer
        {
            get
            {
                return ManagedType.IsCompositeKind(this.kind);
            }
        }
        
        /// <summary>
        /// Fifteen kinds qualify. The list matches IsSimpleKind except that it includes
        /// ElementKind.T and leaves out ElementKind.s.
        /// </summary>
        public bool IsPrimitive
        {
            get
            {
                switch (this.kind)
                {
                    case ElementKind.C:
                    case ElementKind.D:
                    case ElementKind.L:
                    case ElementKind.W:
                    case ElementKind.V:
                    case ElementKind.R:
                    case ElementKind.b:
                    case ElementKind.H:
                    case ElementKind.x:
                    case ElementKind.o:
                    case ElementKind.n:
                    case ElementKind.M:
                    case ElementKind.T:
                    case ElementKind.Y:
                    case ElementKind.Z:
                        return true;

                    default:
                        return false;
                }
            }
        }
        
        /// <summary>
        /// Five kinds count as composite: s, A, g, kk and kI. TypeDefinition2 uses this test to
        /// choose which members produce element slots, and when an array element gets a shape with
        /// no further nesting.
        /// </summary>
        internal static bool IsCompositeKind(ElementKind kind)
        {
            ElementKind f = kind;
            
            switch (f)
            {
                case ElementKind.s:
                    
                case ElementKind.A:
                    
                case ElementKind.g:
                    
                case ElementKind.kk:
                    
                case ElementKind.kI:
                    return true;

                default:
                    return false;
            }
        }


		public virtual bool IsInstantiated
		{
			get
			{
				return false;
			}
		}

		public virtual ManagedType GetElementType()
		{
			return null;
		}

		public virtual int Rank
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// The same fifteen-kind test as IsPrimitive apart from one member: s is accepted here and
		/// T is not. A kind of s is therefore both simple and composite.
		/// </summary>
		public static bool IsSimpleKind(ElementKind kind)
		{
			ElementKind f = kind;
            switch (f)
            {
                case ElementKind.C:
					return true;

                case ElementKind.D:
					return true;

                case ElementKind.L:
					return true;

                case ElementKind.W:
					return true;

                case ElementKind.V:
					return true;

                case ElementKind.R:
					return true;

                case ElementKind.b:
					return true;

                case ElementKind.H:
					return true;

                case ElementKind.x:
					return true;

                case ElementKind.o:
					return true;

                case ElementKind.n:
					return true;

                case ElementKind.M:
					return true;

                case ElementKind.s:
					return true;

                case ElementKind.Y:
					return true;

                case ElementKind.Z:
					return true;

				default:
					return false;
			}
		}

		public bool IsIntrinsic
		{
			get
			{
				return ManagedType.IsSimpleKind(this.kind);
			}
		}

		public bool HasGenericParams
		{
			get
			{
				return ((this.GetTypeFlags() & TypeFlags.r) 
							== TypeFlags.g);
			}
		}

		public override string ToString()
		{
			return this.Name;
		}

		public string FormatName(TypeNameStyle style, TypeNameParts parts)
		{
			return this.typeName.FormatName(style, parts);
		}

		/// <summary>
		/// Writes a one-byte tag, 1 for TypeDefinition and 0 for NamedType, then the body from
		/// WriteEntry. TypeDefinition is tested first. Any other class throws before anything is
		/// written.
		/// </summary>
		internal void WriteTo(System.IO.BinaryWriter writer)
		{
			if (this is TypeDefinition)
			{
				writer.Write(((byte)(1)));
			}
			else if (this is NamedType)
			{
				writer.Write(((byte)(0)));
			}
			else
			{
				throw new System.InvalidOperationException("Unexpected ManagedType class.");
			}
			this.WriteEntry(writer);
		}

        internal abstract void WriteEntry(System.IO.BinaryWriter writer);
    }
    
    /// <summary>
    /// Wraps a raw uint; equality, hashing and ordering all use that value directly.
    /// </summary>
    public struct ModuleKey : System.IEquatable<ModuleKey>, System.IComparable<ModuleKey>
    {
        /// <summary>
        /// Only the top bit of the 32-bit value, 2^31.
        /// </summary>
        private const uint ForeignBit = 2147483648u;
        private uint value;

        internal ModuleKey(uint value)
        {
            this.value = value;
        }
        
        internal uint GetValue()
        {
            return this.value;
        }
        
        public static bool operator ==(ModuleKey a, ModuleKey b)
        {
            return (a.value == b.value);
        }
        
        public static bool operator !=(ModuleKey a, ModuleKey b)
        {
            return (false == (a.value == b.value));
        }
        
        public override bool Equals(object obj)
        {
            return ((obj is ModuleKey) 
                        && (((ModuleKey)(obj)).value == this.value));
        }
        
        public override int GetHashCode()
        {
            return ((int)(this.value));
        }
        
        public bool Equals(ModuleKey other)
        {
            return (this.value == other.value);
        }
        
        /// <summary>
        /// Sets the top bit and keeps the rest; for example, 5 becomes 2147483653. Applying it to a
        /// key that already has the bit returns an equal key.
        /// </summary>
        internal ModuleKey WithForeignBit()
        {
            return new ModuleKey((this.value | ForeignBit));
        }
        
        /// <summary>
        /// Compares the unsigned values, so every key with the top bit set sorts after every key
        /// without it.
        /// </summary>
        public int CompareTo(ModuleKey other)
        {
            return this.value.CompareTo(other.value);
        }

        /// <summary>
        /// The default key, with value 0; it equals any key built from 0.
        /// </summary>
        internal static readonly ModuleKey Empty = default(ModuleKey);
    }

    /// <summary>
    /// Wraps a uint token with value equality. Empty is the default value, and the reading
    /// constructor of TypeDefinition2 treats a token equal to it as no reference.
    /// </summary>
    public struct MemberToken : System.IEquatable<MemberToken>
    {
        private uint value;

        internal MemberToken(uint value)
        {
            this.value = value;
        }
        
        internal uint GetValue()
        {
            return this.value;
        }
        
        public static bool operator ==(MemberToken a, MemberToken b)
        {
            return (a.value == b.value);
        }
        
        public static bool operator !=(MemberToken a, MemberToken b)
        {
            return (false == (a.value == b.value));
        }
        
        public override bool Equals(object obj)
        {
            return ((obj is MemberToken) 
                        && (((MemberToken)(obj)).value == this.value));
        }
        
        public override int GetHashCode()
        {
            return ((int)(this.value));
        }
        
        public bool Equals(MemberToken other)
        {
            return (this.value == other.value);
        }

        internal static readonly MemberToken Empty = default(MemberToken);
    }

    /// <summary>
    /// Pairs a module key with a raw token; Equals requires both parts to match.
    /// </summary>
    internal struct ModuleTokenPair : System.IEquatable<ModuleTokenPair>
    {
        internal ModuleKey Module;
        internal uint Token;

        internal ModuleTokenPair(ModuleKey module, uint token)
        {
            this.Module = module;
            this.Token = token;
        }
        
        public override int GetHashCode()
        {
            // Adds the token to the module's hash in long arithmetic and casts the sum back to
            // int. Pairs with equal sums therefore share a hash; for example, module 1 with token
            // 2 and module 2 with token 1 both give 3.
            return ((int)((this.Module.GetHashCode() + ((long)(this.Token)))));
        }
        
        public bool Equals(ModuleTokenPair other)
        {
            return ((other.Token == this.Token) 
                        && (other.Module == this.Module));
        }
    }

    /// <summary>
    /// Type entry with an empty namespace and isValid false. It cannot be written, because
    /// WriteEntry throws NotImplementedException.
    /// </summary>
    public class ObsoleteType : ManagedType
    {
        internal ObsoleteType(ModuleKey moduleHandle, string name, ElementKind kind)
            : base(moduleHandle, "", name, false, kind)
        {
        }

		internal override void WriteEntry(System.IO.BinaryWriter writer)
		{
			throw new System.NotImplementedException("An ObsoleteManagedType should not be serialized.");
		}
    }

    public partial class TypeDefinition2
    {
        /// <summary>
        /// Written first by WriteTo. Other entries store base, element and argument references as
        /// tokens like this one.
        /// </summary>
        private MemberToken token;
        private ManagedType definedType;
        /// <summary>
        /// IsUnresolved is true exactly when this is null, as it is for entries made with the
        /// token-only constructor.
        /// </summary>
        private ClassHandle scope;
        private TypeRefInfo container;
        private TypeDefinition2 baseType;
        /// <summary>
        /// Instance members. AllocateMembers sizes the array, and AddMember fills it in order, with
        /// memberCount counting the filled slots.
        /// </summary>
        private MemberDefinition[] members;
        private List<MemberDefinition> staticMembers;
        /// <summary>
        /// Slot tables built lazily from members and never rebuilt once set, so every member must
        /// be added before the first build. Each entry is dereferenced during the build.
        /// </summary>
        private ChildKind[] memberSlots;
        private ChildKind[] elementSlots;
        private int memberCount;
        private ReadOnlyCollection<TypeDefinition2> genericArguments;
        private TypeDefinition2 elementType;

        /// <summary>
        /// Holds only the token. Scope stays null, so IsUnresolved is true and ResolveGenericArgs
        /// replaces this entry with what the context returns for the token. genericArguments is
        /// left null.
        /// </summary>
        internal TypeDefinition2(MemberToken token)
        {
            this.token = token;
        }
        
        internal TypeDefinition2(MemberToken token, ManagedType definedType, ClassHandle scope, TypeRefInfo container, TypeDefinition2 baseType, TypeDefinition2 elementType, ReadOnlyCollection<TypeDefinition2> genericArguments)
        {
            this.token = token;
            this.definedType = definedType;
            this.scope = scope;
            this.container = container;
            this.baseType = baseType;
            this.elementType = elementType;
			// Null or empty arguments become the shared empty collection, so later code can read
			// Count without a null check.
			this.genericArguments = ((genericArguments != null) && (genericArguments.Count > 0)) ? genericArguments : ArrayUtilities<TypeDefinition2>.EmptyCollection;
        }
        
        /// <summary>
        /// Reads, in order: the token, the module key, the scope id, the container id, the base
        /// token, the element token, the argument count, then one token per argument. WriteTo
        /// writes the same order.
        /// </summary>
        internal TypeDefinition2(ReportReader reader, ReportContext context)
        {
            this.token = new MemberToken(reader.B());
            ModuleKey moduleKey = new ModuleKey(reader.B());
            uint scopeId = reader.B();
            uint containerId = reader.B();
            MemberToken baseTypeRef = new MemberToken(reader.B());
            MemberToken elementTypeRef = new MemberToken(reader.B());
            // The explicit cast throws InvalidCastException if context.s returns a ManagedType
            // that is not a TypeDefinition.
            this.definedType = ((TypeDefinition)(context.s(moduleKey)));
            this.scope = context.x(scopeId);
            this.container = context.j(containerId);
            this.baseType = context.F(baseTypeRef);
            this.elementType = context.F(elementTypeRef);
            int num = reader.J();
            if ((num > 0))
            {
                TypeDefinition2[] array = new TypeDefinition2[num];
                for (int i = 0; i < array.Length; i++)
                {
                    MemberToken tRef = new MemberToken(reader.B());
                    TypeDefinition2 argType = context.F(tRef);
                    // When context.F returns null for a non-empty token, a token-only entry keeps
                    // the reference for ResolveGenericArgs. An Empty token leaves the slot null.
                    if ((argType == null))
                    {
                        if ((tRef != MemberToken.Empty))
                        {
                            argType = new TypeDefinition2(tRef);
                        }
                    }
                    array[i] = argType;
                }
                this.genericArguments = new ReadOnlyCollection<TypeDefinition2>(array);
            }
			else
			{
				this.genericArguments = ArrayUtilities<TypeDefinition2>.EmptyCollection;
			}
        }
        
        public ManagedType DefinedType
        {
            get
            {
                return this.definedType;
            }
        }

        public ClassHandle Scope
        {
            get
            {
                return this.scope;
            }
        }
        
        public string Name
        {
            get
            {
                return this.definedType.Name;
            }
        }
        
        public AssemblyIdentity Assembly
        {
            get
            {
                return this.definedType.Assembly;
            }
        }
        
        public bool IsInterface
        {
            get
            {
                return this.definedType.IsInterface;
            }
        }
        
        public bool IsArray
        {
            get
            {
                return this.definedType.IsArray;
            }
        }

        public bool IsArrayType
        {
            get
            {
                return this.definedType.IsArrayType;
            }
        }

        public bool IsPrimitive
        {
            get
            {
                return this.definedType.IsPrimitive;
            }
        }
        
        public int Rank
        {
            get
            {
                return this.definedType.Rank;
            }
        }
        
        public bool HasGenericParams
        {
            get
            {
                return this.definedType.HasGenericParams;
            }
        }
        
        public bool IsIntrinsic
        {
            get
            {
                return this.definedType.IsIntrinsic;
            }
        }
        
        public TypeFlags Flags
        {
            get
            {
                return this.definedType.GetTypeFlags();
            }
        }
        
        public bool IsClassKind
        {
            get
            {
                return this.definedType.IsClassKind;
            }
        }

		public TypeRefInfo Container
		{
			get
			{
				return this.container;
			}
		}

		public TypeDefinition2 BaseType
		{
			get
			{
				return this.baseType;
			}
		}

		public ReadOnlyCollection<TypeDefinition2> GenericArguments
		{
			get
			{
				return this.genericArguments;
			}
		}
        
		public TypeDefinition2 ElementType
		{
			get
			{
				return this.elementType;
			}
		}
        
        [System.Runtime.CompilerServices.SpecialName]
        internal MemberToken GetToken()
        {
            return this.token;
        }
        
		[System.Runtime.CompilerServices.SpecialName]
		internal bool IsUnresolved()
		{
			return (this.scope == null);
		}
        
        /// <summary>
        /// Writes the fields in the order the reading constructor reads them. A missing container,
        /// base type or element type is written as 0, and a null argument as the value of
        /// MemberToken.Empty. definedType and scope are dereferenced, so both must be set.
        /// </summary>
        internal void WriteTo(System.IO.BinaryWriter writer)
        {
            writer.Write(this.token.GetValue());
            writer.Write(this.definedType.ModuleHandle.GetValue());
            writer.Write(this.scope.h());
			writer.Write((this.container != null) ? ((uint)(this.container.j())) : 0u);
			writer.Write((uint)(this.baseType != null ? (int)this.baseType.GetToken().GetValue() : 0));
			writer.Write((uint)(this.elementType != null ? (int)this.elementType.GetToken().GetValue() : 0));
            writer.Write(this.genericArguments.Count);
            int i = 0;
            while ((i < this.genericArguments.Count))
            {
                TypeDefinition2 mt = this.genericArguments[i];
                if ((mt != null))
                {
					writer.Write(mt.GetToken().GetValue());
                }
                else
                {
					writer.Write(MemberToken.Empty.GetValue());
                }
                i += 1;
            }
		}
        
        /// <summary>
        /// Starts at baseType, so a type is not derived from itself. It then walks the whole chain,
        /// comparing each entry with type.Equals.
        /// </summary>
        public bool IsDerivedFrom(TypeDefinition2 type)
        {
            Guard.l(type, "type");
            TypeDefinition2 current = this.baseType;

            while ((current != null))
            {
                if (type.Equals(current))
                {
                    return true;
                }

                current = current.baseType;
            }

            return false;
        }
        
        /// <summary>
        /// Starts at type itself, so x.IsBaseOf(x) is true, unlike x.IsDerivedFrom(x).
        /// </summary>
        public bool IsBaseOf(TypeDefinition2 type)
        {
            Guard.l(type, "type");
            TypeDefinition2 current = type;

            while ((current != null))
            {
                if (current.Equals(this))
                {
                    return true;
                }

                current = current.baseType;
            }

            return false;
        }
        
        /// <summary>
        /// Rebuilds the argument list. Null slots stay null and resolved entries are kept.
        /// Unresolved entries are replaced by what context.F returns for their token, which may be
        /// null. genericArguments must already be set, which rules out entries from the token-only
        /// constructor.
        /// </summary>
        internal void ResolveGenericArgs(ReportContext context)
        {
            if ((this.genericArguments.Count > 0))
            {
                TypeDefinition2[] newArgTypes = new TypeDefinition2[this.genericArguments.Count];
                for (int i = 0; i < newArgTypes.Length; i++)
                {
                    if ((this.genericArguments[i] != null))
                    {
                        if ((this.genericArguments[i].IsUnresolved()))
                        {
                            newArgTypes[i] = context.F(this.genericArguments[i].GetToken());
                        }
                        else
                        {
                            newArgTypes[i] = this.genericArguments[i];
                        }
                    }
                }
                this.genericArguments = new ReadOnlyCollection<TypeDefinition2>(newArgTypes);
            }
        }
        
        /// <summary>
        /// Shares the other entry's arrays rather than cloning them. The token, elementType and
        /// staticMembers are not copied. The member arrays and counts are copied only when other
        /// has members; otherwise this entry keeps its own.
        /// </summary>
        internal void CopyFrom(TypeDefinition2 other)
        {
            this.definedType = other.definedType;
            this.container = other.container;
            this.scope = other.scope;
            this.baseType = other.baseType;
            if ((other.members != null))
            {
                this.members = other.members;
                this.memberSlots = other.memberSlots;
                this.elementSlots = other.elementSlots;
                this.memberCount = other.memberCount;
            }
            this.genericArguments = other.genericArguments;
        }
        
        internal void AllocateMembers(int count)
        {
            this.members = new MemberDefinition[count];
        }

		/// <summary>
		/// Returns true when this call filled the last slot. For example, after AllocateMembers(3)
		/// the third call returns true, and a fourth throws IndexOutOfRangeException.
		/// </summary>
		internal bool AddMember(MemberDefinition member)
		{
			this.members[memberCount++] = member;
			return (this.memberCount == this.members.Length);
		}

		internal void AddStaticMember(MemberDefinition member)
		{
			if ((this.staticMembers == null))
			{
				this.staticMembers = new List<MemberDefinition>();
			}
			this.staticMembers.Add(member);
		}

        /// <summary>
        /// Checks the base type first unless DeclaredOnly is set, then static members when Static
        /// is set, then instance members when Instance is set. Instance members are counted by
        /// array length, so allocated but unfilled slots still count.
        /// </summary>
        public bool HasMembers(System.Reflection.BindingFlags flags)
        {
            if (((flags 
                            & System.Reflection.BindingFlags.DeclaredOnly) 
                        == 0))
            {
                if (((this.baseType != null) 
                            && this.baseType.HasMembers(flags)))
                {
                    return true;
                }
            }
            if (((flags 
                            & System.Reflection.BindingFlags.Static) 
                        != 0))
            {
                if (((this.staticMembers != null) 
                            && (this.staticMembers.Count > 0)))
                {
                    return true;
                }
            }
            if (((flags 
                            & System.Reflection.BindingFlags.Instance) 
                        != 0))
            {
                if (((this.members != null) 
                            && (this.members.Length > 0)))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns a copy so callers cannot change the cache; returns null when members were never
        /// allocated.
        /// </summary>
        public ChildKind[] GetMemberSlots()
        {
            this.BuildMemberSlots();
            if ((this.memberSlots == null))
            {
                return null;
            }
            return ((ChildKind[])(this.memberSlots.Clone()));
        }
        
        private void BuildMemberSlots()
        {
            if (((this.memberSlots == null) 
                        && (this.members != null)))
            {
				List<ChildKind> newArrayPairs = new List<ChildKind>();

                foreach (MemberDefinition field in this.members)
                {
                    // A member whose W is ElementKind.T is expanded into one slot per slot of the
                    // type in its V, each pairing the member with that inner slot. If V is null or
                    // returns null, the member takes a single slot, and an empty inner array adds
                    // nothing. For example, members a and b, where b's type gives 3 slots, yield
                    // (a,null), (b,s0), (b,s1), (b,s2).
                    if ((field.W == ElementKind.T))
                    {
                        ChildKind[] ptrIndices = null;

                        if (field.V != null)
                        {
							ptrIndices = field.V.GetMemberSlots();
						}

                        if (ptrIndices == null)
                        {
                            newArrayPairs.Add(new ChildKind(field, null));
                        }
						else
						{
							foreach (ChildKind pair in ptrIndices)
							{
                                newArrayPairs.Add(new ChildKind(field, pair));
							}
						}
					}
                    else
                    {
                        newArrayPairs.Add(new ChildKind(field, null));
                    }
                }

                this.memberSlots = newArrayPairs.ToArray();
            }
        }

		/// <summary>
		/// Totals slots along the base chain. It returns null when this type has no slot table or
		/// any base returns null; otherwise it returns its own count plus the base's. For example,
		/// a base with 2 slots and 3 own slots give 5.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal int? GetMemberSlotCount()
		{
			this.BuildMemberSlots();
			int? kResult = new int?();
			if ((this.memberSlots != null))
			{
				if ((this.baseType != null))
				{
					kResult = this.baseType.GetMemberSlotCount();
					if (kResult.HasValue)
					{
						kResult = new int?(kResult.GetValueOrDefault() + this.memberSlots.Length);
					}
				}
				else
				{
					kResult = new int?(this.memberSlots.Length);
				}
			}
			return kResult;
		}

        public ChildKind[] GetElementSlots()
        {
            this.BuildElementSlots();
            if ((this.elementSlots == null))
            {
                return null;
            }
            return ((ChildKind[])(this.elementSlots.Clone()));
        }

        /// <summary>
        /// Unlike member slots, only two kinds of member produce entries here. A member whose W is
        /// ElementKind.T, with a non-null V, adds one entry per element slot of that type, and a
        /// member of a composite kind adds one entry. All other members add none.
        /// </summary>
        private void BuildElementSlots()
        {
            if (((this.elementSlots == null) 
                        && (this.members != null)))
            {
                List<ChildKind> array = new List<ChildKind>();

                foreach (var field in this.members)
                {
                    if ((field.W == ElementKind.T))
                    {
                        if (field.V != null)
                        {
                            ChildKind[] ptrIndices = field.V.GetElementSlots();
                            // When the inner type has no element table, this returns without
                            // caching, so elementSlots stays null, GetElementSlots returns null,
                            // and the next call tries again.
                            if (ptrIndices == null)
                            {
                                return;
                            }

							if (ptrIndices.Length > 0)
							{
								foreach (var pair in ptrIndices)
								{
									array.Add(new ChildKind(field, pair));
								}
							}
                        }
                    }
                    else if (ManagedType.IsCompositeKind(field.W))
                    {
                        array.Add(new ChildKind(field, null));
                    }
                }

                this.elementSlots = array.ToArray();
            }
        }

		[System.Runtime.CompilerServices.SpecialName]
		internal int? GetElementSlotCount()
		{
			this.BuildElementSlots();
			int? kResult = new int?();
			if ((this.elementSlots != null))
			{
				if ((this.baseType != null))
				{
					kResult = this.baseType.GetElementSlotCount();
					if (kResult.HasValue)
					{
						kResult = new int?(kResult.GetValueOrDefault() + this.elementSlots.Length);
					}
				}
				else
				{
					kResult = new int?(this.elementSlots.Length);
				}
			}
			return kResult;
		}

		/// <summary>
		/// Builds a shape only for kinds g and kI and returns null for any other kind. When
		/// withIndices is false, or there are no bounds, only the dimension count is set.
		/// </summary>
		private ArrayShape CreateArrayShape(int slot, TypeDefinition2 element, ArrayBounds bounds, bool withIndices)
		{
			switch (this.Kind)
			{
				case ElementKind.g:
					if ((bounds != null))
					{
						int dimensionCount = bounds.k.Length;
						if (withIndices)
						{
							// Splits slot into one index per dimension, with the last dimension
							// varying fastest, then adds bounds.g. For example, with bounds.k [2,
							// 3], bounds.g [0, 0] and slot 4: index 1 gets 4 % 3 = 1 and stride
							// becomes 3; index 0 gets 4 / 3 % 2 = 1; the indices are [1, 1].
							int[] indices = new int[dimensionCount];
							int stride = 1;
							int index = dimensionCount;
							while ((--index >= 0))
							{
								int length = bounds.k[index];
								// A zero entry would cause a division by zero in the modulo, so it
								// is logged and the shape falls back to the dimension count alone.
								if ((length == 0))
								{
									Log.W("Zero length array dimension in type " + this.NameInfo);
									return new ArrayShape(this, element, dimensionCount);
								}
								indices[index] = ((slot / stride % length) + bounds.g[index]);
								stride *= length;
							}
							return new ArrayShape(this, element, indices);
						}
						return new ArrayShape(this, element, dimensionCount);
					}
					return new ArrayShape(this, element, 0);

				// For kind kI, the slot itself is the single index.
				case ElementKind.kI:
					if (withIndices)
					{

						return new ArrayShape(this, element, new int[]
						{
							slot
						});
					}
					return new ArrayShape(this, element, 1);

				default:
					return null;
			}
		}

		private ArrayShape CreateArrayShape(int slot, TypeDefinition2 element, ArrayBounds bounds)
		{
			return this.CreateArrayShape(slot, element, bounds, true);
		}

		/// <summary>
		/// Maps a flat element-slot number to a ChildKind chain; a negative slot gives null.
		/// </summary>
		internal ChildKind ResolveSlot(int slot, ArrayBounds bounds, bool withIndices)
		{
			if (slot < 0)
			{
				return null;
			}
			if (this.IsArrayType)
			{
				if ((this.elementType == null))
				{
					return null;
				}
				// Elements of a composite kind have no inner slots, so the slot maps straight to
				// an element shape.
				if (ManagedType.IsCompositeKind(this.elementType.Kind))
				{
					MemberDefinition cs = this.CreateArrayShape(slot, this.elementType, bounds, withIndices);
					return new ChildKind(cs, null);
				}
				int? kp = this.elementType.GetElementSlotCount();
                if (kp == null || kp.Value == 0)
                {
                    return null;
                }

				// Each element spans kp slots, so slot % kp picks the slot inside the element and
				// slot / kp picks the element. For example, kp 3 and slot 7 give inner slot 1 of
				// element 2. A null or zero count returned null above.
				int kidx = (slot % (int)kp);
				ChildKind kparent = this.elementType.ResolveSlot(kidx, bounds, withIndices);
				if ((kparent == null))
				{
					return null;
				}

				MemberDefinition name = this.CreateArrayShape(slot / kp.Value, this.elementType, bounds, withIndices);
				return new ChildKind(name, kparent);
			}
			else
			{
				this.BuildElementSlots();
				if ((this.elementSlots == null))
				{
					return null;
				}
				// Base-type slots come first. For example, with a base count of 2, slot 1 goes to
				// the base with its original number, and slot 3 becomes own index 1. A slot past
				// the end throws IndexOutOfRangeException.
				int num = slot;
				if ((this.baseType != null))
				{
					int? kp = this.baseType.GetElementSlotCount();
					if (kp.HasValue)
					{
						num -= (int)kp;
					}
					else
					{
						return null;
					}
				}
				if (num < 0)
				{
					return this.baseType.ResolveSlot(slot, bounds, withIndices);
				}
				return this.elementSlots[num];
			}
		}

		/// <summary>
		/// Same mapping as ResolveSlot, but over member slots and always with indices. For arrays,
		/// bounds must be given (null returns null), and elementType must be set because it is
		/// dereferenced without a check.
		/// </summary>
		internal ChildKind FindSlot(int slot, ArrayBounds bounds)
		{
			if (slot < 0)
			{
				return null;
			}
			if (this.IsArrayType)
			{
				if (bounds == null)
				{
					return null;
				}
				if (ManagedType.IsCompositeKind(this.elementType.Kind))
				{
					MemberDefinition variable = this.CreateArrayShape(slot, this.elementType, bounds);
					return new ChildKind(variable, null);
				}
				int? upperBound = this.elementType.GetMemberSlotCount();
				if ((upperBound.HasValue == false || upperBound.Value == 0))
				{
					return null;
				}
				else
				{
					int kidx = (slot % (int)upperBound);
					
                    ChildKind kparent = this.elementType.FindSlot(kidx, bounds);
					if ((kparent == null))
					{
						return null;
					}
					else
					{
						MemberDefinition variable = this.CreateArrayShape(slot / upperBound.Value, this.elementType, bounds);
						return new ChildKind(variable, kparent);
					}
				}
			}
			else
			{
				this.BuildMemberSlots();
				if ((this.memberSlots == null))
				{
					return null;
				}
				int num = slot;
				if ((this.baseType != null))
				{
					int? kp = this.baseType.GetMemberSlotCount();
					if (kp.HasValue == false)
					{
						return null;
					}
					num -= (int)kp;
				}
				if ((num < 0))
				{
					return this.baseType.FindSlot(slot, bounds);
				}
				return this.memberSlots[num];
			}
		}
        
        /// <summary>
        /// Collects base members first, recursively with the same flags, then static members, then
        /// instance members, so results run from the root base type down. No name or visibility
        /// filter is applied, and a partly filled member array throws first.
        /// </summary>
        public MemberDefinition[] GetMembers(System.Reflection.BindingFlags flags)
        {
            this.EnsureMembersInitialized();
			List<MemberDefinition> results = new List<MemberDefinition>();
            if (((flags & BindingFlags.DeclaredOnly) == 0))
            {
                if ((this.baseType != null))
                {
                    results.AddRange(this.baseType.GetMembers(flags));
                }
            }
            if (((flags & BindingFlags.Static) != 0))
            {
                if ((this.staticMembers != null))
                {
                    results.AddRange(this.staticMembers);
                }
            }
            if (((flags & BindingFlags.Instance) != 0))
            {
				if ((this.members != null))
                {
					results.AddRange(this.members);
                }
            }
            return results.ToArray();
        }
        
		internal MemberDefinition[] GetMemberArray()
		{
			return this.members;
		}

		/// <summary>
		/// Searches own instance members, then own static members, then the base type. The first
		/// match wins; a member whose name matches but which fails the visibility test is skipped
		/// and the scan continues.
		/// </summary>
		private MemberDefinition FindMember(string name, System.Reflection.BindingFlags flags, bool inherited)
		{
			Guard.l(name, "name");
			this.EnsureMembersInitialized();
			if (((flags & System.Reflection.BindingFlags.Instance) != 0))
			{
				if ((this.members != null))
				{
					int num = 0;
					while ((num < this.members.Length))
					{
						MemberDefinition field = this.members[num];
						if (TypeDefinition2.NameMatches(name, field.E, flags))
						{
							// A Public request matches members whose b is true, and a NonPublic
							// request matches members whose b is false.
							if ((((flags & System.Reflection.BindingFlags.Public) != 0) 
										&& field.b))
							{
								return field;
							}
							if ((((flags & System.Reflection.BindingFlags.NonPublic) != 0) 
										&& (false == field.b)))
							{
								return field;
							}
						}
						num += 1;
					}
				}
			}

			if (((flags & System.Reflection.BindingFlags.Static) != 0))
			{
				if ((this.staticMembers != null))
				{
					int num = 0;
					while ((num < this.staticMembers.Count))
					{
						MemberDefinition field = this.staticMembers[num];
						if (TypeDefinition2.NameMatches(name, field.E, flags))
						{
							if ((((flags & System.Reflection.BindingFlags.Public) != 0) 
										&& field.b))
							{
								return field;
							}
							if (((flags & System.Reflection.BindingFlags.NonPublic) != 0))
							{
								// In a base type reached by inheritance, a non-public static
								// member matches only when y or u is true, instead of testing b.
								if (inherited)
								{
									if (field.y || field.u)
									{
										return field;
									}
								}
								else if ((false == field.b))
								{
									return field;
								}
							}
						}
						num += 1;
					}
				}
			}
			// Before moving to the base type, DeclaredOnly drops Instance and a missing
			// FlattenHierarchy drops Static. If neither remains, the search stops. For example,
			// Instance | Public | DeclaredOnly ends after this type.
			if ((this.baseType != null))
			{
				if (((flags & System.Reflection.BindingFlags.DeclaredOnly) != 0))
				{
					flags = (flags & ~(System.Reflection.BindingFlags.Instance));
				}
				if (((flags & System.Reflection.BindingFlags.FlattenHierarchy) == 0))
				{
					flags = (flags & ~(System.Reflection.BindingFlags.Static));
				}
				if (((flags & (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)) != 0))
				{
					return this.baseType.FindMember(name, flags, true);
				}
			}
			return null;
		}

		public MemberDefinition LookupMember(string name, System.Reflection.BindingFlags flags)
		{
			return this.FindMember(name, flags, false);
		}

		/// <summary>
		/// These flags lack FlattenHierarchy, so Static is dropped before the base, and base types
		/// are searched for public instance members only.
		/// </summary>
		public MemberDefinition FindPublicMember(string name)
		{
			return this.LookupMember(name, (BindingFlags.Instance | (BindingFlags.Static | BindingFlags.Public)));
		}

		/// <summary>
		/// name is the receiver, so it must be non-null. Both comparisons use invariant-culture
		/// rules, not ordinal ones.
		/// </summary>
		private static bool NameMatches(string name, string candidate, System.Reflection.BindingFlags flags)
		{
			if (((flags & System.Reflection.BindingFlags.IgnoreCase) != 0))
			{
				return name.Equals(candidate, System.StringComparison.InvariantCultureIgnoreCase);
			}
			return name.Equals(candidate, System.StringComparison.InvariantCulture);
		}
        
        /// <summary>
        /// Throws when members were allocated but fewer entries than their length have been added;
        /// when nothing was allocated, the check passes.
        /// </summary>
        private void EnsureMembersInitialized()
        {
            if (((this.members != null) 
                        && (this.memberCount < this.members.Length)))
            {
                throw new System.InvalidOperationException("Type fields are not correctly initialized.");
            }
        }
        
        public string FormatName(TypeNameStyle style)
        {
            return this.NameInfo.G(style);
        }
        
        public override string ToString()
        {
            return this.definedType.ToString();
        }
        
        public string FormatNameWith(TypeNameStyle style, TypeNameParts parts)
        {
            return this.definedType.FormatName(style, parts);
        }
        
		/// <summary>
		/// Used by CreateArrayShape to report a zero entry in bounds.k.
		/// </summary>
		private static readonly Logger2 Log = LogFactory.V("GaltaVan.Metadata.Managed.RuntimeType");
    }
}
