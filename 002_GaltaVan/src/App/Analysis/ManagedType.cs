/*
 * Abstract base for type descriptions in the analysis model, pairing a TypeToken with an
 * ElementKind and a TypeNameData built from the namespace and name. Type-shape queries come from
 * two sources: the element kind stored at construction (pointer, array, by-ref, reference and
 * primitive checks), and the flags and TypeAttributes that subclasses supply by overriding
 * GetFlags and Attributes, whose base versions return fixed defaults. FormatName turns a type into
 * C#-style text, recursing through GetElementType. WriteTag writes a one-byte subclass tag
 * followed by the subclass's own WriteContent output.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.ObjectModel;
using GaltaVan.Internal.Collections;

namespace App.Analysis
{
    public abstract partial class ManagedType
    {
        private TypeToken typeId;

        private ElementKind typeKind;

        private TypeNameData name;

        /// <summary>
        /// CopyFrom does not carry this list over, and AddMember keeps each TypeDef in it at most
        /// once.
        /// </summary>
        private TypeDefList<TypeDef> externalReferences;

        /// <summary>
        /// WriteTag calls this right after the tag byte; each concrete subclass writes its own
        /// payload here.
        /// </summary>
        internal abstract void WriteContent(BinaryWriter writer);

        /// <summary>
        /// Fully initialised form; the parameterless constructor instead leaves every field at its
        /// default until Initialize is called.
        /// </summary>
        internal ManagedType(TypeToken typeId, string namespaceName, string name, bool isValueType, ElementKind typeKind)
        {
            this.Initialize(typeId, namespaceName, name, isValueType, typeKind);
        }

        /// <summary>
        /// Leaves the instance empty: Name, FullName, SimpleName and the other name members
        /// dereference the name field and throw NullReferenceException until Initialize has run.
        /// </summary>
        internal ManagedType()
        {
        }

        /// <summary>
        /// Sets identity, kind and name in one step. The TypeNameData receives this instance as its
        /// owner, along with the isValueType flag and the kind, with null passed in the fifth slot.
        /// </summary>
        internal void Initialize(TypeToken typeId, string namespaceName, string typeName, bool isValueType, ElementKind typeKind)
        {
            this.typeId = typeId;
            this.name = new TypeNameData(this, namespaceName, typeName, isValueType, null, typeKind);
            this.typeKind = typeKind;
        }

        /// <summary>
        /// Takes over the identity, kind and name reference of another type; externalReferences is
        /// left as it was.
        /// </summary>
        internal void CopyFrom(ManagedType source)
        {
            this.typeId = source.typeId;
            this.typeKind = source.typeKind;
            this.name = source.name;
        }

        internal bool IsNameValid()
        {
            return this.name.A();
        }

        public TypeToken TypeId
        {
            get
            {
                return this.typeId;
            }
        }
        public TypeNameData NameData
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Name, SimpleName and FullName all read from the TypeNameData set in Initialize; only
        /// SimpleName is virtual, so subclasses can substitute their own.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name.V;
            }
        }
        public virtual string SimpleName
        {
            get
            {
                return this.name.S;
            }
        }
        public string FullName
        {
            get
            {
                return this.name.W;
            }
        }

        /// <summary>
        /// The base class belongs to no assembly or module; a subclass that overrides Assembly also
        /// changes what AssemblyQualifiedName returns.
        /// </summary>
        public virtual AssemblyRef Assembly
        {
            get
            {
                return null;
            }
        }

        public virtual ModuleRecord Module
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Joins FullName and the assembly's full name with a comma and a space: a FullName of Ns.T
        /// and an assembly FullName of X give "Ns.T, X". With no assembly, FullName is returned
        /// alone.
        /// </summary>
        public string AssemblyQualifiedName
        {
            get
            {
                AssemblyRef asm = this.Assembly;
                if( asm != null )
                    return string.Concat(this.FullName, ", ", asm.FullName);
                else
                    return this.FullName;
            }
        }

        public virtual bool IsGenericInstance
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsTypeSpec
        {
            get
            {
                return false;
            }
        }

        internal TypeDef[] GetMembers()
        {
            return CollectionHelpers.dj<TypeDef>(this.externalReferences);
        }

        internal TypeDefList<TypeDef> GetMemberList()
        {
            return this.externalReferences;
        }

        /// <summary>
        /// The Contains check makes repeated calls idempotent, so adding the same TypeDef twice
        /// stores it once.
        /// </summary>
        internal void AddMember(TypeDef type)
        {
            if (!this.externalReferences.Contains(type))
            {
                this.externalReferences.Add(type);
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
        /// Base default that subclasses override. IsClassFlag, IsSpecialType, IsGenericDefinition,
        /// IsClass, IsStruct, IsEnum and IsDelegate all test bits of its result.
        /// </summary>
        internal virtual TypeFlags GetFlags()
        {
            return TypeFlags.E;
        }

        public bool IsClassFlag
        {
            get
            {
                return (this.GetFlags() & TypeFlags.L) != 0;
            }
        }

        /// <summary>
        /// Defaults to NotPublic. A type that does not override it therefore gets false from
        /// IsPublic, IsNested and IsInterface.
        /// </summary>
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
        public bool IsSpecialType
        {
            get
            {
                return (this.GetFlags() & TypeFlags.C) != 0;
            }
        }
        /// <summary>
        /// A nested type's visibility is combined with its enclosing type by recursing through
        /// DeclaringType. A NestedPublic type inside a Public outer type is public, but inside a
        /// NotPublic outer type it is not.
        /// </summary>
        public bool IsPublic
        {
            get
            {
                switch (this.Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedFamANDAssem:
                        return false;
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedFamily:
                    // VisibilityMask has the same value as NestedFamORAssem, so this case covers
                    // nested family-or-assembly types.
                    case TypeAttributes.VisibilityMask:
                        // Nested - access depends on the enclosing type.
                        if (this.DeclaringType != null && this.DeclaringType.IsPublic)
                        {
                            return true;
                        }
                        return false;
                    case TypeAttributes.NotPublic:
                        // Not nested types are never public.
                        return false;
                    case TypeAttributes.Public:
                        // Not nested: public, external visibility.
                        return true;
                    default:
                        throw new InvalidOperationException("Unexpected type attribute");
                }
            }
        }

        public bool IsInterface
        {
            get
            {
                // In TypeAttributes the ClassSemanticsMask bit and the Interface value coincide,
                // so this is the same as testing for the Interface flag.
                return (this.Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.ClassSemanticsMask;
            }
        }

        public bool IsNested
        {
            get
            {
                switch (this.Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedFamANDAssem:
                    case TypeAttributes.NestedFamily:
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedPublic:
                    // Every nested visibility value counts as nested, including NestedFamORAssem
                    // through VisibilityMask; only NotPublic and Public do not.
                    case TypeAttributes.VisibilityMask:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsGenericDefinition
        {
            get
            {
                TypeFlags flags = this.GetFlags();
                return (flags & TypeFlags.m) != 0;
            }
        }

        public bool IsClass
        {
            get
            {
                // IsClass, IsStruct, IsEnum and IsDelegate all mask the flags with the same
                // TypeFlags.t field and compare it against h, U, y and d respectively.
                return (this.GetFlags() & TypeFlags.t) == TypeFlags.h;
            }
        }
        public bool IsStruct
        {
            get
            {
                return (this.GetFlags() & TypeFlags.t) == TypeFlags.U;
            }
        }

        public bool IsEnum
        {
            get
            {
                return (this.GetFlags() & TypeFlags.t) == TypeFlags.y;
            }
        }

        public ElementKind Kind
        {
            get
            {
                return this.typeKind;
            }
        }

        public bool IsPointer
        {
            get
            {
                // Two element kinds, C and PP, count as pointers. Both also appear in
                // IsReferenceKind, so every pointer type is reported as a reference too.
                return this.typeKind == ElementKind.C || this.typeKind == ElementKind.PP;
            }
        }

        public bool IsArray
        {
            get
            {
                return this.typeKind == ElementKind.L;
            }
        }

        public bool IsByRef
        {
            get
            {
                return this.typeKind == ElementKind.G;
            }
        }

        public bool IsReference
        {
            get
            {
                return IsReferenceKind(this.typeKind);
            }
        }

        /// <summary>
        /// Fifteen kinds count as primitive. The five kinds that IsReferenceKind accepts fall
        /// through to false, as does any kind not listed.
        /// </summary>
        public bool IsPrimitive
        {
            get
            {
                switch (this.typeKind)
                {
                    case ElementKind.M:
                    case ElementKind.v:
                    case ElementKind.B:
                    case ElementKind.X:
                    case ElementKind.F:
                    case ElementKind.T:
                    case ElementKind.o:
                    case ElementKind.r:
                    case ElementKind.Q:
                    case ElementKind.j:
                    case ElementKind.n:
                    case ElementKind.H:
                    case ElementKind.w:
                    case ElementKind.A:
                    case ElementKind.S:
                        return true;
                    case ElementKind.u:
                    case ElementKind.d:
                    case ElementKind.C:
                    case ElementKind.Py:
                    case ElementKind.PP:
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Static, so TypeDef's type-entry flattening can apply it directly to member kinds; it
        /// accepts exactly the five kinds u, d, C, Py and PP.
        /// </summary>
        internal static bool IsReferenceKind( ElementKind kind )
        {
            switch (kind)
            {
                case ElementKind.u:
                case ElementKind.d:
                case ElementKind.C:
                case ElementKind.Py:
                case ElementKind.PP:
                    return true;
                default:
                    return false;
            }
        }

        public virtual bool IsGenericParameterType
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
        /// Accepts the same kinds as IsPrimitive, except that u takes the place of w; IsBuiltIn is
        /// this test applied to the type's own kind.
        /// </summary>
        public static bool IsGenericParameter(ElementKind k)
        {
            switch (k)
            {
                case ElementKind.M:
                case ElementKind.v:
                case ElementKind.B:
                case ElementKind.X:
                case ElementKind.F:
                case ElementKind.T:
                case ElementKind.o:
                case ElementKind.r:
                case ElementKind.Q:
                case ElementKind.j:
                case ElementKind.n:
                case ElementKind.H:
                case ElementKind.u:
                case ElementKind.A:
                case ElementKind.S:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsBuiltIn
        {
            get
            {
                return IsGenericParameter(this.typeKind);
            }
        }

        public bool IsDelegate
        {
            get
            {
                return (this.GetFlags() & TypeFlags.t) == TypeFlags.d;
            }
        }

        /// <summary>
        /// A type with an element type is rendered from that element's formatted name, so nested
        /// shapes compose recursively. Otherwise the kind picks a C# keyword, and any remaining
        /// kind falls back to DisplayName.
        /// </summary>
        public string FormatName(NameFormat kind)
        {
            ManagedType elementType = this.GetElementType();
            if( elementType != null)
            {
                if( this.IsPointer)
                {
                    // Add [] for arrays
                    string consType = elementType.FormatName(kind);
                    System.Text.StringBuilder typeName = new System.Text.StringBuilder(consType);
                    typeName.Append('[');
                    int rank = Rank;
                    if (rank > 0)
                    {
                        typeName.Append(',', rank - 1);
                    }

                    typeName.Append(']');

                    return typeName.ToString();
                }
                else if (this.IsByRef)
                {
                    // With NameFormat.l a by-ref int renders as "ref int"; any other format gives
                    // "int&".
                    if (kind == NameFormat.l)
                    {
                        return "ref " + elementType.FormatName(kind);
                    }
                    else
                    {
                        return elementType.FormatName(kind) + "&";
                    }
                }
                else if (this.IsArray)
                {
                    return elementType.FormatName(kind) + "*";
                }
            }

            // Also reached when an element type exists but none of the three shape tests match;
            // only the kinds listed here get a keyword.
            switch (typeKind)
            {
                case ElementKind.M:
                    return "bool";
                case ElementKind.v:
                    return "char";
                case ElementKind.B:
                    return "sbyte";
                case ElementKind.X:
                    return "byte";
                case ElementKind.F:
                    return "short";
                case ElementKind.T:
                    return "ushort";
                case ElementKind.o:
                    return "int";
                case ElementKind.r:
                    return "uint";
                case ElementKind.Q:
                    return "long";
                case ElementKind.j:
                    return "ulong";
                case ElementKind.n:
                    return "float";
                case ElementKind.H:
                    return "double";
                case ElementKind.u:
                    return "string";
                case ElementKind.Py:
                    return "object";
            }

            return this.DisplayName;
        }

        public override string ToString()
        {
            return this.FullName;
        }

        public string Format(NameFormat format, NameContext context)
        {
            return name.L(format, context);
        }
        /// <summary>
        /// Tag 1 marks a DefinedManagedType and tag 0 a ReferencedManagedType, and a reader must
        /// consume this byte before the content. Any other subclass, PlaceholderType included,
        /// throws here before WriteContent is reached.
        /// </summary>
        internal void WriteTag(BinaryWriter writer)
        {
            if (this is DefinedManagedType)
            {
                writer.Write((byte)1);
            }
            else if (this is ReferencedManagedType)
            {
                writer.Write((byte)0);
            }
            else
            {
                throw new InvalidOperationException("Unexpected ManagedType class.");
            }
            WriteContent(writer);
        }
    }
}
