using System;
using System.Reflection;
namespace Graph;
public class AssemblyInfo {
    private uint id;
    private string fullName;
    internal AssemblyInfo(kA reader) {
        id = reader.M();
        string name = reader.s();
        byte[] publicKeyToken = null;
        int tokenLength = reader.Y();
        if (tokenLength < 0 || tokenLength > 65536) {
            throw new System.IO.IOException("Failed to read ManagedAssembly, invalid public key token in file.");
        }
        if (tokenLength > 0) {
            publicKeyToken = reader.Q(tokenLength);
        }
        int major = reader.K();
        int minor = reader.K();
        int build = reader.K();
        int revision = reader.K();
        System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName();
        try {
            System.Version version = new System.Version(major, minor, build, revision);
            assemblyName.Name = name;
            assemblyName.Version = version;
            assemblyName.SetPublicKeyToken(publicKeyToken);
            fullName = assemblyName.FullName;
        } catch (System.Exception ex) {
            if (dT.I(ex)) {
                throw;
            }
            assemblyName.Name = "<Invalid>";
            fullName = assemblyName.Name;
        }
    }
    internal uint GetId() {
        return id;
    }
    public string FullName {
        get {
            return fullName;
        }
    }
    public Assembly LoadAssembly(bool throwOnError) {
        return null;
    }
    internal void Write(System.IO.BinaryWriter writer) {
        writer.Write(id);
        System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(fullName);
        writer.Write(assemblyName.Name);
        byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
        if (publicKeyToken != null) {
            writer.Write(publicKeyToken.Length);
            writer.Write(publicKeyToken);
        } else {
            writer.Write(0);
        }
        System.Version version = assemblyName.Version;
        if (version != null) {
            writer.Write((ushort)version.Major);
            writer.Write((ushort)version.Minor);
            writer.Write((ushort)version.Build);
            writer.Write((ushort)version.Revision);
            return;
        }
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
    }
    internal void CopyFrom(AssemblyInfo source) {
        fullName = source.fullName;
    }
}
