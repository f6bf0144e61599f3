/*
 * Describes a managed type definition: its module, attributes, layout, element type, size, generic
 * arguments, custom attributes and implemented interfaces. It can be built from explicit values,
 * from a table reader or from a versioned binary reader. Referenced types are looked up through a
 * MetadataContext while reading, and failed lookups are logged while reading continues.
 * UnresolvedTypeReference placeholders can stand in for interfaces or generic arguments until
 * ResolveReferences swaps them for the context's results. Every base-type change goes through
 * SetBaseType, so each base's derivedTypes list stays in step with the types that point at it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using GaltaVan.Internal.Collections;

namespace Definitions
{
	public partial class StdManagedType : ManagedType
	{
		private static readonly Logger log = LogManager.T("GaltaVan.Metadata.Managed.StdManagedType");

		private ManagedModule module;
		private TypeAttributes attributes;
		private LayoutInfo layoutInfo;
		private ManagedType baseType;
		private ManagedType elementType;
		private int size;
		private TypeList<StdManagedType> derivedTypes = new TypeList<StdManagedType>();

		/// <summary>
		/// Shared empty collections are the defaults, so these stay non-null when no data is read
		/// for them.
		/// </summary>
		private ReadOnlyCollection<CustomAttributeData> customAttributes = ArrayUtilities<CustomAttributeData>.EmptyCollection;
		private ReadOnlyCollection<ImplementedInterface> interfaceImpls = ArrayUtilities<ImplementedInterface>.EmptyCollection;
		private ReadOnlyCollection<ManagedType> genericArguments = ArrayUtilities<ManagedType>.EmptyCollection;

		/// <summary>
		/// Placeholder holding only a reference, with empty names and kind GQ. Its yd override
		/// throws InvalidOperationException, so a placeholder that is still present cannot be
		/// written.
		/// </summary>
		internal sealed class UnresolvedTypeReference : ManagedType
		{
			internal UnresolvedTypeReference(TypeReference reference) : base(reference, "", "", true, TypeKind.GQ) { }
			internal override void yd(System.IO.BinaryWriter writer) { throw new System.InvalidOperationException(); }

		}

		internal StdManagedType(TypeReference reference, string typeNamespace, string typeName, bool isDefined, TypeKind kind, ManagedModule module,
			TypeAttributes attributes, LayoutInfo layoutInfo, ManagedType baseType, ManagedType elementType, int size, ReadOnlyCollection<ManagedType> genericArguments) :
			base(reference, typeNamespace, typeName, isDefined, kind)
		{
			this.module = module;
			this.attributes = attributes;
			this.layoutInfo = layoutInfo;
			this.SetBaseType(baseType);
			this.elementType = elementType;
			this.size = size;
			this.genericArguments = genericArguments != null ? genericArguments : ArrayUtilities<ManagedType>.EmptyCollection;
		}

		internal StdManagedType(TableReader reader, MetadataContext context)
		{
			uint token = reader.E();
			string typeName = NameHelper.V(reader.W());
			string typeNamespace = NameHelper.V(reader.W());
			TypeReference declaringRef = new TypeReference(reader.E());
			// The reference read here becomes this type's base through SetBaseType, which also
			// registers this type with that base. If the reference's N() is nonzero but the lookup
			// fails, this is only logged and the base stays null.
			this.SetBaseType(context.T(declaringRef));

			if (declaringRef.N() != 0 && baseType == null) {
				log.j("Declaring type (" + declaringRef.ToString() + ") not found for class " + token);
			}

			uint moduleId = reader.E();

			this.module = (ManagedModule)context.B(moduleId);
			this.attributes = (TypeAttributes)reader.m();
			this.layoutInfo = (LayoutInfo)reader.m();

			TypeKind kind = (TypeKind)reader.r();

			TypeReference elementRef = new TypeReference(reader.E());

			// These four kinds are expected to carry an element type, but a missing one is only
			// logged, not rejected.
			switch (kind) {
				case TypeKind.r:
				case TypeKind.GG:
				case TypeKind.J:
				case TypeKind.s:

					// These have element_type values
					if (elementRef.N() == 0) {
						log.j("Expected element type (" + kind + ") for class " + token);
					}
					break;
				default:
					break;
			}

			elementType = context.T(elementRef);

			// The element type is looked up for every kind, but a failed lookup is logged only
			// when the reference differs from TypeReference.O.
			if (elementRef != TypeReference.O && elementType == null) {
				log.j("Element type (" + elementRef.ToString() + ") not found for class "
					+ typeNamespace + "."
					+ typeName
					+ "(" + token + ")");
			}

			this.size = reader.m();
			int argumentCount = reader.m();

			if (argumentCount > 0) {
				ManagedType[] arguments = new ManagedType[argumentCount];

				for (int i = 0; i < argumentCount; i++) {
					TypeReference argumentRef = new TypeReference(reader.E());
					ManagedType argument = context.T(argumentRef);

					// An argument that is not found stays in the array as null. ResolveReferences
					// does not fill null entries, and IsGenericInstance skips them.
					if (argument == null) {
						log.j("Generic argument type (" + argumentRef + ") not found for class " + token);
					}

					arguments[i] = argument;
				}

				genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
			}

			// The base part receives the token as a reference, the names, a defined flag that this
			// reader always sets to true, and the kind, only after the rest of the record has been
			// read.
			m(new TypeReference(token), typeNamespace, typeName, true, kind);
		}

		internal StdManagedType(BinaryDataReader reader, MetadataContext context, int version)
		{
			uint token = reader.Q();
			// Field order differs from the table reader here: the name is followed by a defined
			// flag, and only then the namespace.
			string typeName = NameHelper.V(reader.O());
			bool isDefined = reader.v();
			string typeNamespace = NameHelper.V(reader.O());
			TypeReference declaringRef = new TypeReference(reader.Q());
			this.SetBaseType(context.T(declaringRef));
			uint moduleId = reader.Q();

			this.module = (ManagedModule)context.B(moduleId);
			this.attributes = (TypeAttributes)reader.r();
			this.layoutInfo = (LayoutInfo)reader.r();

			TypeKind kind = (TypeKind)reader.x();

			TypeReference elementRef = new TypeReference(reader.Q());

			switch (kind) {
				case TypeKind.r:
				case TypeKind.GG:
				case TypeKind.J:
				case TypeKind.s:

					// These have element_type values
					if (elementRef == TypeReference.O) {
						log.j("Expected element type (" + kind + ") for class " + token);
					}
					break;
				default:
					break;
			}

			elementType = context.T(elementRef);

			if (elementRef != TypeReference.O && elementType == null) {
				log.j("Element type (" + elementRef.ToString() + ") not found for class "
					+ typeNamespace + "."
					+ typeName
					+ "(" + token + ")");
			}

			size = reader.r();
			int argumentCount = reader.r();

			if (argumentCount > 0) {
				ManagedType[] arguments = new ManagedType[argumentCount];

				for (int i = 0; i < argumentCount; i++) {
					TypeReference argumentRef = new TypeReference(reader.Q());
					ManagedType argument = context.T(argumentRef);

					if (argument == null) {
						log.j("Generic argument type (" + argumentRef + ") not found for class " + token);
					}

					arguments[i] = argument;
				}

				genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
			}

			// Records of version 1120 or later carry a custom attribute list and an interface
			// list, each preceded by its count; older records keep the empty defaults. A count of
			// 0 yields an empty collection, and a negative count makes the array allocation throw.
			if (version >= 1120) {
				int attributeCount = reader.r();
				CustomAttributeData[] attributeArray = new CustomAttributeData[attributeCount];

				for (int i = 0; i < attributeCount; i++) {
					attributeArray[i] = new CustomAttributeData(reader);
				}

				customAttributes = new ReadOnlyCollection<CustomAttributeData>(attributeArray);

				int interfaceCount = reader.r();
				ImplementedInterface[] interfaceArray = new ImplementedInterface[interfaceCount];

				for (int i = 0; i < interfaceCount; i++) {
					interfaceArray[i] = new ImplementedInterface(reader, context);
				}

				interfaceImpls = new ReadOnlyCollection<ImplementedInterface>(interfaceArray);
			}

			m(new TypeReference(token), typeNamespace, typeName, isDefined, kind);
		}

		internal void ResolveReferences(MetadataContext context)
		{
			// The replacement array is created only when the first placeholder is found, so a list
			// without placeholders keeps its current collection. Each placeholder is replaced by
			// an entry built from the context's lookup of its reference, keeping the original
			// entry's L and j values.
			if (interfaceImpls.Count > 0) {
				ImplementedInterface[] resolved = null;

				for (int i = 0; i < interfaceImpls.Count; i++) {
					ImplementedInterface impl = interfaceImpls[i];

					if (impl.n is StdManagedType.UnresolvedTypeReference) {
						if (resolved == null) {
							resolved = global::Definitions.Q.u<ImplementedInterface>(interfaceImpls);
						}

						resolved[i] = new ImplementedInterface(
							context.T(impl.n.Q), impl.L, impl.j);
					}
				}

				if (resolved != null) {
					interfaceImpls = new ReadOnlyCollection<ImplementedInterface>(resolved);
				}
			}

			if (genericArguments.Count > 0) {
				// Unlike interfaces, generic arguments are always rebuilt into a new collection
				// when any exist. Placeholders are swapped for lookups, and every other entry,
				// including null, is kept as it is.
				ManagedType[] arguments = new ManagedType[genericArguments.Count];

				for (int i = 0; i < arguments.Length; i++) {
					if (genericArguments[i] is StdManagedType.UnresolvedTypeReference) {
						TypeReference reference = ((StdManagedType.UnresolvedTypeReference)genericArguments[i]).Q;
						arguments[i] = context.T(reference);
					} else {
						arguments[i] = genericArguments[i];
					}
				}

				genericArguments = new ReadOnlyCollection<ManagedType>(arguments);
			}

			// L runs only after both passes have replaced their placeholders.
			L();
		}

		internal void CopyFrom(StdManagedType other)
		{
			T(other);

			module = other.module;
			layoutInfo = other.layoutInfo;
			elementType = other.elementType;
			size = other.size;
			attributes = other.attributes;

			// The base link moves rather than being shared. If other is registered under base B,
			// this call adds this instance to B's derived list and the next call removes other, so
			// B ends up listing this in place of other. If this already had B as its base, the
			// first call changes nothing.
			this.SetBaseType(other.baseType);
			other.SetBaseType(null);
			this.genericArguments = other.genericArguments;
		}

		private void AddDerivedType(StdManagedType type) { derivedTypes.Add(type); }
		private void RemoveDerivedType(StdManagedType type) { derivedTypes.Remove(type); }

		internal void SetCustomAttributes(IList<CustomAttributeData> attributeList)
		{
			// The list is wrapped, not copied, so later changes to it show through
			// CustomAttributes; the same holds for SetInterfaceImpls.
			customAttributes = new ReadOnlyCollection<CustomAttributeData>(attributeList);
		}

		internal void SetInterfaceImpls(IList<ImplementedInterface> interfaceList)
		{
			interfaceImpls = new ReadOnlyCollection<ImplementedInterface>(interfaceList);
		}

		public override AssemblyNameSource Assembly
		{
			get { return module != null ? module.H : null; }
		}

		public override ManagedModule Module { get { return module; } }

		/// <summary>
		/// Returns the attributes
		/// </summary>
		/// <value>The type attributes.</value>
		public override TypeAttributes Attributes {
			get { return attributes; }
		}

		[SpecialName]
		internal override LayoutInfo GetLayoutInfo() { return layoutInfo; }

		/// <summary>Returns type references for the generic arguments of this base.</summary>
		/// <value>
		/// A type references for each of the generic arguments, or empty array
		/// if this type is not generic.
		/// </value>
		public override ReadOnlyCollection<ManagedType> GenericArguments { get { return genericArguments; } }
		public ReadOnlyCollection<CustomAttributeData> CustomAttributes { get { return customAttributes; } }

		public ReadOnlyCollection<ImplementedInterface> InterfaceImpls { get { return interfaceImpls; } }

		/// <summary>Check if any generic argument (recursively) is generic.</summary>
		public override bool IsGenericInstance
		{
			get
			{
				// True when any non-null generic argument, or the element type, has v set or is
				// itself a generic instance. The check recurses, so a v flag nested several
				// argument levels down still makes this true.
				foreach (ManagedType argument in GenericArguments) {
					if (argument != null && (argument.v || argument.IsGenericInstance)) {
						return true;
					}
				}

				if (elementType != null) {
					if (elementType.v || elementType.IsGenericInstance) {
						return true;
					}
				}

				return false;
			}
		}

		public override bool HasElementType { get { return !(elementType == null); } }

		public override ManagedType GetElementType() { return elementType; }

		public override ManagedType BaseType { get { return baseType; } }

		#region Implementation

		[SpecialName]
		internal TypeList<StdManagedType> GetDerivedTypes() { return derivedTypes; }

		private void SetBaseType(ManagedType type)
		{
			// The reference check stops a repeated assignment of the same base from adding this
			// type to that base's derived list twice. The old base drops this type before the new
			// one gains it, and only StdManagedType bases keep such a list.
			if (!System.Object.ReferenceEquals(baseType, type)) {
				if (baseType is StdManagedType) {
					((StdManagedType)baseType).RemoveDerivedType(this);
				}

				baseType = type;

				if (baseType is StdManagedType) {
					((StdManagedType)baseType).AddDerivedType(this);
				}
			}
		}

		public override int Size { get { return size; } }
		#endregion
	}
}
