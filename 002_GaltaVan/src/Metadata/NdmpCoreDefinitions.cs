/*
 * Defines metadata objects read from two binary formats: type definitions, named types, data
 * records, module records, a table/row handle and a set of fixed GUIDs. The TypeDefinition reading
 * constructors consume fields in a fixed order. They pass stored keys to a ReportContext to get
 * referenced types and modules, log keys that come back null, and call Initialize last, once the
 * key, namespace and name are known. Entries still held as Placeholder objects are swapped out in
 * ResolveReferences; writing a Placeholder throws. SetDeclaringType keeps declaring-type links and
 * the parent's nested-type list in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Metadata
{
    /// <summary>
    /// A type described by stored references: its module, declaring type, element type with rank,
    /// and generic arguments, plus optional field and method lists. Every collection field starts
    /// non-null, so callers never see null collections.
    /// </summary>
    public class TypeDefinition : ManagedType
    {
        private ManagedModule module;
        private System.Reflection.TypeAttributes attributes;
        private TypeFlags typeFlags;
        private ManagedType declaringType;
        private ManagedType elementType;
        private int rank;
        /// <summary>
        /// Filled only through SetDeclaringType on the nested types, which add or remove themselves
        /// here.
        /// </summary>
        private ItemCollection<TypeDefinition> nestedTypes = new ItemCollection<TypeDefinition>();
        /// <summary>
        /// Shared empty collections keep fields, methods and genericArguments non-null until a
        /// constructor or setter replaces them.
        /// </summary>
        private ReadOnlyCollection<FieldDefinition> fields = GaltaVan.Internal.Collections.ArrayUtilities<FieldDefinition>.EmptyCollection;
        private ReadOnlyCollection<MethodDefinition> methods = GaltaVan.Internal.Collections.ArrayUtilities<MethodDefinition>.EmptyCollection;
        private ReadOnlyCollection<ManagedType> genericArguments = GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection;

        /// <summary>
        /// Builds a definition from values already in memory. A null genericArguments becomes the
        /// empty collection, and SetDeclaringType registers this object in the parent's nested list
        /// when the parent is a TypeDefinition.
        /// </summary>
        internal TypeDefinition(ModuleKey key, string space, string name, bool isInternal, ElementKind kind, ManagedModule module, System.Reflection.TypeAttributes attributes, TypeFlags typeFlags, ManagedType declaringType, ManagedType elementType, int rank, ReadOnlyCollection<ManagedType> genericArguments) : base(key, space, name, isInternal, kind) {
            this.module = module;
            this.attributes = attributes;
            this.typeFlags = typeFlags;
            SetDeclaringType(declaringType);
            this.elementType = elementType;
            this.rank = rank;
            this.genericArguments = genericArguments != null ? genericArguments : GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection;
        }

        /// <summary>
        /// Reads one type in this order: id, name, namespace, declaring-type key, module id,
        /// attributes, flags, kind, element-type key, rank, then the generic argument count and
        /// keys. This layout has no internal flag, fields or methods, so Initialize gets true and
        /// both lists stay empty.
        /// </summary>
        internal TypeDefinition(StreamReader reader, ReportContext resolver) {
            fields = GaltaVan.Internal.Collections.ArrayUtilities<FieldDefinition>.EmptyCollection;
            methods = GaltaVan.Internal.Collections.ArrayUtilities<MethodDefinition>.EmptyCollection;
            genericArguments = GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection;
            uint typeId = reader.q();
            string name = StringUtil.l(reader.e());
            string space = StringUtil.l(reader.e());
            ModuleKey declaringTypeKey = new ModuleKey(reader.q());
            SetDeclaringType(resolver.s(declaringTypeKey));
            // A nonzero key whose lookup yields null is only logged; construction goes on with no
            // declaring type.
            if (declaringTypeKey.GetValue() != 0u && declaringType == null) {
                logger.b(string.Format("Declaring type ({0}) not found for class {1}", declaringTypeKey, typeId));
            }
            uint moduleId = reader.q();
            module = (ManagedModule)(object)resolver.m(moduleId);
            attributes = (System.Reflection.TypeAttributes)reader.R();
            typeFlags = (TypeFlags)reader.R();
            ElementKind kind = (ElementKind)reader.Y();
            ModuleKey elementTypeKey = new ModuleKey(reader.q());
            // These four kinds are expected to carry an element type. A zero key is logged but not
            // rejected, and reading continues.
            switch (kind) {
            case ElementKind.g:
            case ElementKind.kI:
            case ElementKind.J:
            case ElementKind.P:
                if (elementTypeKey.GetValue() == 0u) {
                    logger.b(string.Format("Expected element type ({0}) for class {1}", kind, typeId));
                }
                break;
            }
            elementType = resolver.s(elementTypeKey);
            // A failed lookup leaves elementType null, which makes IsInstantiated false for this
            // type even when its kind expects an element.
            if (elementTypeKey != ModuleKey.Empty && elementType == null) {
                logger.b(string.Format("Element type ({0}) not found for class {1}({2})", elementTypeKey, space + "." + name, typeId));
            }
            rank = reader.R();
            int genericArgumentCount = reader.R();
            // A count of zero or less reads no keys and keeps the empty collection. Each missing
            // argument is logged and stored as null in its own slot, so positions stay aligned
            // with the order in the stream.
            if (genericArgumentCount > 0) {
                ManagedType[] arguments = new ManagedType[genericArgumentCount];
                for (int index = 0; index < genericArgumentCount; index++) {
                    ModuleKey argumentKey = new ModuleKey(reader.q());
                    ManagedType argument = resolver.s(argumentKey);
                    if (argument == null) {
                        logger.b(string.Format("Generic argument type ({0}) not found for class {1}", argumentKey, typeId));
                    }
                    arguments[index] = argument;
                }
                genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
            }
            // Initialize runs last because the key, namespace and name are only known after
            // reading; the implicit base constructor call carried none of them.
            this.Initialize(new ModuleKey(typeId), space, name, true, kind);
        }

        /// <summary>
        /// Same layout as the stream reader, with an internal flag read right after the name. From
        /// version 1120 on, field and method lists follow the generic arguments. Example: version
        /// 1119 stops after the argument keys, while 1120 reads a field count, that many
        /// FieldDefinitions, then a method count and that many MethodDefinitions.
        /// </summary>
        internal TypeDefinition(ReportReader reader, ReportContext resolver, int version) {
            fields = GaltaVan.Internal.Collections.ArrayUtilities<FieldDefinition>.EmptyCollection;
            methods = GaltaVan.Internal.Collections.ArrayUtilities<MethodDefinition>.EmptyCollection;
            genericArguments = GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection;
            uint typeId = reader.B();
            string name = StringUtil.l(reader.G());
            bool isInternal = reader.a();
            string space = StringUtil.l(reader.G());
            ModuleKey declaringTypeKey = new ModuleKey(reader.B());
            SetDeclaringType(resolver.s(declaringTypeKey));
            uint moduleId = reader.B();
            module = (ManagedModule)(object)resolver.m(moduleId);
            attributes = (System.Reflection.TypeAttributes)reader.J();
            typeFlags = (TypeFlags)reader.J();
            ElementKind kind = (ElementKind)reader.m();
            ModuleKey elementTypeKey = new ModuleKey(reader.B());
            switch (kind) {
            case ElementKind.g:
            case ElementKind.kI:
            case ElementKind.J:
            case ElementKind.P:
                if (elementTypeKey == ModuleKey.Empty) {
                    logger.b(string.Format("Expected element type ({0}) for class {1}", kind, typeId));
                }
                break;
            }
            elementType = resolver.s(elementTypeKey);
            if (elementTypeKey != ModuleKey.Empty && elementType == null) {
                logger.b(string.Format("Element type ({0}) not found for class {1}({2})", elementTypeKey, space + "." + name, typeId));
            }
            rank = reader.J();
            int genericArgumentCount = reader.J();
            if (genericArgumentCount > 0) {
                ManagedType[] arguments = new ManagedType[genericArgumentCount];
                for (int index = 0; index < genericArgumentCount; index++) {
                    ModuleKey argumentKey = new ModuleKey(reader.B());
                    ManagedType argument = resolver.s(argumentKey);
                    if (argument == null) {
                        logger.b(string.Format("Generic argument type ({0}) not found for class {1}", argumentKey, typeId));
                    }
                    arguments[index] = argument;
                }
                genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
            }
            // Items are consumed strictly in order, so each count must come before its items
            // exactly as read here. Otherwise every later read in this record shifts.
            if (version >= 1120) {
                int fieldCount = reader.J();
                FieldDefinition[] readFields = new FieldDefinition[fieldCount];
                int fieldIndex;
                for (fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++) {
                    readFields[fieldIndex] = new FieldDefinition(reader);
                }
                fields = new ReadOnlyCollection<FieldDefinition>(readFields);
                int methodCount = reader.J();
                MethodDefinition[] readMethods = new MethodDefinition[methodCount];
                for (int methodIndex = 0; methodIndex < methodCount; methodIndex++) {
                    readMethods[methodIndex] = new MethodDefinition(reader, resolver);
                }
                methods = new ReadOnlyCollection<MethodDefinition>(readMethods);
            }
            this.Initialize(new ModuleKey(typeId), space, name, isInternal, kind);
        }

        /// <summary>
        /// Replaces Placeholder entries left over from reading. The new method array is made only
        /// at the first MethodDefinition whose W is a Placeholder. Each such entry is rebuilt from
        /// what resolver.s returns for the placeholder's ModuleHandle, together with the old g and
        /// J. When there is no placeholder, the existing collection object is kept.
        /// </summary>
        internal void ResolveReferences(ReportContext resolver) {
            if (methods.Count > 0) {
                MethodDefinition[] resolvedMethods = null;
                for (int index = 0; index < methods.Count; index++) {
                    MethodDefinition method = methods[index];
                    if (method.W is Placeholder) {
                        if (resolvedMethods == null) {
                            resolvedMethods = CollectionExtensions.E<MethodDefinition>(methods);
                        }
                        resolvedMethods[index] = new MethodDefinition(resolver.s(method.W.ModuleHandle), method.g, method.J);
                    }
                }
                if (resolvedMethods != null) {
                    methods = new ReadOnlyCollection<MethodDefinition>(resolvedMethods);
                }
            }
            // Generic arguments, when present, are always copied into a new array. Each
            // Placeholder is swapped for the resolver's result, which may be null, and every other
            // entry is kept in its position.
            if (genericArguments.Count > 0) {
                ManagedType[] resolvedArguments = new ManagedType[genericArguments.Count];
                for (int index = 0; index < resolvedArguments.Length; index++) {
                    if (genericArguments[index] is Placeholder) {
                        ModuleKey argumentKey = ((Placeholder)genericArguments[index]).ModuleHandle;
                        resolvedArguments[index] = resolver.s(argumentKey);
                    } else {
                        resolvedArguments[index] = genericArguments[index];
                    }
                }
                genericArguments = new ReadOnlyCollection<ManagedType>(resolvedArguments);
            }
            a();
        }

        /// <summary>
        /// Takes over another definition's data and its place under the declaring type. Example:
        /// parent P lists [other]; SetDeclaringType(P) gives [other, this], then
        /// other.SetDeclaringType(null) leaves [this].
        /// </summary>
        internal void CopyFrom(TypeDefinition other) {
            base.CopyFrom(other);
            module = other.module;
            typeFlags = other.typeFlags;
            elementType = other.elementType;
            rank = other.rank;
            attributes = other.attributes;
            SetDeclaringType(other.declaringType);
            other.SetDeclaringType(null);
            genericArguments = other.genericArguments;
        }

        private void AddNestedType(TypeDefinition nestedType) {
            nestedTypes.Add(nestedType);
        }

        private void RemoveNestedType(TypeDefinition nestedType) {
            nestedTypes.Remove(nestedType);
        }

        /// <summary>
        /// ReadOnlyCollection wraps the caller's list rather than copying it, so later changes to
        /// that list show through here; the same holds for SetMethods.
        /// </summary>
        internal void SetFields(IList<FieldDefinition> fields) {
            this.fields = new ReadOnlyCollection<FieldDefinition>(fields);
        }

        internal void SetMethods(IList<MethodDefinition> methods) {
            this.methods = new ReadOnlyCollection<MethodDefinition>(methods);
        }

        /// <summary>
        /// Null when no module was set or the module lookup returned null.
        /// </summary>
        public override AssemblyIdentity Assembly {
            get {
                if (module == null)
                    return null;
                return module.Assembly;
            }
        }

        public override ManagedModule Module {
            get { return module; }
        }

        public override System.Reflection.TypeAttributes Attributes {
            get { return attributes; }
        }

        internal override TypeFlags GetTypeFlags() {
            return typeFlags;
        }

        public override ReadOnlyCollection<ManagedType> GenericArguments {
            get { return genericArguments; }
        }

        public ReadOnlyCollection<FieldDefinition> Fields {
            get { return fields; }
        }

        /// <summary>
        /// Returns the methods collection filled by the reading constructor, SetMethods or
        /// ResolveReferences.
        /// </summary>
        public ReadOnlyCollection<MethodDefinition> IsForwarded {
            get { return methods; }
        }

        /// <summary>
        /// True when any non-null generic argument, or the element type, is itself a generic
        /// instance or a module type; the check recurses through nested definitions. Example: an
        /// element type that is a NamedType returns true at once, since NamedType.IsGenericInstance
        /// is always true.
        /// </summary>
        public override bool IsModuleType {
            get {
                foreach (ManagedType argument in GenericArguments) {
                    if (argument != null && (argument.IsGenericInstance || argument.IsModuleType))
                        return true;
                }

                if (elementType != null) {
                    if (elementType.IsGenericInstance || elementType.IsModuleType)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True exactly when an element type is held. A type whose kind expects one but whose key
        /// failed to resolve reports false.
        /// </summary>
        public override bool IsInstantiated {
            get { return elementType != null; }
        }

        public override ManagedType GetElementType() {
            return elementType;
        }

        public override ManagedType DeclaringType {
            get { return declaringType; }
        }

        internal ItemCollection<TypeDefinition> GetNestedTypes() {
            return nestedTypes;
        }

        /// <summary>
        /// Keeps both sides of the parent link consistent: the old parent, if it is a
        /// TypeDefinition, drops this object from its nested list, and the new parent adds it.
        /// Passing the current value does nothing, so repeated calls add no duplicates.
        /// </summary>
        private void SetDeclaringType(ManagedType value) {
            if (declaringType != value) {
                TypeDefinition definition = declaringType as TypeDefinition;
                if (definition != null)
                    definition.RemoveNestedType(this);
                declaringType = value;
                definition = declaringType as TypeDefinition;
                if (definition != null)
                    definition.AddNestedType(this);
            }
        }

        public override int Rank {
            get {
                return rank;
            }
        }

        /// <summary>
        /// One static logger shared by every reading constructor's missing-reference messages.
        /// </summary>
        private static Logger2 logger = LogFactory.V("GaltaVan.Metadata.Managed.StdManagedType");

        /// <summary>
        /// Stands in for a type known only by its key, with empty name and namespace. Writing one
        /// throws InvalidOperationException, so Placeholder entries must be replaced through
        /// ResolveReferences before output.
        /// </summary>
        internal sealed class Placeholder : ManagedType {
            internal Placeholder(ModuleKey key) : base(key, "", "", true, ElementKind.kL) {
            }

            internal override void WriteEntry(System.IO.BinaryWriter writer) {
                throw new InvalidOperationException();
            }
        }
    }

    /// <summary>
    /// A type read as just a key and a name, with an empty namespace, that always reports itself as
    /// a generic instance.
    /// </summary>
    public class NamedType : ManagedType {
        internal NamedType(ReportReader reader) {
            ModuleKey key = new ModuleKey(reader.B());
            string name = StringUtil.l(reader.G());
            this.Initialize(key, "", name, true, ElementKind.f);
        }

        public override bool IsGenericInstance {
            get { return true; }
        }
    }

    /// <summary>
    /// A record whose extra value is read only when hasExtra is true and is passed to q. On
    /// writing, Q follows the base body only when it is greater than zero.
    /// </summary>
    public class DataRecord : RecordBase {
        internal DataRecord(ReportReader reader, bool hasExtra, int version, ReportContext resolver) : base(reader, version, resolver) {
            if (hasExtra) {
                q(reader.K());
            }
        }

        internal override void WriteBody(System.IO.BinaryWriter writer) {
            base.WriteBody(writer);
            if (Q > 0L) {
                writer.Write(Q);
            }
        }
    }

    /// <summary>
    /// A module entry read as token, 16-byte GUID, name, namespace and category. flags is never
    /// stored: it is derived from the GUID on reading, and Write omits it.
    /// </summary>
    public class ModuleRecord {
        private System.Guid guid;
        private uint token;
        private string name;
        private string space;
        private ModuleCategory category;
        private AllocationGroup flags;

        internal ModuleRecord(ReportReader reader, int version) {
            token = reader.B();
            guid = new System.Guid(reader.O(16));
            name = reader.G();
            space = reader.G();
            category = (ModuleCategory)reader.J();
            // Example: GUID C read at version 783 leaves flags at its default, while at 784 it
            // yields AllocationGroup.u. Any GUID not listed keeps the default.
            if (guid == WellKnownGuids.WellKnownGuidA || guid == WellKnownGuids.WellKnownGuidB) {
                flags = AllocationGroup.u;
            } else if (guid == WellKnownGuids.WellKnownGuidE) {
                flags = AllocationGroup.T;
            } else if (version >= 784 && (guid == WellKnownGuids.WellKnownGuidC || guid == WellKnownGuids.WellKnownGuidD)) {
                flags = AllocationGroup.u;
            }
        }

        internal void Write(System.IO.BinaryWriter writer) {
            writer.Write(token);
            writer.Write(guid.ToByteArray());
            writer.Write(name);
            writer.Write(space);
            writer.Write((int)category);
        }

        internal uint GetToken() {
            return token;
        }

        public System.Guid Guid {
            get { return guid; }
        }

        public string Name {
            get { return name; }
        }

        public string Namespace {
            get { return space; }
        }

        public AllocationGroup Flags {
            get { return flags; }
        }

        public ModuleCategory Category {
            get { return category; }
        }

        /// <summary>
        /// Tests only bit 128 of the derived flags value.
        /// </summary>
        public bool IsSpecial {
            get { return (this.flags & ((AllocationGroup)128)) != 0; }
        }
    }

    /// <summary>
    /// Pairs a table number and a row number; equality requires both to match.
    /// </summary>
    internal struct EntityHandle : IEquatable<EntityHandle> {
        internal uint Table;
        internal uint Row;

        internal EntityHandle(uint table, uint row) {
            Table = table;
            Row = row;
        }

        /// <summary>
        /// The int-plus-uint sum is computed as a long and then truncated to int. Example: Table 2
        /// and Row 5 give 2 + 5 = 7.
        /// </summary>
        public override int GetHashCode() {
            return (int)(Table.GetHashCode() + Row);
        }

        public bool Equals(EntityHandle other) {
            return other.Row == Row && other.Table == Table;
        }
    }

    /// <summary>
    /// Holds the fixed GUIDs that ModuleRecord compares against; the private constructor prevents
    /// instances.
    /// </summary>
    internal sealed class WellKnownGuids {
        private WellKnownGuids() {
        }

        internal static readonly System.Guid WellKnownGuidA = new System.Guid("{622782a1-dee4-41c9-8d11-c2f69e26c08c}");
        internal static readonly System.Guid WellKnownGuidB = new System.Guid("{43b412af-61c5-4300-89a9-49d1cfb6fd27}");
        internal static readonly System.Guid WellKnownGuidC = new System.Guid("{6a2d8d9d-b559-4759-8582-07b39d1cacbf}");
        internal static readonly System.Guid WellKnownGuidD = new System.Guid("{beba0dfe-2905-4ef3-a00c-1a7d6804d91f}");
        internal static readonly System.Guid WellKnownGuidE = new System.Guid("{c64c3100-bbea-4258-8aee-2233aeb9d93f}");
    }
}
