/*
 * Models managed type metadata in memory: assembly identities, modules, type definitions, runtime
 * types and module headers. Each is read from a yX or yq input, and several can be written back
 * with a BinaryWriter. Reading goes through an lt resolver that turns the numeric ids, tokens and
 * handles in the stream into objects it already knows. A module throws when its assembly id is
 * unknown, while ClassType only logs declaring, element or argument types it cannot resolve.
 * Runtime type arguments that cannot be resolved yet are kept as handle-only RuntimeType objects,
 * which Resolve later swaps for resolved ones. RuntimeType flattens its members into instance and
 * static field arrays on first request, caches them, and sums their counts up the base-type chain.
 */
namespace GraphLib
{
    using GaltaVan.Internal.Collections;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Read-only pair of flags fixed by the internal constructor; IsEnabled and IsDefault return
    /// them unchanged.
    /// </summary>
    public class ResolveOptions
    {
        private bool enabled;
        private bool isDefault;

        internal ResolveOptions(bool enabled, bool isDefault)
        {
            this.enabled = enabled;
            this.isDefault = isDefault;
        }

        public bool IsEnabled
        {
            get
            {
                return enabled;
            }
        }

        public bool IsDefault
        { get { return isDefault; } }
    }

    /// <summary>
    /// Identity of one assembly: a numeric id that modules use to refer to it, and a display name
    /// composed from simple name, version and public key token. WriteTo writes the same fields back
    /// in the order the constructor reads them.
    /// </summary>
    public class AssemblyIdentity
    {
        private uint id;
        private string fullName;

        /// <summary>
        /// Reads, in order: the id, the simple name, an int token length, that many token bytes,
        /// and four int version parts.
        /// </summary>
        internal AssemblyIdentity(yX reader)
        {
            id = reader.D();
            string name = reader.l();
            byte[] publicKeyToken = null;
            int tokenLength = reader.W();
            // A token length outside 0..65536 stops reading with an IOException. For example, -1
            // or 70000 throws, while 0 leaves publicKeyToken null and reads no bytes.
            if (tokenLength < 0 || tokenLength > 65536)
            {
                throw new System.IO.IOException("Failed to read ManagedAssembly, invalid public key token in file.");
            }

            if (tokenLength > 0)
            {
                publicKeyToken = reader.N(tokenLength);
            }

            // Version parts come in major, minor, build, revision order.
            int major = reader.f();
            int minor = reader.f();
            int build = reader.f();
            int revision = reader.f();
            AssemblyName assemblyName = new AssemblyName();
            // Composing the name can throw; for example, the Version constructor rejects a
            // negative part such as -1. Such failures are caught so that the record still gets a
            // name.
            try
            {
                Version version = new Version(major, minor, build, revision);
                assemblyName.Name = name;
                assemblyName.Version = version;
                assemblyName.SetPublicKeyToken(publicKeyToken);
                fullName = assemblyName.FullName;
            }
            catch (Exception ex)
            {
                // Exceptions for which ExceptionFilter.N returns true are rethrown unchanged; all
                // others fall through to the placeholder name below.
                if (ExceptionFilter.N(ex))
                {
                    throw;
                }

                // In this case fullName holds only "<Invalid>", with no version or token.
                assemblyName.Name = "<Invalid>";
                fullName = assemblyName.Name;
            }
        }

        /// <summary>
        /// Returns the id that ManagedModule.WriteHeader writes so that a module can point back to
        /// this assembly.
        /// </summary>
        [SpecialName]
        internal uint Id()
        {
            return id;
        }

        public string FullName
        {
            get
            {
                return fullName;
            }
        }

        /// <summary>
        /// Returns null for every call; the load argument is not read.
        /// </summary>
        public Assembly ResolveAssembly(bool load)
        {
            return null;
        }

        /// <summary>
        /// Writes the id, the name, the token length and bytes, then four version parts. The values
        /// come from reparsing fullName, so the output reflects the composed name.
        /// </summary>
        internal void WriteTo(BinaryWriter writer)
        {
            writer.Write(id);
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(fullName);
            writer.Write(assemblyName.Name);
            byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
            // A missing token is written as length 0, which the reading constructor turns back
            // into a null token.
            if (publicKeyToken != null)
            {
                writer.Write(publicKeyToken.Length);
                writer.Write(publicKeyToken);
            }
            else
            {
                writer.Write(0);
            }

            Version version = assemblyName.Version;
            // A name without a version writes four zero parts.
            if (version != null)
            {
                writer.Write((ushort)version.Major);
                writer.Write((ushort)version.Minor);
                writer.Write((ushort)version.Build);
                writer.Write((ushort)version.Revision);
            }
            else
            {
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
            }
        }

        /// <summary>
        /// Copies only the display name; this instance keeps its own id.
        /// </summary>
        internal void CopyFrom(AssemblyIdentity other)
        {
            fullName = other.fullName;
        }
    }

    /// <summary>
    /// A module record holding its name and an optional link to the AssemblyIdentity it belongs to.
    /// The shared header part is read and written by base class OZ before this class's own fields.
    /// </summary>
    public class ManagedModule : OZ
    {
        private string name;
        private AssemblyIdentity assembly;

        /// <summary>
        /// Reads the base part first, then the name and an assembly id. Id 0 means no assembly; any
        /// other id must already be known to the resolver, or an IOException is thrown.
        /// </summary>
        internal ManagedModule(yX reader, lt resolver) : base(reader)
        {
            name = reader.l();
            uint assemblyId = reader.D();
            if (assemblyId != 0u)
            {
                assembly = resolver.x(assemblyId);
                if (assembly == null)
                {
                    throw new System.IO.IOException("Assembly not found.");
                }
            }
        }

        /// <summary>
        /// Counter shared by every module created by name. The first such module gets id 1, the
        /// second id 2, and so on.
        /// </summary>
        private static uint nextId;
        internal ManagedModule(string name)
        {
            // Increments the shared counter, uses the new value as this module's id, and passes it
            // with the name to the base through N.
            uint id = nextId = nextId + 1u;
            N(id, name);
            this.name = name;
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public AssemblyIdentity Assembly
        {
            get
            {
                return assembly;
            }
        }

        /// <summary>
        /// The assembly can be set once and then set again only to the same instance. A different
        /// instance throws when one is already set, and so does null.
        /// </summary>
        internal void SetAssembly(AssemblyIdentity value)
        {
            if (assembly != null && (object)assembly != (object)value)
            {
                throw new System.InvalidOperationException("Cannot reassign an Assembly to a Module.");
            }
            assembly = value;
        }

        /// <summary>
        /// Writes the base header, the name, and then the assembly id, or 0 when there is none. The
        /// reading constructor treats 0 the same way.
        /// </summary>
        internal override void WriteHeader(System.IO.BinaryWriter writer)
        {
            base.WriteHeader(writer);
            writer.Write(name);
            writer.Write((uint)((assembly != null) ? (int)assembly.Id() : 0));
        }
    }

    public abstract partial class ManagedType
    {
        private TypeToken token;
        private vM kind;
        /// <summary>
        /// Namespace exactly as passed in; NamespaceName reads data.dt_ instead of this field.
        /// </summary>
        private string rawNamespace;
        /// <summary>
        /// Set only when the name is passed as encoded; in that case simpleName and name stay null
        /// in Initialize.
        /// </summary>
        private string encodedName;
        private string simpleName;
        private string name;
        /// <summary>
        /// Loaded data. Data, SimpleName, Name, NamespaceName and FormatName call EnsureLoaded
        /// before reading it or the names.
        /// </summary>
        private jPG data;
        /// <summary>
        /// Method list; AddMethod keeps its entries unique.
        /// </summary>
        private ListWrapper<RuntimeType> methods;

        internal ManagedType(TypeToken token, string namespaceName, string name, bool isEncoded, vM kind)
        {
            Initialize(token, namespaceName, name, isEncoded, kind);
        }

        /// <summary>
        /// Leaves every field unset so that a subclass can read its stream fields first and call
        /// Initialize afterwards.
        /// </summary>
        internal ManagedType()
        {
        }

        /// <summary>
        /// An encoded name is kept only in encodedName, while a plain name fills both simpleName
        /// and name. For example, passing "Foo" with isEncoded false makes the name field "Foo" at
        /// once; passing true leaves simpleName and name null.
        /// </summary>
        internal void Initialize(TypeToken token, string namespaceName, string name, bool isEncoded, vM kind)
        {
            this.token = token;
            rawNamespace = namespaceName;
            if (isEncoded)
            {
                encodedName = name;
            }
            else
            {
                simpleName = name;
                this.name = name;
            }

            this.kind = kind;
        }

        /// <summary>
        /// Copies token, namespace, all three name forms, kind and loaded data from another
        /// definition; the method list is not copied.
        /// </summary>
        internal void CopyFrom(ManagedType other)
        {
            token = other.token;
            rawNamespace = other.rawNamespace;
            simpleName = other.simpleName;
            name = other.name;
            encodedName = other.encodedName;
            kind = other.kind;
            data = other.data;
        }

        /// <summary>
        /// Sets the loaded data to null; the token, names and kind stay as they are.
        /// </summary>
        internal void ClearData()
        {
            data = null;
        }

        public TypeToken Token
        {
            get
            {
                return token;
            }
        }

        public jPG Data
        {
            get
            {
                EnsureLoaded();
                return data;
            }
        }

        public string SimpleName
        {
            get
            {
                EnsureLoaded();
                return simpleName;
            }
        }

        public string Name
        {
            get
            {
                EnsureLoaded();
                return name;
            }
        }

        public virtual string NamespaceName
        {
            get
            {
                EnsureLoaded();
                return data.dt_;
            }
        }

        /// <summary>
        /// Joins namespace and name with "::" for style Nt.J and with "." for any other style. An
        /// empty namespace returns the name alone. For namespace "A.B" and name "C", Nt.J gives
        /// "A.B::C" and other styles give "A.B.C". Reading NamespaceName first runs EnsureLoaded
        /// before the name field is used.
        /// </summary>
        public string GetFullName(Nt style)
        {
            string namespaceName = NamespaceName;
            if (namespaceName.Length > 0)
            {
                if (style == Nt.J)
                {
                    return namespaceName + "::" + name;
                }

                return namespaceName + "." + name;
            }

            return name;
        }

        /// <summary>
        /// These defaults return null, false, 0, NotPublic or an empty collection. ClassType
        /// overrides most of them with values read from the stream.
        /// </summary>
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

        public string Signature
        {
            get;
            private set;
        }

        public virtual bool IsGenericParameter
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsConstructed
        {
            get
            {
                return false;
            }
        }

        internal RuntimeType[] GetMethods()
        {
            return GraphLib.P.J<RuntimeType>((ICollection<RuntimeType>)methods);
        }

        /// <summary>
        /// Adds a method only when the list does not already contain it, so repeated calls with the
        /// same RuntimeType keep a single entry.
        /// </summary>
        internal void AddMethod(RuntimeType method)
        {
            if (!methods.Contains(method))
            {
                methods.Add(method);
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
        /// The base returns jPr.P, and ClassType returns the flags it read. Every flag test below
        /// goes through this method.
        /// </summary>
        [SpecialName]
        internal virtual jPr GetFlags()
        {
            return jPr.P;
        }

        public virtual TypeAttributes Attributes
        {
            get
            {
                return TypeAttributes.NotPublic;
            }
        }

        public virtual ManagedType DeclaringType
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Tests the single jPr.A bit of the flags.
        /// </summary>
        public bool IsSealedFlag
        {
            get
            {
                return ((GetFlags() & jPr.A) != 0);
            }
        }

        /// <summary>
        /// Masks the visibility bits; every masked value matches one of the eight listed cases.
        /// Public is visible. Nested public, family and family-or-assembly types are visible only
        /// when their declaring type is, checked recursively up the DeclaringType chain, and they
        /// report false when the declaring type is null. Private, assembly and family-and-assembly
        /// nested types and NotPublic types are not visible.
        /// </summary>
        public bool IsVisibleOutside
        {
            get
            {
                switch (Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedPrivate:
                    {
                        return false;
                    }

                    case TypeAttributes.NestedPublic:

                    case TypeAttributes.NestedFamily:

                    case TypeAttributes.NestedFamORAssem:
                    {
                        return DeclaringType != null && DeclaringType.IsVisibleOutside;
                    }

                    case TypeAttributes.Public:
                    {
                        return true;
                    }

                    case TypeAttributes.NestedAssembly:

                    case TypeAttributes.NestedFamANDAssem:

                    case TypeAttributes.NotPublic:
                    {
                        return false;
                    }

                    default:
                    {
                        throw new System.InvalidOperationException("Unexpected type attribute");
                    }
                }
            }
        }

        public bool IsInterface
        {
            get
            {
                // ClassSemanticsMask is the single Interface bit, so comparing the masked value
                // with the mask tests that bit.
                return (Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.ClassSemanticsMask;
            }
        }

        public bool IsNested
        {
            get
            {
                // Every nested visibility value returns true; the VisibilityMask case has the same
                // value as NestedFamORAssem and covers it. Only NotPublic and Public return false.
                switch (Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedPrivate:

                    case TypeAttributes.NestedFamily:

                    case TypeAttributes.NestedAssembly:

                    case TypeAttributes.NestedFamANDAssem:

                    case TypeAttributes.VisibilityMask:
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsAbstractFlag
        {
            get
            {
                return ((GetFlags() & jPr.X) != 0);
            }
        }

        public bool IsSzArray
        {
            // These checks compare the bits selected by jPr.w with one value rather than testing a
            // single bit. Any other value under that mask makes the check false.
            get
            {
                return (GetFlags() & jPr.w) == jPr.l;
            }
        }

        public bool IsPointerType
        {
            get
            {
                return (GetFlags() & jPr.w) == jPr.U;
            }
        }

        public bool IsByRefType
        {
            get
            {
                return (GetFlags() & jPr.w) == jPr.j;
            }
        }

        public vM ElementKind
        {
            get
            {
                return kind;
            }
        }

        public bool IsClass
        {
            get
            {
                // True for kinds k and oo; IsDefinedKind accepts both of these too.
                return kind == vM.k || kind == vM.oo;
            }
        }

        public bool IsValueKind
        {
            get
            {
                return kind == vM.x;
            }
        }

        public bool IsReference
        {
            get
            {
                return kind == vM.Y;
            }
        }

        public bool IsPrimitiveKind
        {
            get
            {
                // Delegates to IsDefinedKind, which accepts oC, g and J as well as k and oo.
                return IsDefinedKind(kind);
            }
        }

        public bool IsKnownKind
        {
            get
            {
                // Accepts fifteen kinds. This list differs from IsBasicKindOf only in containing P
                // where that one contains g.
                switch (kind)
                {
                    case vM.t:
                    case vM.R:
                    case vM.a:
                    case vM.E:
                    case vM.f:
                    case vM.q:
                    case vM.d:
                    case vM.w:
                    case vM.l:
                    case vM.M:
                    case vM.V:
                    case vM.S:
                    case vM.P:
                    case vM.H:
                    case vM.B:
                    {
                        return true;
                    }

                    default:
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// RuntimeType.BuildStaticFields also calls this to decide which members that are not of
        /// kind P become static field entries.
        /// </summary>
        internal static bool IsDefinedKind(vM value)
        {
            switch (value)
            {
                case vM.oC:

                case vM.g:

                case vM.J:

                case vM.k:

                case vM.oo:
                {
                    return true;
                }

                default:
                {
                    return false;
                }
            }
        }

        public virtual bool HasElementType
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
        /// Static, so it can test a bare kind value; RuntimeType.IsWellKnown reaches it through
        /// IsBasicKind.
        /// </summary>
        public static bool IsBasicKindOf(vM value)
        {
            switch (value)
            {
                case vM.t:

                case vM.R:

                case vM.a:

                case vM.E:

                case vM.f:

                case vM.q:

                case vM.d:

                case vM.w:

                case vM.l:

                case vM.M:

                case vM.V:

                case vM.S:

                case vM.g:

                case vM.H:

                case vM.B:
                {
                    return true;
                }

                default:
                {
                    return false;
                }
            }
        }

        public bool IsBasicKind
        {
            get
            {
                return IsBasicKindOf(kind);
            }
        }

        public bool IsStruct
        {
            get
            {
                return (GetFlags() & jPr.w) == jPr.y;
            }
        }

        /// <summary>
        /// Loads the data first and then lets data.H build the text for the given style and
        /// options.
        /// </summary>
        public string FormatName(Nt style, jPN options)
        {
            EnsureLoaded();
            return data.H(style, options);
        }

        /// <summary>
        /// Writes a one-byte tag, 1 for ClassType and 0 for GenericParameterType, followed by the
        /// subclass body. Any other subclass, including ObsoleteType and Placeholder, throws before
        /// anything is written.
        /// </summary>
        internal void WriteTag(BinaryWriter writer)
        {
            if (this is ClassType)
            {
                writer.Write((byte)1);
            }
            else if (this is GenericParameterType)
            {
                writer.Write((byte)0);
            }
            else
            {
                throw new System.InvalidOperationException("Unexpected ManagedType class.");
            }

            WriteBody(writer);
        }

        internal abstract void WriteBody(System.IO.BinaryWriter writer);
    }

    /// <summary>
    /// Unsigned id of a type definition, compared, hashed and ordered by its raw value. Empty is
    /// the default value, 0, which readers use for "no type".
    /// </summary>
    public struct TypeToken : System.IEquatable<TypeToken>, System.IComparable<TypeToken>
    {
        private uint value;
        /// <summary>
        /// Only the top bit, 0x80000000.
        /// </summary>
        private const uint ReferenceBit = 2147483648u;
        internal static readonly TypeToken Empty;

        internal TypeToken(uint value)
        {
            this.value = value;
        }

        internal uint GetValue()
        {
            return value;
        }

        public static bool operator ==(TypeToken left, TypeToken right)
        {
            return left.value == right.value;
        }

        public static bool operator !=(TypeToken left, TypeToken right)
        {
            return left.value != right.value;
        }

        public override bool Equals(object obj)
        {
            return obj is TypeToken && ((TypeToken)obj).value == value;
        }

        public override int GetHashCode()
        {
            // Reinterprets the bits as an int, so tokens with the top bit set give negative hash
            // codes.
            return (int)value;
        }

        public bool Equals(TypeToken other)
        {
            return value.Equals(other.value);
        }

        /// <summary>
        /// Sets the top bit and keeps the other bits. Token 5 becomes 2147483653, and a token that
        /// already has the bit is unchanged.
        /// </summary>
        internal TypeToken WithReferenceBit()
        {
            return new TypeToken(value | ReferenceBit);
        }

        /// <summary>
        /// Uses unsigned order, so tokens that carry the reference bit sort after all tokens
        /// without it.
        /// </summary>
        public int CompareTo(TypeToken other)
        {
            return value.CompareTo(other.value);
        }
    }

    /// <summary>
    /// Unsigned handle of a runtime type, with the same value equality as TypeToken but no
    /// ordering. Empty, which is 0, is the handle that readers leave unresolved.
    /// </summary>
    public struct TypeHandle : IEquatable<TypeHandle>
    {
        private uint value;
        internal static readonly TypeHandle Empty;

        internal TypeHandle(uint value)
        {
            this.value = value;
        }

        internal uint GetValue()
        {
            return value;
        }

        public static bool operator ==(TypeHandle left, TypeHandle right)
        {
            return left.value == right.value;
        }

        public static bool operator !=(TypeHandle left, TypeHandle right)
        {
            return left.value != right.value;
        }

        public override bool Equals(object obj)
        {
            return obj is TypeHandle && ((TypeHandle)obj).value == value;
        }

        public override int GetHashCode()
        {
            return (int)value;
        }

        public bool Equals(TypeHandle other)
        {
            return value.Equals(other.value);
        }
    }

    /// <summary>
    /// Key pairing an owner token with an index; two keys are equal only when both parts match.
    /// </summary>
    internal struct TypeKey : System.IEquatable<TypeKey>
    {
        internal TypeToken Owner;
        internal uint Index;

        internal TypeKey(TypeToken owner, uint index)
        {
            Owner = owner;
            Index = index;
        }

        /// <summary>
        /// Adds the owner's hash and the index and keeps the low 32 bits. Owner 5 with index 3
        /// hashes to 8, as does owner 3 with index 5; Equals tells these apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(Owner.GetHashCode() + (uint)Index);
        }

        public bool Equals(TypeKey other)
        {
            return other.Index == Index && other.Owner == Owner;
        }
    }

    /// <summary>
    /// Definition with an empty namespace and a plain name, so Name is available at once. WriteBody
    /// throws, so it is never serialized.
    /// </summary>
    public class ObsoleteType : ManagedType
    {
        internal ObsoleteType(TypeToken token, string name, vM kind) : base(token, "", name, false, kind)
        {
        }

        internal override void WriteBody(BinaryWriter writer)
        {
            throw new System.NotImplementedException("An ObsoleteManagedType should not be serialized.");
        }
    }

    public partial class RuntimeType
    {
        /// <summary>
        /// Identity of this runtime type; CopyFrom does not change it.
        /// </summary>
        private TypeHandle handle;
        private ManagedType definition;
        /// <summary>
        /// A null reader marks a handle-only instance; IsUnresolved reports this state.
        /// </summary>
        private ReadStrategy reader;
        private WriteStrategy writer;
        private RuntimeType baseType;
        /// <summary>
        /// Member slots sized by AllocateMethods and filled in order by AddMethodDef; memberCount
        /// counts the filled slots.
        /// </summary>
        private vN[] members;
        /// <summary>
        /// Created on the first AddPendingMethod call.
        /// </summary>
        private System.Collections.Generic.List<vN> pendingMembers;
        /// <summary>
        /// Flattened field lists built on first request and then cached. Null means not built yet,
        /// no member array, or, for static fields, a nested type whose static fields could not be
        /// built.
        /// </summary>
        private EdgeCondition[] instanceFields;
        private EdgeCondition[] staticFields;
        private int memberCount;
        private ReadOnlyCollection<RuntimeType> typeArguments;
        private RuntimeType enclosing;
        private static readonly jN log = ProfilerDefaults.N("GaltaVan.Metadata.Managed.RuntimeType");

        /// <summary>
        /// Creates a handle-only instance. Its reader is null, so IsUnresolved is true until
        /// Resolve replaces it in the type-argument list that holds it.
        /// </summary>
        internal RuntimeType(TypeHandle handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// A null typeArguments becomes the shared empty collection, so TypeArguments is not null
        /// after this constructor.
        /// </summary>
        internal RuntimeType(TypeHandle handle, ManagedType definition, ReadStrategy reader, WriteStrategy writer, RuntimeType baseType, RuntimeType enclosing, ReadOnlyCollection<RuntimeType> typeArguments)
        {
            this.handle = handle;
            this.definition = definition;
            this.reader = reader;
            this.writer = writer;
            this.baseType = baseType;
            this.enclosing = enclosing;
            this.typeArguments = typeArguments ?? ArrayUtilities<RuntimeType>.EmptyCollection;
        }

        /// <summary>
        /// Reads six uint values in order (own handle, definition token, reader id, writer id, base
        /// handle, enclosing handle), then an int argument count and one handle per argument. The
        /// values are turned into objects through the resolver only after all six are read.
        /// </summary>
        internal RuntimeType(yX input, lt resolver)
        {
            handle = new TypeHandle(input.D());
            TypeToken definitionToken = new TypeToken(input.D());
            uint readerId = input.D();
            uint writerId = input.D();
            TypeHandle baseHandle = new TypeHandle(input.D());
            TypeHandle enclosingHandle = new TypeHandle(input.D());
            // The definition is cast to ClassType, so a resolver result of another ManagedType
            // subclass throws InvalidCastException, while null passes through.
            definition = (ClassType)resolver.O(definitionToken);
            reader = resolver.G(readerId);
            writer = resolver.k(writerId);
            baseType = resolver.b(baseHandle);
            enclosing = resolver.b(enclosingHandle);
            int argumentCount = input.W();
            RuntimeType[] arguments = new RuntimeType[argumentCount];
            for (int i = 0; i < arguments.Length; i++)
            {
                TypeHandle argumentHandle = new TypeHandle(input.D());
                RuntimeType argument = resolver.b(argumentHandle);
                // An argument the resolver does not know yet becomes a handle-only RuntimeType for
                // Resolve to replace. The empty handle stays a null entry.
                if (argument == null && argumentHandle != TypeHandle.Empty)
                {
                    argument = new RuntimeType(argumentHandle);
                }

                arguments[i] = argument;
            }

            typeArguments = new ReadOnlyCollection<RuntimeType>(arguments);
        }

        /// <summary>
        /// Takes over another instance's data but keeps this handle. Member and field arrays are
        /// shared rather than duplicated, and only when the other has members; otherwise this
        /// instance keeps its own. pendingMembers are not copied.
        /// </summary>
        internal void CopyFrom(RuntimeType other)
        {
            definition = other.definition;
            writer = other.writer;
            reader = other.reader;
            baseType = other.baseType;
            enclosing = other.enclosing;
            if (other.members != null)
            {
                members = other.members;
                instanceFields = other.instanceFields;
                staticFields = other.staticFields;
                memberCount = other.memberCount;
            }

            typeArguments = other.typeArguments;
        }

        [SpecialName]
        internal TypeHandle GetHandle()
        {
            return handle;
        }

        [SpecialName]
        internal bool IsUnresolved()
        {
            return reader == null;
        }

        public ManagedType Definition
        {
            get
            {
                return definition;
            }
        }

        public ReadStrategy Reader
        {
            get
            {
                return reader;
            }
        }

        public WriteStrategy Writer
        {
            get
            {
                return writer;
            }
        }

        public RuntimeType BaseType
        {
            get
            {
                return baseType;
            }
        }

        public ReadOnlyCollection<RuntimeType> TypeArguments
        {
            get
            {
                return typeArguments;
            }
        }

        public RuntimeType Enclosing
        {
            get
            {
                return enclosing;
            }
        }

        /// <summary>
        /// Walks upward from the base type, so a type does not derive from itself. With A : B : C,
        /// A.DerivesFrom(C) is true and A.DerivesFrom(A) is false. Each step uses Equals on the
        /// argument.
        /// </summary>
        public bool DerivesFrom(RuntimeType type)
        {
            GraphLib.y.J(type, "type");
            for (RuntimeType current = baseType; current != null; current = current.baseType)
            {
                if (type.Equals(current))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts at the argument itself, so x.IsBaseOf(x) is true. With A : B, B.IsBaseOf(A) is
        /// true and A.IsBaseOf(B) is false.
        /// </summary>
        public bool IsBaseOf(RuntimeType type)
        {
            GraphLib.y.J(type, "type");
            RuntimeType current = type;
            do
            {
                if (current.Equals(this))
                {
                    return true;
                }

                current = current.baseType;
            }
            while (current != null);

            return false;
        }

        /// <summary>
        /// Must run before AddMethodDef. memberCount is not reset here.
        /// </summary>
        internal void AllocateMethods(int count)
        {
            members = new vN[count];
        }

        /// <summary>
        /// Fills the next slot. More calls than the allocated count throw IndexOutOfRangeException,
        /// and fewer calls make CheckInitialized throw.
        /// </summary>
        internal void AddMethodDef(vN member)
        {
            vN[] target = members;
            int index = memberCount;
            memberCount = index + 1;
            target[index] = member;
        }

        internal void AddPendingMethod(vN member)
        {
            if (pendingMembers == null)
            {
                pendingMembers = new List<vN>();
            }

            pendingMembers.Add(member);
        }

        /// <summary>
        /// False when flags lack Instance or there is no member array, and true when this type has
        /// at least one member. An empty member array defers to the base type unless DeclaredOnly
        /// is set. For example, a type with no members over a base with two reports true without
        /// DeclaredOnly and false with it.
        /// </summary>
        public bool HasMembers(BindingFlags flags)
        {
            if (members == null || (flags & BindingFlags.Instance) == 0)
            {
                return false;
            }

            if (members.Length > 0)
            {
                return true;
            }

            if ((flags & BindingFlags.DeclaredOnly) == 0 && baseType != null)
            {
                return baseType.HasMembers(flags);
            }

            return false;
        }

        /// <summary>
        /// Returns a copy of the cached array, so callers cannot change the cache; null when the
        /// type has no member array.
        /// </summary>
        public EdgeCondition[] GetInstanceFields()
        {
            BuildInstanceFields();
            if (instanceFields == null)
            {
                return null;
            }

            return (EdgeCondition[])instanceFields.Clone();
        }

        /// <summary>
        /// Each member gives one entry, except a kind-P member whose S yields fields, which gives
        /// one (member, field) entry per nested field. A kind-P member m whose type has fields a
        /// and b gives (m, a) and (m, b). If that type has an empty field array, m gives nothing.
        /// If S is null or returns null, m gives (m, null).
        /// </summary>
        private void BuildInstanceFields()
        {
            if (instanceFields == null && members != null)
            {
                List<EdgeCondition> fields = new List<EdgeCondition>();
                foreach (vN member in members)
                {
                    if (member.w == vM.P)
                    {
                        EdgeCondition[] nested = null;
                        if (member.S != null)
                        {
                            nested = member.S.GetInstanceFields();
                        }

                        if (nested != null)
                        {
                            foreach (EdgeCondition field in nested)
                            {
                                fields.Add(new EdgeCondition(member, field));
                            }
                        }
                        else
                        {
                            fields.Add(new EdgeCondition(member, null));
                        }
                    }
                    else
                    {
                        fields.Add(new EdgeCondition(member, null));
                    }
                }

                // Cached only after the whole loop; later calls return this array without
                // rebuilding it.
                instanceFields = fields.ToArray();
            }
        }

        /// <summary>
        /// Adds this type's own cached field count to the count of the base chain, computed
        /// recursively. The result is null when this type or any base type has no field array. A
        /// base with 2 fields and an own list of 3 gives 5.
        /// </summary>
        [SpecialName]
        internal int? InstanceFieldCount()
        {
            BuildInstanceFields();
            int? count = null;
            if (instanceFields != null)
            {
                if (baseType != null)
                {
                    count = baseType.InstanceFieldCount();
                    if (count.HasValue)
                    {
                        int? baseCount = count;
                        int length = instanceFields.Length;
                        int? total = (baseCount.HasValue ? new int?(baseCount.GetValueOrDefault() + length) : null);
                        count = total;
                    }
                }
                else
                {
                    count = instanceFields.Length;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns a copy of the cached array, or null when it could not be built.
        /// </summary>
        public EdgeCondition[] GetStaticFields()
        {
            BuildStaticFields();
            if (staticFields == null)
            {
                return null;
            }

            return (EdgeCondition[])staticFields.Clone();
        }

        /// <summary>
        /// Differs from the instance version in three ways. A kind-P member with null S adds
        /// nothing. A member of another kind is added only when IsDefinedKind accepts its kind. A
        /// nested type whose static fields come back null makes the method return without caching,
        /// so each later call tries again.
        /// </summary>
        private void BuildStaticFields()
        {
            if (staticFields == null && members != null)
            {
                List<EdgeCondition> fields = new List<EdgeCondition>();
                foreach (vN member in members)
                {
                    if (member.w == vM.P)
                    {
                        if (member.S != null)
                        {
                            EdgeCondition[] nested = member.S.GetStaticFields();
                            if (nested == null)
                            {
                                // Entries collected so far are dropped, and staticFields stays
                                // null.
                                return;
                            }

                            if (nested.Length > 0)
                            {
                                foreach (EdgeCondition field in nested)
                                {
                                    fields.Add(new EdgeCondition(member, field));
                                }
                            }
                        }
                    }
                    else if (ManagedType.IsDefinedKind(member.w))
                    {
                        fields.Add(new EdgeCondition(member, null));
                    }
                }

                staticFields = fields.ToArray();
            }
        }

        /// <summary>
        /// Follows the same scheme as InstanceFieldCount: null when this type or any base lacks a
        /// static field array, otherwise the sum along the base chain.
        /// </summary>
        [SpecialName]
        internal int? StaticFieldCount()
        {
            BuildStaticFields();
            int? count = null;
            if (staticFields != null)
            {
                if (baseType != null)
                {
                    count = baseType.StaticFieldCount();
                    if (count.HasValue)
                    {
                        int? baseCount = count;
                        int length = staticFields.Length;
                        int? total = (baseCount.HasValue ? new int?(baseCount.GetValueOrDefault() + length) : null);
                        count = total;
                    }
                }
                else
                {
                    count = staticFields.Length;
                }
            }

            return count;
        }

        /// <summary>
        /// Both forward to their Find counterpart with true as the last argument.
        /// </summary>
        private vG GetFieldValue(int index, RuntimeType owner, tb context)
        {
            return FindFieldValue(index, owner, context, true);
        }

        internal EdgeCondition GetFieldSlot(int index, tb context)
        {
            return FindFieldSlot(index, context, true);
        }

        /// <summary>
        /// Returns null when flags lack Instance or there is no member array. Otherwise
        /// CheckInitialized throws unless every allocated slot was filled. Own members are returned
        /// alone under DeclaredOnly or when the base chain has none; in all other cases the base
        /// type's list, built recursively, comes first, followed by this type's members.
        /// </summary>
        public vN[] GetMethods(BindingFlags flags)
        {
            if (members == null || (flags & BindingFlags.Instance) == 0)
            {
                return null;
            }

            CheckInitialized();
            if ((flags & BindingFlags.DeclaredOnly) != 0 || baseType == null || !baseType.HasMembers(flags))
            {
                return (vN[])members.Clone();
            }

            List<vN> result = new List<vN>();
            result.AddRange(baseType.GetMethods(flags));
            result.AddRange(members);
            return result.ToArray();
        }

        public vN FindMember(string name, BindingFlags flags)
        {
            return FindMemberCore(name, flags, false);
        }

        /// <summary>
        /// Looks a member up by name among instance and static public members, without IgnoreCase.
        /// </summary>
        public vN Fields(string name)
        {
            return FindMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
        }

        /// <summary>
        /// Culture-invariant comparison that is case-sensitive unless flags contain IgnoreCase;
        /// "Count" matches "count" only with IgnoreCase.
        /// </summary>
        private static bool NamesMatch(string left, string right, BindingFlags flags)
        {
            if ((flags & BindingFlags.IgnoreCase) != 0)
            {
                return left.Equals(right, StringComparison.InvariantCultureIgnoreCase);
            }

            return left.Equals(right, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Throws while fewer members have been added than allocated, for example 2 of 3. A type
        /// with no member array passes.
        /// </summary>
        private void CheckInitialized()
        {
            if (members != null && memberCount < members.Length)
            {
                throw new System.InvalidOperationException("Type fields are not correctly initialized.");
            }
        }

        /// <summary>
        /// These properties forward to definition, so they need an instance that was built with
        /// one.
        /// </summary>
        public string NamespaceName
        {
            get
            {
                return definition.NamespaceName;
            }
        }

        public string Signature
        {
            get; private set;
        }

        public string FullName
        {
            get; private set;
        }

        public AssemblyIdentity Assembly
        {
            get
            {
                return definition.Assembly;
            }
        }

        public vM ElementKind
        {
            get
            {
                return definition.ElementKind;
            }
        }

        public bool IsInterface
        {
            get
            {
                return definition.IsInterface;
            }
        }

        public bool IsKnownKind
        {
            get
            {
                return definition.IsKnownKind;
            }
        }

        public int Rank
        {
            get
            {
                return definition.Rank;
            }
        }

        public bool IsGenericDefinition
        {
            get; private set;
        }

        public bool IsAbstract
        {
            get; private set;
        }

        public bool IsWellKnown
        {
            get
            {
                return definition.IsBasicKind;
            }
        }

        public jPr Flags
        {
            get { return definition.GetFlags(); }
        }

        public bool IsSzArray
        {
            get
            {
                return definition.IsSzArray;
            }
        }

        public string GetFullName(Nt style)
        {
            return definition.GetFullName(style);
        }

        public string GetQualifiedName(Nt style)
        {
            return definition.GetQualifiedName(style);
        }

        /// <summary>
        /// Rebuilds the type-argument list. Each handle-only argument is looked up by its handle,
        /// and resolved arguments are kept. Null entries stay null, and an argument the resolver
        /// still cannot find becomes null. With no arguments the list is left as it is.
        /// </summary>
        internal void Resolve(lt resolver)
        {
            if (typeArguments.Count > 0)
            {
                RuntimeType[] resolved = new RuntimeType[typeArguments.Count];
                for (int i = 0; i < resolved.Length; i++)
                {
                    if (typeArguments[i] != null)
                    {
                        if (typeArguments[i].IsUnresolved())
                        {
                            resolved[i] = resolver.b(typeArguments[i].GetHandle());
                        }
                        else
                        {
                            resolved[i] = typeArguments[i];
                        }
                    }
                }

                typeArguments = new ReadOnlyCollection<RuntimeType>(resolved);
            }
        }

        public override string ToString()
        {
            return definition.ToString();
        }

        public string Format(Nt style, jPN options)
        {
            return definition.FormatName(style, options);
        }
    }

    public partial class ClassType : ManagedType
    {
        private ManagedModule module;
        private TypeAttributes attributes;
        private jPr typeFlags;
        private ManagedType declaringType;
        private ManagedType elementType;
        private int rank;
        /// <summary>
        /// Starts as the shared empty collection, so constructors that read no arguments leave it
        /// non-null.
        /// </summary>
        private ReadOnlyCollection<ManagedType> genericArguments = ArrayUtilities<ManagedType>.EmptyCollection;
        /// <summary>
        /// Logger for referenced types that cannot be resolved while reading; these cases are
        /// logged, not thrown.
        /// </summary>
        private static jN log = ProfilerDefaults.N("GaltaVan.Metadata.Managed.StdManagedType");

        internal ClassType(TypeToken token, string namespaceName, string name, bool isEncoded, vM kind, ManagedModule module, TypeAttributes attributes, jPr typeFlags, ManagedType declaringType, ManagedType elementType, int rank, ReadOnlyCollection<ManagedType> genericArguments)
            : base(token, namespaceName, name, isEncoded, kind)
        {
            this.module = module;
            this.attributes = attributes;
            this.typeFlags = typeFlags;
            this.declaringType = declaringType;
            this.elementType = elementType;
            this.rank = rank;
            // A null argument collection becomes the shared empty one.
            this.genericArguments = genericArguments ?? ArrayUtilities<ManagedType>.EmptyCollection;
        }

        /// <summary>
        /// Reads from a yq input, treating every name as encoded without reading a flag for it.
        /// Fields arrive in this order: id, name, namespace, declaring token, module id,
        /// attributes, flags, kind, element token, rank, argument count, and one token per
        /// argument.
        /// </summary>
        internal ClassType(yq input, lt resolver)
        {
            uint id = input.x();
            // Both names pass through resolver.F before they are stored.
            string name = resolver.F(input.T());
            string namespaceName = resolver.F(input.T());
            TypeToken declaringToken = new TypeToken(input.x());
            declaringType = resolver.O(declaringToken);
            // Only a non-zero declaring token is expected to resolve; a miss is logged and
            // declaringType stays null.
            if (declaringToken.GetValue() != 0 && declaringType == null)
            {
                log.u(string.Format("Declaring type ({0}) not found for class {1}", declaringToken, id));
            }

            uint moduleId = input.x();
            // The resolved module is cast to ManagedModule, so a resolver result of another type
            // throws InvalidCastException.
            module = (ManagedModule)resolver.h(moduleId);
            attributes = (TypeAttributes)input.d();
            typeFlags = (jPr)input.d();
            vM kind = (vM)input.O();
            TypeToken elementToken = new TypeToken(input.x());
            // Kinds oo, k, x and Y are expected to carry an element type. A zero element token for
            // them is logged, and reading continues.
            switch (kind)
            {
            case vM.oo:
            case vM.k:
            case vM.x:
            case vM.Y:
                if (elementToken.GetValue() == 0)
                {
                    log.u(string.Format("Expected element type ({0}) for class {1}", kind, id));
                }

                break;

            default: break;
            }

            elementType = resolver.O(elementToken);
            // An element token that is set but does not resolve is logged, and elementType stays
            // null.
            if (elementToken != TypeToken.Empty && elementType == null)
            {
                log.u(string.Format("Element type ({0}) not found for class {1}({2})", elementToken, namespaceName + "." + name, id));
            }

            rank = input.d();
            int argumentCount = input.d();
            if (argumentCount > 0)
            {
                ManagedType[] arguments = new ManagedType[argumentCount];
                for (int i = 0; i < argumentCount; i++)
                {
                    TypeToken argumentToken = new TypeToken(input.x());
                    ManagedType argument = resolver.O(argumentToken);
                    // An unresolved argument is logged and kept as a null entry, so the argument
                    // count still matches the stream.
                    if (argument == null)
                    {
                        log.u(string.Format("Generic argument type ({0}) not found for class {1}", argumentToken, id));
                    }

                    arguments[i] = argument;
                }

                genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
            }

            // Runs last because the parameterless base constructor left token, names and kind
            // unset; it uses the id read first.
            Initialize(new TypeToken(id), namespaceName, name, true, kind);
        }

        /// <summary>
        /// Reads the same fields from a yX input, with a boolean after the name that says whether
        /// the names are encoded, and reads the kind with C.
        /// </summary>
        internal ClassType(yX input, lt resolver, int version)
        {
            uint id = input.D();
            string name = resolver.F(input.l());
            bool isEncoded = input.p();
            string namespaceName = resolver.F(input.l());
            TypeToken declaringToken = new TypeToken(input.D());
            declaringType = resolver.O(declaringToken);
            uint moduleId = input.D();
            module = (ManagedModule)resolver.h(moduleId);
            attributes = (TypeAttributes)input.W();
            typeFlags = (jPr)input.W();
            vM kind = (vM)input.C();
            TypeToken elementToken = new TypeToken(input.D());
            switch (kind)
            {
                case vM.oo:

                case vM.k:

                case vM.x:

                case vM.Y:
                {
                    if (elementToken == TypeToken.Empty)
                    {
                        log.u(string.Format("Expected element type ({0}) for class {1}", kind, id));
                    }

                    break;
                }

                default: break;
            }

            elementType = resolver.O(elementToken);
            if (elementToken != TypeToken.Empty && elementType == null)
            {
                log.u(string.Format("Element type ({0}) not found for class {1}({2})", elementToken, namespaceName + "." + name, id));
            }

            rank = input.W();
            int argumentCount = input.W();
            if (argumentCount > 0)
            {
                ManagedType[] arguments = new ManagedType[argumentCount];
                for (int i = 0; i < argumentCount; i++)
                {
                    TypeToken argumentToken = new TypeToken(input.D());
                    ManagedType argument = resolver.O(argumentToken);
                    if (argument == null)
                    {
                        log.u(string.Format("Generic argument type ({0}) not found for class {1}", argumentToken, id));
                    }

                    arguments[i] = argument;
                }

                genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
            }

            Initialize(new TypeToken(id), namespaceName, name, isEncoded, kind);
        }

        public override AssemblyIdentity Assembly
        {
            get
            {
                // A type without a module has no assembly.
                if (module == null)
                {
                    return null;
                }

                return module.Assembly;
            }
        }

        public override ManagedModule Module
        {
            get
            {
                return module;
            }
        }

        public override System.Reflection.TypeAttributes Attributes
        {
            get
            {
                return attributes;
            }
        }

        [SpecialName]
        internal override jPr GetFlags()
        {
            return typeFlags;
        }

        public override ReadOnlyCollection<ManagedType> GenericArguments
        {
            get
            {
                return genericArguments;
            }
        }

        /// <summary>
        /// True when any non-null generic argument, or the element type, is a generic parameter or
        /// is itself constructed, checked recursively. A type whose argument is a
        /// GenericParameterType, or whose element type is one, reports true. A type with only null
        /// arguments and no element type reports false.
        /// </summary>
        public override bool IsConstructed
        {
            get
            {
                foreach (ManagedType argument in GenericArguments)
                {
                    if (argument != null && (argument.IsGenericParameter || argument.IsConstructed))
                    {
                        return true;
                    }
                }

                if (elementType != null)
                {
                    if (elementType.IsGenericParameter || elementType.IsConstructed)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public override bool HasElementType
        {
            get
            {
                return elementType != null;
            }
        }

        public override ManagedType GetElementType()
        {
            return elementType;
        }

        public override ManagedType DeclaringType
        {
            get {
                return declaringType;
            }
        }

        public override int Rank
        {
            get
            {
                return rank;
            }
        }

        /// <summary>
        /// Copies the base part first, then module, flags, element type, rank, attributes,
        /// declaring type and arguments.
        /// </summary>
        internal void CopyFrom(ClassType other)
        {
            base.CopyFrom(other);
            module = other.module;
            typeFlags = other.typeFlags;
            elementType = other.elementType;
            rank = other.rank;
            attributes = other.attributes;
            declaringType = other.declaringType;
            genericArguments = other.genericArguments;
        }

        /// <summary>
        /// Empty-named definition of kind oa that holds only a token. WriteBody throws, so it is
        /// never serialized.
        /// </summary>
        internal sealed class Placeholder : ManagedType
        {
            internal Placeholder(TypeToken token) : base(token, "", "", true, vM.oa)
            {
            }

            internal override void WriteBody(BinaryWriter writer)
            {
                throw new System.InvalidOperationException();
            }
        }
    }

    public partial class GenericParameterType : ManagedType
    {
        /// <summary>
        /// Reads the token and then the name. The namespace is empty, the name is treated as
        /// encoded and the kind is n.
        /// </summary>
        internal GenericParameterType(yX input)
        {
            TypeToken token = new TypeToken(input.D());
            string name = input.l();
            Initialize(token, "", name, true, vM.n);
        }

        public override bool IsGenericParameter
        {
            get
            {
                return true;
            }
        }
    }

    /// <summary>
    /// The base Ms reads the shared part. When hasExtra is true, one more value is read with T and
    /// passed to q.
    /// </summary>
    public class MethodGenericParameter : Ms
    {
        internal MethodGenericParameter(yX input, bool hasExtra, int version, lt resolver) : base(input, version, resolver)
        {
            if (hasExtra)
            {
                q(input.T());
            }
        }
    }

    /// <summary>
    /// Module header holding an id, a GUID, a name, a path and a kind. Its status is derived from
    /// the GUID rather than read.
    /// </summary>
    public class ModuleHeader
    {
        private Guid moduleGuid;
        private uint id;
        private string name;
        private string path;
        private jPM kind;
        private jPc status;

        internal ModuleHeader(yX input, int version)
        {
            id = input.D();
            // Sixteen bytes form the GUID; Guid.ToByteArray in WriteTo gives back the same sixteen
            // bytes.
            moduleGuid = new Guid(input.N(16));
            name = input.l();
            path = input.l();
            kind = (jPM)input.W();
            // The GUIDs in KnownGuids select the status. NewerGuid1 and NewerGuid2 count only when
            // version is at least 784. Any other GUID leaves status at the default value of jPc.
            if (moduleGuid == KnownGuids.PrimaryGuid || moduleGuid == KnownGuids.SecondaryGuid)
            {
                status = jPc.Q;
            }
            else if (moduleGuid == KnownGuids.SpecialGuid)
            {
                status = jPc.N;
            }
            else if (version >= 784 && (moduleGuid == KnownGuids.NewerGuid1 || moduleGuid == KnownGuids.NewerGuid2))
            {
                status = jPc.Q;
            }
        }

        /// <summary>
        /// Writes the fields in the order the constructor reads them. Status is not written because
        /// the constructor recomputes it from the GUID.
        /// </summary>
        internal void WriteTo(BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(moduleGuid.ToByteArray());
            writer.Write(name);
            writer.Write(path);
            writer.Write((int)kind);
        }

        [SpecialName]
        internal uint GetId()
        {
            return id;
        }

        public Guid ModuleGuid
        {
            get { return moduleGuid; }
        }

        public string Name
        {
            get { return name; }
        }

        public string Path
        {
            get { return path; }
        }

        public jPc Status
        {
            get { return status; }
        }

        public jPM Kind
        {
            get { return kind; }
        }

        /// <summary>
        /// Tests the TIP_UNSUPPORTED bit of the derived status.
        /// </summary>
        public bool IsUnsupported
        {
            get { return ((status & jPc.TIP_UNSUPPORTED) != 0); }
        }
    }

    /// <summary>
    /// Key pairing a type id with a member id; two keys are equal only when both ids match.
    /// </summary>
    internal struct MemberKey : System.IEquatable<MemberKey>
    {
        internal uint TypeId;
        internal uint MemberId;

        internal MemberKey(uint typeId, uint memberId)
        {
            TypeId = typeId;
            MemberId = memberId;
        }

        public override int GetHashCode()
        {
            // Adds the two ids and keeps the low 32 bits. Type 2 with member 7 and type 7 with
            // member 2 both hash to 9, and Equals tells them apart.
            return (int)(TypeId.GetHashCode() + (uint)MemberId);
        }

        public bool Equals(MemberKey other)
        {
            if (other.MemberId == MemberId)
            {
                return other.TypeId == TypeId;
            }

            return false;
        }
    }

    /// <summary>
    /// Fixed module GUIDs that ModuleHeader compares against. The private constructor means the
    /// class is never instantiated.
    /// </summary>
    internal sealed class KnownGuids
    {
        internal static readonly Guid PrimaryGuid = new Guid("{622782a1-dee4-41c9-8d11-c2f69e26c08c}");
        internal static readonly Guid SecondaryGuid = new Guid("{43b412af-61c5-4300-89a9-49d1cfb6fd27}");
        internal static readonly Guid NewerGuid1 = new Guid("{6a2d8d9d-b559-4759-8582-07b39d1cacbf}");
        internal static readonly Guid NewerGuid2 = new Guid("{beba0dfe-2905-4ef3-a00c-1a7d6804d91f}");
        internal static readonly Guid SpecialGuid = new Guid("{c64c3100-bbea-4258-8aee-2233aeb9d93f}");

        private KnownGuids()
        {
        }
    }
}
