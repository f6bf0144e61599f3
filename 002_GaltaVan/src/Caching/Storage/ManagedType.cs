using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;

namespace Caching.Storage
{
    /// <summary>
    ///     <para>
    ///         Abstract base class for a managed type.
    ///     </para>
    /// </summary>
    public abstract partial class ManagedType
    {
        private TypeToken token;

        private TypeKind kind;

        /// <summary>The name of this type.</summary>
        private string name;

        /// <summary>
        /// Set only when the full name was given as an identifier; the resolved and display names
        /// are then left null.
        /// </summary>
        private string unresolvedName;

        private string resolvedName;

        private string displayName;

        private NameFormatter formatter;
        /// <summary>
        /// Holds each dependent at most once; AddDependent checks before adding.
        /// </summary>
        private ItemSet<TypeInstance> dependents = new ItemSet<TypeInstance>();

        /// <summary>Writes this type to <paramref name="output" />.</summary>
        /// <param name="output">The location to write to.</param>
        internal abstract void WriteBody(System.IO.BinaryWriter output);

        internal ManagedType(TypeToken token, string name, string fullName, bool identifier, TypeKind   elementType)
        {
            this.Initialize(token, name, fullName, identifier, elementType);
        }
        internal ManagedType() { }

        /// <summary>
        /// An identifier full name is stored unresolved, otherwise it becomes both the resolved and
        /// display name at once.
        /// </summary>
        internal void Initialize(TypeToken token,    string    name, string fullName, bool identifier, TypeKind elementType)
        {
            this.token = token;
            this.name = name;
            if(identifier)
                this.unresolvedName = fullName;
            else
                this.resolvedName = this.displayName = fullName;

            this.kind = elementType;
        }

        /// <summary>
        /// Copies everything except the dependents set, which stays with this instance.
        /// </summary>
        internal void CopyFrom(ManagedType type)
        {
            this.token = type.token;
            this.name = type.name;
            this.resolvedName = type.resolvedName;
            this.displayName = type.displayName;
            this.unresolvedName = type.unresolvedName;
            this.kind = type.kind;
            this.formatter = type.formatter;
        }

        /// <summary>
        ///     Resets the cached name formatter.
        /// </summary>
        internal void ClearLayout() { this.formatter = null; }

        /// <summary>Gets the token identifying this type.</summary>
        /// <value>The token of this type.</value>
        public TypeToken Token { get { return this.token; } }

        /// <summary>
        ///     Gets the name formatter of this type.
        /// </summary>
        public NameFormatter Layout
        {
            // Names are ensured first because the formatter is built alongside them and may be
            // null until then.
            get
            {
                this.EnsureNames();
                return this.formatter;
            }
        }

        /// <summary>
        ///     Gets the name of the type.
        /// </summary>
        public string Name
        {
            get
            {
                this.EnsureNames();
                return this.resolvedName;
            }
        }

        /// <summary>Gets the display name of the type.</summary>
        public string DisplayName
        {
            get
            {
                this.EnsureNames();
                return this.displayName;
            }
        }

        /// <summary>Gets the assembly that defines this type.</summary>
        /// <value>The assembly.</value>
        public virtual AssemblyRecord Assembly { get { return null; } }

        /// <summary>Gets the module record used to reference this type.</summary>
        /// <value>The module record.</value>
        public virtual ModuleRecord Module { get { return null; } }

        /// <summary>
        /// Has no setter, so it is only ever set by a constructor.
        /// </summary>
        public string Description { get; }

        /// <summary>Gets the value indicating whether this type is only known by name.</summary>
        public virtual bool IsNamed { get { return false; } }

        public virtual bool IsCustom { get { return false; } }


        internal TypeInstance[] GetDependents()
        {
            // Returns a copy so callers cannot change the stored set.
            return CollectionHelper.ToArray<TypeInstance>(this.dependents);
        }

        internal void AddDependent(TypeInstance field)
        {
            if(!this.dependents.Contains(field)) this.dependents.Add(field);
        }

        /// <summary>Gets all the nested types declared by this type.</summary>
        /// <value>All the nested types declared by this type, or an empty collection if this type has no nested types.</value>
        public virtual ReadOnlyCollection<ManagedType> NestedTypes { get { return GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection; } }

        /// <summary>Gets the flags associated with this type.</summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal virtual ManagedFlags GetFlags() { return ManagedFlags.None; }

        /// <summary>Gets the attributes associated with this type.</summary>
        /// <value>
        ///     A bitwise combination of <see cref="T:System.Reflection.TypeAttributes" /> values that represents all the type
        ///     attributes that are set in this type.
        /// </value>
        public virtual TypeAttributes Attributes { get { return TypeAttributes.NotPublic; } }

        /// <summary>Gets the enclosing type of this type.</summary>
        /// <value>The enclosing type, or <see langword="null" /> if this type is not a nested type.</value>
        public virtual ManagedType DeclaringType { get { return  null; } }

        /// <summary>Gets a value indicating whether the runtime special flag is set for this type.</summary>
        public bool IsRuntimeSpecial
        {
            get
            {
                return (this.GetFlags() & ManagedFlags.RuntimeSpecial) != 0;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this type is visible outside its assembly.
        /// </summary>
        /// <value>
        ///     <see langword="true" /> if the type is public, or nested public, family or family-or-assembly within a
        ///     publicly visible type; otherwise, <see langword="false" />.
        /// </value>
        public bool IsPubliclyVisible
        {
            get
            {
                // Nested visibility is public only if every enclosing type is; the recursion walks
                // DeclaringType up to the outermost type.
                switch(this.Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedFamANDAssem:
                        return false;
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedFamily:
                    case TypeAttributes.NestedFamORAssem:
                        // A nested type whose declaring type is null counts as not visible.
                        if(this.DeclaringType != null && this.DeclaringType.IsPubliclyVisible)
                            return true;
                        else
                            return false;
                    case TypeAttributes.Public:
                        return true;
                    case TypeAttributes.NotPublic:
                        return false;
                    // Reached only for visibility values outside the listed cases.
                    default: throw new System.InvalidOperationException("Unexpected type attribute");
                }
            }
        }

        /// <summary>Gets a value indicating whether the type is an interface.</summary>
        /// <value>
        ///     <see langword="true" /> if <see cref="P:System.Reflection.TypeAttributes.Interface" /> is set; otherwise,
        ///     <see langword="false" />.
        /// </value>
        public bool IsInterface { get { return ((this.Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.ClassSemanticsMask); } }

        /// <summary>
        ///     Gets a value indicating whether this is a nested type.
        /// </summary>
        /// <value>
        ///     <see langword="true" /> if the visibility attributes mark the type as nested;
        ///     otherwise, <see langword="false" />.
        /// </value>
        public bool IsNested
        {
            get
            {
                switch(this.Attributes & TypeAttributes.VisibilityMask)
                {
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedFamily:
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedFamANDAssem:
                    // VisibilityMask equals NestedFamORAssem, so this case covers that visibility.
                    case TypeAttributes.VisibilityMask:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the hidden flag is set for this type.
        /// </summary>
        public bool IsHidden { get { return (this.GetFlags() & ManagedFlags.Hidden) != 0;  } }


        /// <summary>
        /// Array shape comes from the flags under ShapeMask, while IsArray below reads the kind;
        /// the two are checked separately.
        /// </summary>
        public bool IsSzArray { get { return (this.GetFlags() & ManagedFlags.ShapeMask) == ManagedFlags.SzArray; } }

        public bool IsVector { get { return (this.GetFlags() & ManagedFlags.ShapeMask) == ManagedFlags.Vector; } }

        public bool IsMultiDim { get { return (this.GetFlags() & ManagedFlags.ShapeMask) == ManagedFlags.MultiDim; } }

        /// <summary>Gets the kind of the type.</summary>
        public TypeKind Kind { get { return this.kind; } }

        /// <summary>Gets a value indicating whether the type is an array.</summary>
        public bool IsArray { get { return this.kind == TypeKind.SzArray || this.kind == TypeKind.Array; } }


        public bool IsPointer { get { return this.kind == TypeKind.Pointer; } }

        public bool IsByRef { get { return this.kind == TypeKind.ByRef; } }

        public bool HasCoreKind { get { return ManagedType.IsCoreKind(this.kind); } }

        /// <summary>Gets a value indicating whether this is a built-in type.</summary>
        public bool IsBuiltIn
        {
            get
            {
                switch(this.kind)
                {
                    case TypeKind.Boolean:
                    case TypeKind.Char:
                    case TypeKind.SByte:
                    case TypeKind.Byte:
                    case TypeKind.Int16:
                    case TypeKind.UInt16:
                    case TypeKind.Int32:
                    case TypeKind.UInt32:
                    case TypeKind.Int64:
                    case TypeKind.UInt64:
                    case TypeKind.Single:
                    case TypeKind.Double:
                    case TypeKind.Void:
                    case TypeKind.IntPtr:
                    case TypeKind.UIntPtr:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Lists the kinds treated as core: string, class, object and both array kinds.
        /// </summary>
        internal static bool IsCoreKind(TypeKind elementType)
        {
            var u = elementType;
            switch(u)
            {
                case TypeKind.String:
                case TypeKind.Class:
                case TypeKind.SzArray:
                case TypeKind.Object:
                case TypeKind.Array:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the type is a type parameter.
        /// </summary>
        public virtual bool IsTypeParameter { get { return false; } }


        /// <summary>
        ///     Returns the underlying element type, or <see langword="null" /> if there is none.
        /// </summary>
        public virtual ManagedType GetElementType() { return null; }


        /// <summary>Gets the number of array dimensions.</summary>
        public virtual int Rank { get { return 0; } }


        /// <summary>
        /// String counts as primitive here though it is a reference type; Void, Pointer and the
        /// other composite kinds do not.
        /// </summary>
        public static bool IsPrimitiveKind(TypeKind elementType)
        {
            var u = elementType;
            switch(u)
            {
                case TypeKind.Boolean:
                case TypeKind.Char:
                case TypeKind.SByte:
                case TypeKind.Byte:
                case TypeKind.Int16:
                case TypeKind.UInt16:
                case TypeKind.Int32:
                case TypeKind.UInt32:
                case TypeKind.Int64:
                case TypeKind.UInt64:
                case TypeKind.Single:
                case TypeKind.Double:
                case TypeKind.String:
                case TypeKind.IntPtr:
                case TypeKind.UIntPtr:
                    return true;
                case TypeKind.Pointer:
                case TypeKind.Void:
                case TypeKind.Class:
                case TypeKind.ValueType:
                case TypeKind.SzArray:
                case TypeKind.TypedByRef:
                default:
                    return false;
            }
        }

        /// <summary>Gets a value indicating whether this is a primitive type.</summary>
        /// <value><see langword="true" /> if this instance is primitive type; otherwise, <see langword="false" />.</value>
        public bool IsPrimitive
        {
            get
            {
                return ManagedType.IsPrimitiveKind(this.kind);
            }
        }

        /// <summary>Gets a value indicating whether the special wrapper flag is set for this type.</summary>
        public bool IsSpecialWrapper { get { return (this.GetFlags() & ManagedFlags.ShapeMask) == ManagedFlags.SpecialWrapper; } }

        public string ToSourceName(NameStyle format)
        {
            // Array, by-ref and pointer names are built by recursing on the element type, so
            // nested shapes stack, as in int[][] or int*&.
            var parent = this.GetElementType();

            if(parent != null)
            {
                if(IsArray)
                {
                    var parentname = parent.ToSourceName(format);
                    var parameterName = new System.Text.StringBuilder(parentname);

                    parameterName.Append('[');
                    // Rank n adds n - 1 commas, so rank 3 gives "[,,]"; rank 0 or 1 gives "[]".
                    int n = Rank;
                    if(n > 0)
                        parameterName.Append(',', this.Rank - 1);
                    parameterName.Append(']');

                    return parameterName.ToString();
                }
                else if(IsByRef)
                {
                    switch(format)
                    {
                        // C# puts by-ref first, as in "ref int"; every other style appends "&".
                        case NameStyle.CSharp:
                            return "ref " + parent.ToSourceName(format);
                        default:
                            return parent.ToSourceName(format) + "&";
                    }
                }
                else if(IsPointer)
                {
                    return parent.ToSourceName(format) + "*";
                }
            }

            // Only the listed kinds get keyword names; others use the resolved name, which is
            // resolved first when only an unresolved name was set.
            switch(this.kind)
            {
                case TypeKind.Boolean:
                    return "bool";
                case TypeKind.Char:
                    return "char";
                case TypeKind.SByte:
                    return "sbyte";
                case TypeKind.Byte:
                    return "byte";
                case TypeKind.Int16:
                    return "short";
                case TypeKind.UInt16:
                    return "ushort";
                case TypeKind.Int32:
                    return "int";
                case TypeKind.UInt32:
                    return "uint";
                case TypeKind.Int64:
                    return "long";
                case TypeKind.UInt64:
                    return "ulong";
                case TypeKind.Single:
                    return "float";
                case TypeKind.Double:
                    return "double";
                case TypeKind.String:
                    return "string";
                case TypeKind.Object:
                    return "object";
                default:
                    return this.Name;
            }
        }

        /// <summary>
        ///     Gets a string representing the declaration for this type, using the specified format to print the name.
        /// </summary>
        /// <param name="format">Format used to print the name.</param>
        /// <param name="parameterType">The formatting options.</param>
        /// <returns>A string representing the declaration for this type.</returns>
        public string FormatName(NameStyle format, FormatOptions parameterType)
        {
            this.EnsureNames();
            // EnsureNames runs first because the formatter field may be null until names are
            // resolved.
            return formatter.Format(format, parameterType);
        }

        /// <summary>
        /// Writes this type info to the specified writer.
        /// </summary>
        /// <param name="output">The output writer.</param>
        internal void WriteTo(System.IO.BinaryWriter output)
        {
            // The leading byte tells a reader which class to build: 1 for a definition, 0 for a
            // name-only type.
            if(this is TypeDefinition)
                output.Write((byte)1);
            else if(this is TypeName)
                output.Write((byte)0);
            else throw new System.InvalidOperationException("Unexpected ManagedType class.");

            this.WriteBody(output);
        }
    }
}
