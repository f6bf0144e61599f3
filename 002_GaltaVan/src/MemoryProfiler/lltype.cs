/*
 * Describes a type by its identity, its element kind, the name data held in an lJl, and a set of
 * dependents. Most flags come from two members that subclasses override: Attributes for visibility
 * and nesting, and GetKindFlags for flag bits. The kind predicates test the kind given at
 * construction. A name change rebuilds the lJl as a whole instead of editing it. WriteType writes
 * a tag byte for lly or llw before the subclass definition. ObjectIdentity wraps a uint with value
 * equality and unsigned ordering.
 */
namespace MemoryProfiler {
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Reflection;

    public abstract class ManagedType {
        private ObjectIdentity id;
        private kZ kind;
        private lJl nameInfo;
        private Jh<llo> dependents = new Jh<llo>();
        
        internal abstract void WriteDefinition(BinaryWriter p0);
        
        internal ManagedType(ObjectIdentity c, string l, string r, bool y, kZ z) {
            Initialize(c, l, r, y, z);
        }
        
        /// <summary>
        /// Leaves every field unset until Initialize or CopyFrom runs.
        /// </summary>
        internal ManagedType() {
        }
        
        internal void Initialize(ObjectIdentity c, string l, string r, bool y, kZ z) {
            id = c;
            nameInfo = new lJl(this, l, r, y, null, z);
            kind = z;
        }
        
        /// <summary>
        /// Copies the id, kind and name data but not the dependents set, which stays this
        /// instance's own.
        /// </summary>
        internal void CopyFrom(ManagedType c) {
            id = c.id;
            kind = c.kind;
            nameInfo = c.nameInfo;
        }
        
        internal void SetNameSuffix(string c) {
            // Rebuilds the name data with the same values apart from the new suffix.
            nameInfo = new lJl(this, nameInfo.P, nameInfo.l, nameInfo.u, c, kind);
        }
        
        internal bool HasTypeArguments() {
            return nameInfo.u();
        }
        
        internal void ResetNameSuffix() {
            // Keeps the current suffix only when nameInfo.u() is true; otherwise the name data is
            // rebuilt with a null suffix.
            nameInfo = new lJl(this, nameInfo.P, nameInfo.l, nameInfo.u, nameInfo.u() ? nameInfo.M : null, kind);
        }
        
        /// Gets the unique ID of the ManagedType.
        public ObjectIdentity Id {
            get {
                return id;
            }
        }
        /// Gets the name of this type.
        public lJl NameInfo {
            get {
                return nameInfo;
            }
        }
        /// Gets the name this type declared in code.
        public string Name {
            get {
                return nameInfo.l;
            }
        }

        public string Suffix {
            get {
                return nameInfo.M;
            }
        }

        public virtual string Namespace {
            get {
                return nameInfo.P;
            }
        }
        /// Gets the fully qualified name of the type, which includes the full name of any parent types.
        /// This is the equivalent of the FullName or AssemblyQualifiedName properties in .Net.
        public string FullName {
            get {
                return nameInfo.q;
            }
        }
        /// Gets the Assembly containing this type, or null if unknown.
        public virtual ManagedAssemblyRef Assembly {
            get {
                return null;
            }
        }
        /// Gets the Module containg this type, or null if unknown.
        public virtual ManagedModule Module {
            get {
                return null;
            }
        }
        /// Gets the fully qualified name of the type, with assembly information included if unique.
        /// If the assembly for this type is known, the assembly information is appended to the end
        /// of the string in the same form as for an AssemblyQualifiedName in .Net.
        public string AssemblyQualifiedName {
            get {
                // A full name A.B with a known assembly gives A.B, then a comma and space, then
                // the assembly's full name; without an assembly it gives just A.B. The base
                // Assembly returns null, so only subclasses that override it get the suffix.
                ManagedAssemblyRef c = Assembly;
                if (c != null) {
                    return FullName + ", " + c.FullName;
                }
                return FullName;
            }
        }

        public virtual bool IsByRef {
            get {
                return false;
            }
        }

        public virtual bool IsPointer {
            get {
                return false;
            }
        }
        
        internal llo[] GetDependentArray() {
            return P.C(dependents);
        }
        
        internal Jh<llo> GetDependentSet() {
            return dependents;
        }
        
        internal void AddDependent(llo c) {
            // The Contains check keeps each dependent in the set at most once.
            if (!dependents.Contains(c)) {
                this.dependents.Add(c);
            }
        }

        public virtual ReadOnlyCollection<ManagedType> GenericArguments {
            get {
                return GaltaVan.Internal.Collections.ArrayUtilities<ManagedType>.EmptyCollection;
            }
        }
        
        /// <summary>
        /// Returns lls.k here. IsGenericType, IsMarkedSpecial, IsSerializableFlag and the masked
        /// category checks all read this, so a subclass changes them by overriding it.
        /// </summary>
        internal virtual lls GetKindFlags() {
            return lls.k;
        }

        public bool IsGenericType {
            get {
                return !((GetKindFlags() & lls.t) == 0);
            }
        }
        /// Gets the attributes (such as public/private) for this type.
        public virtual TypeAttributes Attributes {
            get {
                return TypeAttributes.NotPublic;
            }
        }
        /// Gets the type that this type is declared within. If GetContainingType is null, the type is not declared within another type.
        public virtual ManagedType DeclaringType {
            get {
                return null;
            }
        }

        public bool IsMarkedSpecial {
            get {
                return !((GetKindFlags() & lls.G) == 0);
            }
        }
        /// Returns true if this type is derived from type.
        public bool DerivesFrom(llo c) {
            // Walks the chain that starts at c itself and follows V until it reaches null. It
            // returns true when any link's u equals this type, and a match on c's own u counts.
            Guard.y(c, "type");
            llo l = c;
            do {
                if (l.u.Equals(this)) {
                    return true;
                }
                l = l.V;
            }
            while (l != null);
            return false;
        }
        /// Returns true if the visibility of this type is greater than or equal to public.
        public bool IsPublic {
            get {
                // Nested public, family and family-or-assembly types count as public only when
                // their declaring type is public, checked recursively outward. For example, a
                // NestedPublic type declared inside a NotPublic type gives false.
                switch (Attributes & TypeAttributes.VisibilityMask) {
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedFamANDAssem:
                        return false;
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedFamily:
                    case TypeAttributes.NestedFamORAssem:
                        if (DeclaringType != null && DeclaringType.IsPublic) {
                            return true;
                        }
                        return false;
                    case TypeAttributes.Public:
                        return true;
                    case TypeAttributes.NotPublic:
                        return false;
                    default:
                        throw new InvalidOperationException("Unexpected type attribute");
                }
            }
        }

        public bool IsInterface {
            get {
                // Interface is the only flag under ClassSemanticsMask, so a match on the whole
                // mask identifies an interface.
                return (Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.ClassSemanticsMask;
            }
        }
        /// Returns true if this type is a nested type.
        public bool IsNestedType {
            get {
                // Every Nested value under VisibilityMask is listed, so only Public and NotPublic
                // give false.
                switch (Attributes & TypeAttributes.VisibilityMask) {
                    case TypeAttributes.NestedPublic:
                    case TypeAttributes.NestedPrivate:
                    case TypeAttributes.NestedFamily:
                    case TypeAttributes.NestedAssembly:
                    case TypeAttributes.NestedFamANDAssem:
                    case TypeAttributes.NestedFamORAssem:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsSerializableFlag {
            get {
                return !((GetKindFlags() & lls.L) == 0);
            }
        }

        public bool IsArray {
            get {
                // Masks the flags with lls.a and compares the result with one category value, the
                // same pattern used by IsByReference, IsFunctionPointer and IsTypeVariable.
                return (GetKindFlags() & lls.a) == lls.p;
            }
        }

        public bool IsByReference {
            get {
                return (GetKindFlags() & lls.a) == lls.N;
            }
        }

        public bool IsFunctionPointer {
            get {
                return (GetKindFlags() & lls.a) == lls.S;
            }
        }
        /// Gets the kind of type.
        public kZ ElementKind {
            get {
                return kind;
            }
        }

        public bool IsSimpleKind {
            get {
                return kind == kZ.B || kind == kZ.nY;
            }
        }

        public bool IsCorePrimitive {
            get {
                return kind == kZ.a;
            }
        }

        public bool IsObjectType {
            get {
                return kind == kZ.W;
            }
        }

        public bool IsBoxedKind {
            get {
                return IsFixedSizeKind(kind);
            }
        }

        public bool IsNumericKind {
            get {
                // Lists the same fifteen kinds as IsPrimitiveKind, except that O is listed here
                // and T is not.
                switch (kind) {
                    case kZ.c:
                    case kZ.i:
                    case kZ.J:
                    case kZ.r:
                    case kZ.g:
                    case kZ.M:
                    case kZ.h:
                    case kZ.X:
                    case kZ.p:
                    case kZ.k:
                    case kZ.q:
                    case kZ.u:
                    case kZ.O:
                    case kZ.d:
                    case kZ.F:
                        return true;
                    default:
                        return false;
                }
            }
        }
        
        /// <summary>
        /// Used by IsBoxedKind. It includes B and nY, so every type for which IsSimpleKind is true
        /// also has IsBoxedKind true.
        /// </summary>
        internal static bool IsFixedSizeKind(kZ c) {
            kZ l = c;
            switch (l) {
                case kZ.T:
                case kZ.s:
                case kZ.B:
                case kZ.z:
                case kZ.nY:
                    return true;
                default:
                    return false;
            }
        }

        public virtual bool HasElementType {
            get {
                return false;
            }
        }
        /// Returns the element type of this type.
        public virtual ManagedType GetElementType() {
            return null;
        }
        
        public virtual int GenericArity {
            get {
                return 0;
            }
        }
        
        public static bool IsPrimitiveKind(kZ c) {
            kZ l = c;
            switch (l) {
                case kZ.c:
                case kZ.i:
                case kZ.J:
                case kZ.r:
                case kZ.g:
                case kZ.M:
                case kZ.h:
                case kZ.X:
                case kZ.p:
                case kZ.k:
                case kZ.q:
                case kZ.u:
                case kZ.T:
                case kZ.d:
                case kZ.F:
                    return true;
                case kZ.a:
                case kZ.O:
                case kZ.s:
                case kZ.V:
                case kZ.B:
                case kZ.E:
                default:
                    return false;
            }
        }
        /// Returns true if the type is a primitive (known) type.
        public bool IsPrimitive {
            get {
                return IsPrimitiveKind(kind);
            }
        }

        public bool IsTypeVariable {
            get {
                return (GetKindFlags() & lls.a) == lls.I;
            }
        }
        /// Returns a string representation of the value of this instance.
        public override string ToString() {
            // Uses FullName, so the assembly part of AssemblyQualifiedName is left out.
            return FullName;
        }
        
        public string FormatName(cy c, lJV l) {
            return nameInfo.o(c, l);
        }
        
        internal void WriteType(BinaryWriter c) {
            // A tag byte of 1 for lly or 0 for llw comes before the definition. Any other subclass
            // throws before anything is written.
            if (this is lly) {
                c.Write((byte)1);
            } else if (this is llw) {
                c.Write((byte)0);
            } else {
                throw new InvalidOperationException("Unexpected ManagedType class.");
            }
            WriteDefinition(c);
        }
    }

    /// <summary>
    /// Equality and hashing use the raw uint. GetHashCode reinterprets it as an int, so ids with
    /// the high bit set hash to negative numbers.
    /// </summary>
    public struct ObjectIdentity : IEquatable<ObjectIdentity> , IComparable<ObjectIdentity> {
        private const uint HighBit = 2147483648u;
        private uint value;
        
        internal ObjectIdentity(uint a) {
            value = a;
        }
        
        internal uint GetValue() {
            return value;
        }
        
        public static bool operator == (ObjectIdentity a, ObjectIdentity c) {
            return a.value == c.value;
        }
        
        public static bool operator != (ObjectIdentity a, ObjectIdentity c) {
            return !(a.value == c.value);
        }
        
        public override bool Equals(object a) {
            return ((a is ObjectIdentity) && ((ObjectIdentity) a).value == value);
        }
        
        public override int GetHashCode() {
            return ((int) value);
        }
        
        public bool Equals(ObjectIdentity a) {
            return value == a.value;
        }

        internal static readonly ObjectIdentity Empty;
        
        /// <summary>
        /// Sets the top bit and leaves the rest unchanged, so 5 becomes 2147483653, and applying it
        /// twice gives the same value.
        /// </summary>
        internal ObjectIdentity WithHighBit() {
            return new ObjectIdentity(value | HighBit);
        }
        
        /// <summary>
        /// The comparison is unsigned, so ids with the high bit set sort after every id without it.
        /// </summary>
        public int CompareTo(ObjectIdentity a) {
            return value.CompareTo(a.value);
        }
    }
}
