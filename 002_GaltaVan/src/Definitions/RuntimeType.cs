/*
 * Models a runtime type that ties a type definition, layout and kind info to its base, declaring
 * and generic-argument types. It loads these links from a binary record through a MetadataContext
 * and writes them back in the same order. Generic arguments the context cannot supply yet are held
 * as token-only placeholders, which ResolveGenericArguments later replaces and CopyFrom can fill
 * in place. Instance fields are loaded by calling AllocateFields once and then AddField once per
 * slot, and GetFields refuses to run until every slot is filled. Most descriptive properties
 * forward to the attached ManagedType.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using GaltaVan.Internal.Collections;
namespace Definitions
{
	public partial class RuntimeType
	{
		private static readonly Logger log = LogManager.T("GaltaVan.Metadata.Managed.RuntimeType");
		private ManagedType managedType;
		private TypeLayout layout;
		private TypeKindInfo kindInfo;
		private TypeToken token;
		private RuntimeType baseType;
		private ManagedField[] fields;
		private List<ManagedField> staticFields;
		private ManagedMethod[] methods;
		private ManagedMethod[] virtualMethods;
		private int fieldCount;
		private ReadOnlyCollection<RuntimeType> genericArguments;
		private RuntimeType declaringType;

		/// <summary>
		/// Token-only placeholder. Layout stays null, so IsUnresolved is true, and the managed type
		/// is null, so the properties that forward to it cannot be used until CopyFrom fills this
		/// instance.
		/// </summary>
		internal RuntimeType(TypeToken token)
		{
			this.token = token;
		}

		internal RuntimeType(TypeToken token, ManagedType managedType, TypeLayout layout, TypeKindInfo kindInfo, RuntimeType baseType, RuntimeType declaringType, ReadOnlyCollection<RuntimeType> genericArguments)
		{
			this.token = token;
			this.managedType = managedType;
			this.layout = layout;
			this.kindInfo = kindInfo;
			this.baseType = baseType;
			this.declaringType = declaringType;
			// A null or empty list is replaced by the shared empty collection, so instances built
			// here always have a non-null GenericArguments.
			this.genericArguments = genericArguments != null && genericArguments.Count > 0 ? genericArguments : ArrayUtilities<RuntimeType>.EmptyCollection;
		}

		internal RuntimeType(BinaryDataReader reader, MetadataContext context)
		{
			// The six leading values are read in the order Write emits them: token, type
			// reference, layout id, kind info id, base token and declaring token.
			token = new TypeToken(reader.Q());

			TypeReference typeRef = new TypeReference(reader.Q());
			uint layoutId = reader.Q();
			uint kindInfoId = reader.Q();
			TypeToken baseToken = new TypeToken(reader.Q());
			TypeToken declaringToken = new TypeToken(reader.Q());

			// A non-null result that is not a StdManagedType makes this cast throw
			// InvalidCastException.
			managedType = (StdManagedType)context.T(typeRef);
			layout = context.f(layoutId);
			kindInfo = context.J(kindInfoId);
			baseType = context.E(baseToken);
			declaringType = context.E(declaringToken);

			int count = reader.r();

			if (count > 0) {
				RuntimeType[] arguments = new RuntimeType[count];

				for (int i = 0; i < arguments.Length; i++) {
					TypeToken argumentToken = new TypeToken(reader.Q());
					RuntimeType argument = context.E(argumentToken);

					// An argument the context cannot supply yet becomes a token-only placeholder
					// for ResolveGenericArguments to swap out. The TypeToken.s sentinel is stored
					// as null instead, and Write turns that null back into TypeToken.s.
					if (argument == null && argumentToken != TypeToken.s) {
						// Dummy, do "lazy" init
						argument = new RuntimeType(argumentToken);
					}

					arguments[i] = argument;
				}

				genericArguments = new ReadOnlyCollection<RuntimeType>(arguments);
			} else {
				genericArguments = ArrayUtilities<RuntimeType>.EmptyCollection;
			}
		}

		internal void Write(BinaryWriter writer)
		{
			writer.Write(token.R());
			writer.Write(managedType.Q.N());
			writer.Write(layout.L());
			// A missing kind info, base type or declaring type is written as 0.
			writer.Write(kindInfo != null ? (uint)kindInfo.J() : 0u);
			writer.Write(baseType != null ? (uint)baseType.GetToken().R() : 0u);
			writer.Write(declaringType != null ? (uint)declaringType.GetToken().R() : 0u);

			writer.Write(genericArguments.Count);

			for (int i = 0; i < genericArguments.Count; i++) {
				if (genericArguments[i] != null) {
					writer.Write(genericArguments[i].GetToken().R());
				} else {
					writer.Write(TypeToken.s.R());
				}
			}
		}

		/// <summary>
		/// Fields and methods are taken only when the source has allocated fields, so copying from
		/// a placeholder keeps any members already attached here.
		/// </summary>
		internal void CopyFrom(RuntimeType other)
		{
			// The token is not copied, so this instance keeps its own identity while taking over
			// the other's links. The generic argument collection ends up shared between the two,
			// not duplicated.
			managedType = other.managedType;
			kindInfo = other.kindInfo;
			layout = other.layout;
			baseType = other.baseType;
			declaringType = other.declaringType;

			if (other.fields != null) {
				fields = other.fields;
				methods = other.methods;
				virtualMethods = other.virtualMethods;
				fieldCount = other.fieldCount;
			}

			genericArguments = other.genericArguments;
		}

		[SpecialName]
		internal TypeToken GetToken() { return token; }

		[SpecialName]
		internal bool IsUnresolved() { return layout == null; }

		public ManagedType Definition { get { return managedType; } }

		public TypeLayout Layout {
			get { return layout; }
		}

		public TypeKindInfo KindInfo { get { return kindInfo; } }

		/// <summary>Base class.</summary>
		/// <value>The base class, or null if not set.</value>
		public RuntimeType BaseType { get { return baseType; } }

		/// <summary>Generic argument types, or empty, if not generic.</summary>
		/// <value>The list of generic arguments or empty.</value>
		public ReadOnlyCollection<RuntimeType> GenericArguments {
			get { return genericArguments; }
		}

		public RuntimeType DeclaringType { get { return declaringType; } }

		/// <summary>Determines if this type is a subclass of the specified type.</summary>
		/// <remarks>If type is an Interface, a class whose base class does not specifically
		/// declare that it implements type reports a return value of false, even if
		/// instances of this type do implement the Interface.</remarks>
		/// <param name="type">Type to compare with _this.</param>
		/// <returns>True if this Class is, or is derived from, type.</returns>
		public bool DerivesFrom(RuntimeType type)
		{
			Guard.n(type, "type");

			// The walk starts at baseType, so the type itself is not counted. With the chain C ->
			// B -> A, C.DerivesFrom(B) and C.DerivesFrom(A) are true, but C.DerivesFrom(C) is
			// false.
			for (RuntimeType current = baseType; current != null; current = current.baseType) {
				if (type.Equals(current)) {
					return true;
				}
			}

			return false;
		}

		/// <summary>Determines if instances of this type could be assigned to a variable of the
		/// specified type.</summary>
		/// <param name="type">Type to compare to this Class.</param>
		/// <returns>True if this Class is the same as, or is a superclass of, type.</returns>
		public bool IsBaseOf(RuntimeType type)
		{
			Guard.n(type, "type");

			RuntimeType current = type;

			// Unlike DerivesFrom, this check starts at type itself, so A.IsBaseOf(A) is true. With
			// the chain C -> B -> A, A.IsBaseOf(C) is true and C.IsBaseOf(A) is false.
			do {
				if (current.Equals(this)) {
					return true;
				}

				current = current.baseType;
			} while (current != null);

			return false;
		}

		internal void AllocateFields(int count) { fields = new ManagedField[count]; }
		/// <summary>
		/// Must follow AllocateFields, and returns true on the call that fills the last slot. After
		/// AllocateFields(3), the third call returns true and a fourth would overrun the array.
		/// </summary>
		internal bool AddField(ManagedField field) { fields[fieldCount++] = field; return fieldCount == fields.Length; }

		internal void AddStaticField(ManagedField field)
		{
			if (staticFields == null) {
				staticFields = new List<ManagedField>();
			}

			staticFields.Add(field);
		}

		/// <summary>Returns true if any fields matching the search criteria are present.</summary>
		public bool HasMembers(BindingFlags flags)
		{
			// Unless DeclaredOnly is set, a match anywhere up the base chain counts first.
			// Instance fields count by array length, so slots that are allocated but not yet
			// filled still report members.
			if ((flags & BindingFlags.DeclaredOnly) == 0 // This flag is inverted
				&& baseType != null
				&& baseType.HasMembers(flags)) {
				return true;
			}

			if ((flags & BindingFlags.Static) != 0 // Has Static flag
				&& staticFields != null
				&& staticFields.Count > 0) {
				return true;
			}

			if ((flags & BindingFlags.Instance) != 0 // Has instance flag
				&& fields != null
				&& fields.Length > 0) {
				return true;
			}

			return false;
		}

		public ManagedMethod[] GetMethods()
		{
			this.J();
			// A shallow copy is returned so callers cannot replace entries in this type's own
			// array; a null methods array is returned as null.
			return methods != null ? (ManagedMethod[])methods.Clone() : null;
		}

		[SpecialName]
		internal int? GetMethodCount()
		{
			this.J();

			// The count covers the whole base chain, so a base with 2 methods and this type with 3
			// gives 5. It stays null if this type or any ancestor has a null methods array.
			int? count = null;

			if (methods != null) {
				if (baseType != null) {
					count = baseType.GetMethodCount();

					if (count != null) {
						count += methods.Length;
					}
				} else {
					count = methods.Length;
				}
			}

			return count;
		}

		public ManagedMethod[] GetVirtualMethods()
		{
			this.mm();
			return virtualMethods != null ? (ManagedMethod[])virtualMethods.Clone() : null;
		}

		[SpecialName]
		internal int? GetVirtualMethodCount()
		{
			this.mm();

			// Same accumulation as GetMethodCount but over virtual methods, so one ancestor with a
			// null array makes the whole total null.
			int? count = null;

			if (virtualMethods != null) {
				if (baseType != null) {
					count = baseType.GetVirtualMethodCount();

					if (count != null) {
						count += virtualMethods.Length;
					}
				} else {
					count = virtualMethods.Length;
				}
			}

			return count;
		}

		private BindResult Bind(int index, RuntimeType type, LookupContext context)
		{
			return m(index, type, context, true);
		}

		public ManagedField[] GetFields(BindingFlags flags)
		{
			// Throws while AddField has not yet filled every allocated slot, both here and in each
			// base type the recursion reaches.
			EnsureFieldsInitialized();

			List<ManagedField> result = new List<ManagedField>();

			// Results come out in this order: base-type fields first, then this type's static
			// fields, then its instance fields.
			if ((flags & BindingFlags.DeclaredOnly) == 0 && baseType != null) {
				result.AddRange(baseType.GetFields(flags));
			}

			if ((flags & BindingFlags.Static) != 0 && staticFields != null) {
				result.AddRange(staticFields);
			}

			if ((flags & BindingFlags.Instance) != 0 && fields != null) {
				result.AddRange(fields);
			}

			return result.ToArray();
		}

		internal ManagedField[] GetFieldArray() { return fields; }

		public ManagedField FindField(string name, BindingFlags flags)
		{
			return T(name, flags, false);
		}

		public ManagedField GetField(string name)
		{
			return FindField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
		}

		private static bool NameEquals(string name, string other, BindingFlags flags)
		{
			if ((flags & BindingFlags.IgnoreCase) != 0) {
				return name.Equals(other, StringComparison.InvariantCultureIgnoreCase);
			} else {
				return name.Equals(other, StringComparison.InvariantCulture);
			}
		}

		private void EnsureFieldsInitialized()
		{
			// A null array, meaning AllocateFields was never called, passes this check; only a
			// partly filled array throws.
			if (fields != null && fieldCount < fields.Length)
				throw new InvalidOperationException("Type fields are not correctly initialized.");
		}

		/// <summary>
		/// This and the following forwarding accessors need an instance that has a managed type,
		/// not a token-only placeholder.
		/// </summary>
		public string FullName { get { return managedType.T; } }

		public string Namespace { get; }

		public AssemblyNameSource Assembly { get { return managedType.Assembly; } }

		public TypeKind Kind { get { return managedType.e; } }

		public bool IsExported { get { return managedType.O; } }

		public bool IsGeneric { get { return managedType.m; } }

		public bool IsByRef { get { return managedType.I; } }

		public bool IsInterface { get { return managedType.u; } }

		public int Size { get { return managedType.Size; } }

		public bool IsNested { get { return managedType.p; } }

		public bool IsHidden { get { return managedType.X; } }

		public bool HasGenericArgs { get { return managedType.h; } }

		public LayoutInfo LayoutInfo { get { return managedType.GetLayoutInfo(); } }

		public bool IsValueType { get { return managedType.q; } }

		public string GetDisplayName(OutputLanguage language) { return managedType.h(language); }

		internal void ResolveGenericArguments(MetadataContext context)
		{
			// Only placeholders, meaning entries with no layout, are looked up again by token.
			// Resolved entries are kept, and null entries stay null. A lookup that still finds
			// nothing leaves its slot null. A new collection replaces the old one rather than
			// editing it.
			if (genericArguments.Count > 0) {
				RuntimeType[] resolved = new RuntimeType[genericArguments.Count];

				for (int i = 0; i < resolved.Length; i++) {
					if (genericArguments[i] != null) {
						if (genericArguments[i].IsUnresolved()) {
							resolved[i] = context.E(genericArguments[i].GetToken());
						} else {
							resolved[i] = genericArguments[i];
						}
					}
				}

				genericArguments = new ReadOnlyCollection<RuntimeType>(resolved);
			}
		}

		public override string ToString() { return managedType.ToString(); }

		public string FormatTypeName(OutputLanguage language, ProtectionFlags flags) { return managedType.L(language, flags); }
	}
}
