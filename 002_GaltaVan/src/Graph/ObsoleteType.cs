/*
 * A type entry with an empty namespace, validity false and the given name and kind; serializing
 * one always throws NotImplementedException.
 */
using System;
namespace Graph;
public class ObsoleteType : doj {
    internal ObsoleteType(doc id, string name, TT kind) : base(id, "", name, false, kind) {
    }
    internal override void Serialize(System.IO.BinaryWriter writer) {
        throw new System.NotImplementedException("An ObsoleteManagedType should not be serialized.");
    }
}
