/*
 * Represents a GC root reached from a function, identified by the function and an ordinal. It
 * writes the function's instance id and the ordinal, exposes the declaring managed type when there
 * is one, and matches another referrer only if that one is also a method referrer with the same
 * function, the same ordinal and a matching base.
 */
using System;
using System.IO;

using GaltaVan.Metadata;

namespace GaltaVan.Profiler.Memory
{
    public sealed class MethodRootReferrer : RootReferrer
    {
        FunctionBase method;
        int ordinal;

        internal MethodRootReferrer(RootType type, FunctionBase method, int ordinal, RootFlags flags, 
            TypeInstanceId[] typeRoots)
            : base(type, flags, typeRoots)
        {
            this.method = method;
            this.ordinal = ordinal;
        }

        internal override void WriteTo(BinaryWriter dataWriter)
        {
            // MethodReferrer: A method and an integer
            dataWriter.Write((int)method.instanceId);
            // The ordinal is narrowed to 16 bits, so values outside the short range lose their
            // upper bits when written.
            dataWriter.Write((short)ordinal);
        }

        public FunctionBase Function => method;

        public override GaltaVan.Metadata.Managed.ManagedType Type
        {
            get
            {
                var managedMethod = this.method as GaltaVan.Metadata.Managed.ManagedMethod;
                // Functions that are not managed methods have no declaring managed type, so this
                // root reports no type.
                if(managedMethod == null)
                    return null;
                return managedMethod.DeclaringType;
            }
        }

        public override string Text => method.Name;

        public override string ToString()
        {
            return method.ToString();
        }

        public override bool Matches(RootReferrer other)
        {
            var otherMethodRef = other as MethodRootReferrer;
            if(otherMethodRef != null)
            {
                // Both the function and the ordinal must agree before the shared base fields are
                // compared.
                if (method == otherMethodRef.method && ordinal == otherMethodRef.ordinal)
                    return base.Matches(other);

            }

            return false;
        }

        public override int GetMatchHashCode()
        {
            return (int)(method.instanceId << 4 + ordinal) << 3 + base.GetMatchHashCode();
        }
    }
}
