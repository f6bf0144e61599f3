/*
 * Describes a managed type by namespace, name, kind, module, attributes, report flags, declaring
 * type, element type, rank and generic arguments. It is built either from explicit values or by
 * reading one record from a kv or kA stream. The reading constructors resolve every id they read
 * through the Am metadata lookups, so referenced types must already be known to it; an unresolved
 * declaring, element or argument type is logged and left as null rather than stopping the read.
 * Both reading constructors hand id, namespace, name, validity and kind to e only after all their
 * reads, and HasUnresolvedDependencies later reports the null gaps recursively.
 */
using System;
using System.Reflection;
using System.Collections.ObjectModel;
namespace Graph;
public class ManagedType : doj {
    private static dW log = dr.U("GaltaVan.Metadata.Managed.StdManagedType");
    private doe module;
    private TypeAttributes attributes;
    private ReportFlags reportFlags;
    private doj declaringType;
    private doj elementType;
    private int rank;
    /// <summary>
    /// Starts as the shared empty collection, and every constructor and CopyFrom keep it non-null,
    /// so GenericArguments never returns null, though its entries can be null.
    /// </summary>
    private ReadOnlyCollection<doj> genericArguments = GaltaVan.Internal.Collections.ArrayUtilities<doj>.EmptyCollection;
    internal ManagedType(doc id, string typeNamespace, string name, bool isValid, TT kind, doe module, TypeAttributes attributes, ReportFlags reportFlags, doj declaringType, doj elementType, int rank, ReadOnlyCollection<doj> genericArguments) : base(id, typeNamespace, name, isValid, kind) {
        this.module = module;
        this.attributes = attributes;
        this.reportFlags = reportFlags;
        this.declaringType = declaringType;
        this.elementType = elementType;
        this.rank = rank;
        this.genericArguments = genericArguments != null ? genericArguments : GaltaVan.Internal.Collections.ArrayUtilities<doj>.EmptyCollection;
    }
    /// <summary>
    /// Stream order is id, name, namespace, declaring type, module, attributes, report flags, kind,
    /// element type, rank, argument count, then one id per argument; moving any read shifts every
    /// later field. Validity is always passed as true here.
    /// </summary>
    internal ManagedType(kv reader, Am metadata) {
        uint typeId = reader.J();
        string name = metadata.v(reader.H());
        string typeNamespace = metadata.v(reader.H());
        doc declaringTypeId = new doc(reader.J());
        declaringType = metadata.D(declaringTypeId);
        // A zero id means no declaring type, so only a nonzero id that fails to resolve is logged.
        if (declaringTypeId.T() != 0u && declaringType == null) {
            log.e(string.Format("Declaring type ({0}) not found for class {1}", (object)declaringTypeId, (object)typeId));
        }
        uint moduleId = reader.J();
        module = (doe)metadata.u(moduleId);
        attributes = (TypeAttributes)reader.T();
        reportFlags = (ReportFlags)reader.T();
        TT kind = (TT)reader.m();
        doc elementTypeId = new doc(reader.J());
        // These four kinds expect an element type; when its id is zero the read goes on after
        // logging.
        if ((kind == TT.i || kind == TT.OO || kind == TT.X || kind == TT.L) && elementTypeId.T() == 0u) {
            log.e(string.Format("Expected element type ({0}) for class {1}", (object)kind, (object)typeId));
        }
        elementType = metadata.D(elementTypeId);
        if (elementTypeId != doc.y && elementType == null) {
            log.e(string.Format("Element type ({0}) not found for class {1}({2})", (object)elementTypeId, (object)(typeNamespace + "." + name), (object)typeId));
        }
        rank = reader.T();
        int argumentCount = reader.T();
        // A count of zero or less keeps the empty collection; an argument that fails to resolve
        // stays as a null entry at its index, so a second argument that is not found gives a
        // collection like [T, null].
        if (argumentCount > 0) {
            doj[] arguments = new doj[argumentCount];
            for (int index = 0; index < argumentCount; index++) {
                doc argumentId = new doc(reader.J());
                doj argument = metadata.D(argumentId);
                if (argument == null) {
                    log.e(string.Format("Generic argument type ({0}) not found for class {1}", (object)argumentId, (object)typeId));
                }
                arguments[index] = argument;
            }
            genericArguments = new ReadOnlyCollection<doj>(arguments);
        }
        e(new doc(typeId), typeNamespace, name, true, kind);
    }
    /// <summary>
    /// Same layout as the kv reader except that a validity flag follows the name and is passed to e
    /// instead of true; unlike the kv reader, an unresolved declaring type is not logged here.
    /// </summary>
    internal ManagedType(kA reader, Am metadata, int version) {
        uint typeId = reader.M();
        string name = metadata.v(reader.s());
        bool isValid = reader.F();
        string typeNamespace = metadata.v(reader.s());
        doc declaringTypeId = new doc(reader.M());
        declaringType = metadata.D(declaringTypeId);
        uint moduleId = reader.M();
        module = (doe)metadata.u(moduleId);
        attributes = (TypeAttributes)reader.Y();
        reportFlags = (ReportFlags)reader.Y();
        TT kind = (TT)reader.J();
        doc elementTypeId = new doc(reader.M());
        if ((kind == TT.i || kind == TT.OO || kind == TT.X || kind == TT.L) && elementTypeId == doc.y) {
            log.e(string.Format("Expected element type ({0}) for class {1}", (object)kind, (object)typeId));
        }
        elementType = metadata.D(elementTypeId);
        if (elementTypeId != doc.y && elementType == null) {
            log.e(string.Format("Element type ({0}) not found for class {1}({2})", (object)elementTypeId, (object)(typeNamespace + "." + name), (object)typeId));
        }
        rank = reader.Y();
        int argumentCount = reader.Y();
        if (argumentCount > 0) {
            doj[] arguments = new doj[argumentCount];
            for (int index = 0; index < argumentCount; index++) {
                doc argumentId = new doc(reader.M());
                doj argument = metadata.D(argumentId);
                if (argument == null) {
                    log.e(string.Format("Generic argument type ({0}) not found for class {1}", (object)argumentId, (object)typeId));
                }
                arguments[index] = argument;
            }
            genericArguments = new ReadOnlyCollection<doj>(arguments);
        }
        e(new doc(typeId), typeNamespace, name, isValid, kind);
    }
    /// <summary>
    /// Copies base state through o first, then every field here; the generic argument collection is
    /// shared with the source, not duplicated.
    /// </summary>
    internal void CopyFrom(ManagedType source) {
        o((doj)source);
        module = source.module;
        this.reportFlags = source.reportFlags;
        elementType = source.elementType;
        rank = source.rank;
        attributes = source.attributes;
        declaringType = source.declaringType;
        genericArguments = source.genericArguments;
    }
    public override AssemblyInfo Assembly {
        get {
            if (module == null) {
                return null;
            }
            return module.cu_;
        }
    }
    public override doe Module {
        get {
            return module;
        }
    }
    public override TypeAttributes Attributes {
        get {
            return attributes;
        }
    }
    internal override ReportFlags GetClassKind() {
        return this.reportFlags;
    }
    public override ReadOnlyCollection<doj> GenericArguments {
        get {
            return genericArguments;
        }
    }
    /// <summary>
    /// True when any generic argument is null, has V set or has unresolved dependencies itself, and
    /// likewise for a non-null element type; the check recurses, so a gap two levels down, such as
    /// an argument's own element type, is reported at the top.
    /// </summary>
    public override bool HasUnresolvedDependencies {
        get {
            foreach (doj argument in GenericArguments) {
                if (argument == null || argument.V || argument.HasUnresolvedDependencies) {
                    return true;
                }
            }
            if (elementType != null) {
                if (elementType.V || elementType.HasUnresolvedDependencies) {
                    return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Depends only on elementType being set, not on kind or rank.
    /// </summary>
    public override bool IsArray {
        get {
            return !(elementType == null);
        }
    }
    public override doj GetElementType() {
        return elementType;
    }
    public override doj DeclaringType {
        get {
            return declaringType;
        }
    }
    public override int Rank {
        get {
            return rank;
        }
    }
    /// <summary>
    /// An entry with only an id, empty names, validity true and kind TT.OP; its Serialize throws
    /// InvalidOperationException, so such entries must never reach the writer.
    /// </summary>
    internal sealed class PlaceholderType : doj {
        internal PlaceholderType(doc id) : base(id, "", "", true, TT.OP) {
        }
        internal override void Serialize(System.IO.BinaryWriter writer) {
            throw new System.InvalidOperationException();
        }
    }
}
