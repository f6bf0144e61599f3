/*
 * Holds the metadata of one runtime type: its definition, name, location, base type, nesting type,
 * interfaces, and its instance and static members. An instance comes from one of three
 * constructors: one with only an id, which makes a forward reference, one with all parts given, or
 * one that reads ids from a reader and maps them to objects through the resolver. A forward
 * reference is filled in later by T, and interface placeholders are swapped for resolved types by
 * X(resolver). Instance members must be sized with i and filled through J before Q(BindingFlags)
 * is called. Flat field and property paths are built lazily, recurse into member types, and are
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace g
{
    using GaltaVan;
    using GaltaVan.Internal.Collections;

    /// <summary>
    /// Represents a runtime type. 
    /// </summary>
    public partial class giN
    {
        private static readonly gZ Log = ii.K("GaltaVan.Metadata.Managed.RuntimeType");

        /// <summary>
        /// Identity of the type in the metadata file; T keeps it when copying another instance's
        /// data in.
        /// </summary>
        private gic id;

        private gig definition;
        private PE typeName;
        private Pw location;
        private giN baseType;
        /// <summary>
        /// Fixed-size array allocated by i and filled one slot at a time through J;
        /// instanceMemberCount below counts the filled slots.
        /// </summary>
        private wD [] instanceMembers;
        /// <summary>
        /// Created on the first AddStaticMember call, so it stays null for types with no static
        /// members.
        /// </summary>
        private List<wD> staticMembers;
        /// <summary>
        /// Lazily built caches of member paths; they stay null until first built.
        /// </summary>
        private giH [] flatFields;
        private giH [] flatProperties;

        private int instanceMemberCount;
        private ReadOnlyCollection<giN> interfaces;
        private giN nestingType;

        /// <summary>
        /// Forward reference: only the id is set, so typeName is null and P() reports true until T
        /// copies a full type in.
        /// </summary>
        internal giN(gic id)
        {
            this.id = id;
        }

        internal giN(gic id, gig definition, PE typeName, Pw location, giN baseType, giN nestingType, ReadOnlyCollection<giN> interfaces) 
        {
            this.id = id;
            this.definition = definition;
            this.typeName = typeName;
            this.location = location;
            this.baseType = baseType; 
            this.nestingType = nestingType;
            // A null or empty interface list is replaced by the shared empty collection, so this
            // constructor never leaves Interfaces null.
            this.interfaces = (interfaces != null && interfaces.Count > 0) ? interfaces : ArrayUtilities<giN>.EmptyCollection;
        }

        /// <summary>
        /// The reader is consumed in a fixed order: type id, definition id, name id, location id,
        /// base type id and nesting type id, then an interface count and that many interface ids.
        /// </summary>
        internal giN(cK reader, SN resolver)
        {
            this.id = new gic(reader.D());
            gii definitionId = new gii(reader.D());
            uint nameId = reader.D();
            uint locationId = reader.D();
            gic baseTypeId = new gic(reader.D());
            gic nestingTypeId = new gic(reader.D());
            // The resolved definition is cast to gia, so a definition of any other type throws
            // InvalidCastException here.
            this.definition = (gia) resolver.L(definitionId);
            this.typeName = resolver.X(nameId);
            this.location = resolver.y(locationId);
            this.baseType = resolver.J(baseTypeId);
            this.nestingType = resolver.J(nestingTypeId);
            // A count of zero or less reads no interface ids and gives the shared empty
            // collection.
            int count = reader.M();
            if (count > 0)
            {
                var l = new giN[count];
                for (int i = 0; i < l.Length; ++i)
                {
                    var tid = new gic(reader.D());
                    var t = resolver.J(tid);
                    // An interface id the resolver cannot map yet becomes a forward-reference
                    // placeholder holding only that id, for X(resolver) to swap later; an
                    // unresolved id equal to gic.x leaves the slot null.
                    if (t == null && tid != gic.x)
                        t = new giN(tid);
                    l[i] = t;
                }

                this.interfaces = new ReadOnlyCollection<giN>(l);
            }
            else
                this.interfaces = ArrayUtilities<giN>.EmptyCollection;
        }

        /// <summary>
        /// Reassigns this instance. Internal use only.
        /// </summary>
        internal void T(giN t)
        {
            // Data is copied into this instance so that references already pointing at it see the
            // full type. The id is kept. Member data is taken only if the
            // source has any.
            this.definition = t.definition;
            this.nestingType = t.nestingType;
            this.location = t.location;
            this.typeName = t.typeName;
            this.baseType = t.baseType;
            // The member array, both flat caches and the fill count are taken together so they
            // stay consistent with one another.
            if (t.instanceMembers != null)
            {
                this.instanceMembers = t.instanceMembers;
                this.flatFields = t.flatFields;
                this.flatProperties = t.flatProperties;
                this.instanceMemberCount = t.instanceMemberCount;
            }
            this.interfaces = t.interfaces;
        }

        /// <summary>
        /// Gets the ID of the type in metadata file.
        /// </summary>
        internal gic GetId() { return this.id; }

        /// <summary>
        /// Returns true if this type is a forward reference instance.
        /// </summary>
        internal bool P() { return this.typeName == null; }

        public gig B { get { return this.definition; } }

        public PE TypeName { get { return this.typeName; } }

        public Pw q { get { return this.location; } }

        /// <summary>
        /// Gets the base type or null reference.
        /// </summary>
        public giN BaseType { get { return this.baseType; } }

        /// <summary>
        /// Gets the list of interfaces implemented by this.
        /// </summary>
        public ReadOnlyCollection<giN> Interfaces { get { return this.interfaces; } }

        /// <summary>
        /// Gets the nesting type or null reference.
        /// </summary>
        public giN NestingType { get { return this.nestingType; } }

        /// <summary>
        /// Determines whether this type derives from specified.
        /// </summary>
        public bool b(giN a)
        {
            global::g.Q.s(a, "type");

            // The walk starts at the base type, so a type does not derive from itself: for C : B :
            // A, C.b(A) is true and C.b(C) is false.
            for (var next = this.baseType; next != null; next = next.baseType)
            {
                if (a.Equals(next))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether specified type or one of its base types equals this.
        /// </summary>
        public bool V(giN baseType)
        {
            global::g.Q.s(baseType, "type");

            // The reverse test starts at the argument itself, so A.V(A) is true, and A.V(C) is
            // true when C derives from A.
            for (var next = baseType; next != null; next = next.baseType)
            {
                if (next.Equals(this))
                    return true;
            }

            return false;
        }

        internal void i(int gw)
        {
            // Must be called before J with the number of instance members; the fill count is not
            // reset here.
            this.instanceMembers = new wD[gw];
        }

        internal bool J(wD field)
        {
            // Stores the member in the next free slot and returns true once the last slot is
            // filled; calling J more than gw times throws IndexOutOfRangeException.
            this.instanceMembers[this.instanceMemberCount++] = field;
            return this.instanceMemberCount == this.instanceMembers.Length;
        }

        internal void AddStaticMember(wD method)
        {
            if (this.staticMembers == null)
                this.staticMembers = new List<wD>();

            this.staticMembers.Add(method);
        }

        /// <summary>
        /// Checks whether this type contains any metadata that match specified binding flags
        /// </summary>
        public bool O(System.Reflection.BindingFlags t)
        {
            // Without DeclaredOnly the base chain is checked first, recursively, so a match at any
            // level returns true.
            if ((t & System.Reflection.BindingFlags.DeclaredOnly) == 0 &&
                this.baseType != null && baseType.O(t))
                return true;

            if ((t & System.Reflection.BindingFlags.Static) != 0 &&
                this.staticMembers != null && this.staticMembers.Count > 0)
                return true;

            // An allocated instance array counts as content even when J has not filled it yet,
            // since Length is tested rather than the fill count.
            if ((t & System.Reflection.BindingFlags.Instance) != 0 &&
                this.instanceMembers != null && this.instanceMembers.Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Gets the flat list of all fields.
        /// </summary>
        public giH[] X()
        {
            this.BuildFlatFields();

            // A shallow copy is returned so callers cannot change the cached array; the result is
            // null when no instance array was ever allocated.
            return this.flatFields != null ? (giH[])this.flatFields.Clone() : null;
        }

        private void BuildFlatFields()
        {
            // Built only once; while instanceMembers is null the cache stays null and later calls
            // try again.
            if (this.flatFields == null && this.instanceMembers != null)
            {
                var l = new List<giH>();
                foreach (var f in this.instanceMembers)
                {
                    // A member of kind wi.P with a type f.j gets one path per flat field of that
                    // type, prefixed by the member: if a's type has flat fields x and y, this adds
                    // a.x and a.y; an empty nested list adds nothing for a.
                    if (f.c == wi.P)
                    {
                        giH[] fs = null;

                        if (f.j != null)
                            fs = f.j.X();

                        if (fs != null)
                        {
                            foreach (var fe in fs)
                                l.Add(new giH(f, fe));
                        }
                        else
                            l.Add(new giH(f, null));
                    }
                    else
                        l.Add(new giH(f, null));
                }

                this.flatFields = l.ToArray();
            }
        }

        /// <summary>
        /// Count of all fields, including those of the base types.
        /// </summary>
        internal int? Q()
        {
            // Adds the counts up the base chain: with 2 flat fields in the base and 3 here the
            // result is 5; it is null if this type or any base has no instance array.
            this.BuildFlatFields();
            if (this.flatFields != null)
            {
                if (this.baseType != null)
                {
                    int? id = this.baseType.Q();
                    if (id != null)
                        return id + this.flatFields.Length;
                    else
                        return null;
                }
                else
                    return this.flatFields.Length;
            }

            return null;
        }

        /// <summary>
        /// Gets the flat list of properties.
        /// </summary>
        public giH[] T()
        {
            this.BuildFlatProperties();

            return this.flatProperties != null ? (giH[])this.flatProperties.Clone() : null;
        }

        private void BuildFlatProperties()
        {
            if (this.flatProperties == null && this.instanceMembers != null)
            {
                var l = new List<giH>();
                foreach (var f in this.instanceMembers)
                {
                    // Kind wi.P recurses as for fields, but a member whose type is null adds
                    // nothing; other members are added only when gig.X accepts their kind.
                    if (f.c == wi.P)
                    {
                        if (f.j != null)
                        {
                            var chl = f.j.T();

                            // Nested properties that are not resolved yet leave the list unbuilt
                            if (chl == null)
                                return;

                            // An empty nested property list adds no path for this member.
                            if (chl.Length > 0)
                            {
                                foreach (var chlf in chl)
                                    l.Add(new giH(f, chlf));
                            }
                        }
                    }
                    else if (gig.X(f.c))
                    {
                        l.Add(new giH(f, null));
                    }
                }

                // Only reached when every nested list resolved; an early return above leaves the
                // cache null so a later call rebuilds it.
                this.flatProperties = l.ToArray();
            }
        }

        /// <summary>
        /// Count of all properties.
        /// </summary>
        internal int? IP()
        {
            // Summed up the base chain like Q(); a null anywhere, including an unbuilt nested
            // property list, makes the whole count null.
            this.BuildFlatProperties();
            if (this.flatProperties != null)
            {
                if (this.baseType != null)
                {
                    int? id = this.baseType.IP();
                    if (id != null)
                        return id + this.flatProperties.Length;
                    else
                        return null;
                }
                else
                    return this.flatProperties.Length;
            }

            return null;
        }

        private wS FindMember(int index, giN type, Kv kind)
        {
            return this.s(index, type, kind, true);
        }

        public wD[] Q(System.Reflection.BindingFlags zt)
        {
            // Throws if the instance array was allocated but J has not yet filled every slot.
            this.CheckInstanceMembers();

            var l = new List<wD>();
            // The result lists base type members first (recursively), then static members, then
            // instance members.
            if ((zt & System.Reflection.BindingFlags.DeclaredOnly) == 0 &&
                this.baseType != null)
            {
                l.AddRange(this.baseType.Q(zt));
            }
            if ((zt & System.Reflection.BindingFlags.Static) != 0 &&
                this.staticMembers != null)
            {
                l.AddRange(this.staticMembers);
            }
            if ((zt & System.Reflection.BindingFlags.Instance) != 0 &&
                this.instanceMembers != null)
            {
                l.AddRange(this.instanceMembers);
            }

            return l.ToArray();
        }

        public wD S(string name, System.Reflection.BindingFlags flags)
        {
            return this.T(name, flags, false);
        }

        /// <summary>
        /// Searches the metadata item by name using public instance and static binding flags.
        /// </summary>
        /// <param name="name">The item name to look for.</param>
        /// <returns>Reference to the item or null reference if not found.</returns>
        public wD L(string name)
        {
            return this.S(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        }

        private static bool NamesMatch(string first, string second, System.Reflection.BindingFlags flags)
        {
            if ((flags & System.Reflection.BindingFlags.IgnoreCase) != 0)
                return first.Equals(second, StringComparison.InvariantCultureIgnoreCase);
            else
                return first.Equals(second, StringComparison.InvariantCulture);
        }

        private void CheckInstanceMembers()
        {
            if (this.instanceMembers != null)
            {
                if (this.instanceMemberCount < this.instanceMembers.Length)
                    throw new InvalidOperationException("Type fields are not correctly initialized.");
            }
        }

        /// <summary>
        /// These properties read the definition, so on a forward reference whose definition is
        /// still null they throw NullReferenceException.
        /// </summary>
        public giP N { get { return this.definition.n; } }

        public string F { get { return this.definition.C; } }

        public string D { get { return this.definition.B; } }

        public ggE AssemblyManifest { get { return this.definition.x; } } 

        public bool x { get { return this.definition.a; } }

        public bool w { get { return this.definition.t; } }

        public bool E { get { return this.definition.g; } }

        public int g { get { return this.definition.e; } }

        public bool Y { get { return this.definition.b; } }

        public bool U { get { return this.definition.Q; } }

        public gil j { get { return this.definition.nv(); } }

        /// <summary>
        /// Indicates whether the represented type is a close-constructed instance of a generic type.
        /// </summary>
        public bool d { get { return false; } }

        /// <summary>
        /// Converts the metadata to string with specified naming.
        /// </summary>
        public string r(ZN naming)
        {
            return this.definition.f(naming);
        }

        internal void X(SN resolver)
        {
            // Builds a new array in which resolved interfaces are kept and placeholders are
            // replaced by whatever resolver.J returns for their id; null entries stay null.
            if (this.interfaces.Count > 0)
            {
                var nsf = new giN[this.interfaces.Count];
                for (int i = 0; i < nsf.Length; i++)
                {
                    if (this.interfaces[i] != null)
                    {
                        if (this.interfaces[i].P())
                            nsf[i] = resolver.J(this.interfaces[i].GetId());
                        else
                            nsf[i] = this.interfaces[i];
                    }
                }

                // A new read-only collection replaces the old one, since the existing one cannot
                // be changed in place.
                this.interfaces = new ReadOnlyCollection<giN>(nsf);
            }
        }

        /// <summary>
        /// Stringizes this.
        /// </summary>
        public override string ToString()
        {
            // Delegates to the definition, so it has the same null behavior as the properties
            // above.
            return this.definition.ToString();
        }

        /// <summary>
        /// Converts the metadata to string.
        /// </summary>
        public string P(ZN naming, giR options)
        {
            return this.definition.L(naming, options);
        }
    }
}
