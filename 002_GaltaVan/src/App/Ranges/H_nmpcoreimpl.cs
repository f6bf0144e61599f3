/*
 * Declares plain data carriers, enums, delegates and interfaces, with no methods, so values change
 * only when other code sets fields. Most types are mutable structs whose default instance holds
 * zero numbers and null strings and arrays. Three structs fix their byte layout for interop: one
 * uses explicit offsets and two are packed. One static class holds registry path and value-name
 * constants. Every enum gives its members explicit numbers, so inserting or reordering members
 * does not shift existing values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using NLog;
using GaltaVan.Metadata.Managed;

namespace App.Ranges
{
    /// <summary>
    /// Mutable value type: assigning it copies every number and the Path reference, so edits to a
    /// copy never reach the original.
    /// </summary>
    internal struct ModuleRecord
    {
        internal uint BaseAddress;
        internal uint ImageSize;
        internal uint EntryPoint;
        internal uint CodeOffset;
        internal uint DataOffset;
        internal uint ResourceOffset;
        internal uint Timestamp;
        internal uint Length;
        internal ushort Machine;
        internal byte Characteristics;
        internal string Path;
    }

    internal struct ModuleStamp
    {
        internal uint Timestamp;
    }

    internal interface IAssemblyLoader
    {
        void Initialize();
        void LoadAssembly(System.Reflection.Assembly assembly, string name);
        void RegisterType(System.Type type, string name);
    }

    /// <summary>
    /// Holds a 128-bit quantity as two 64-bit halves. The struct does no carry or comparison
    /// between them.
    /// </summary>
    internal struct IdPair
    {
        internal ulong Low;
        internal ulong High;
    }

    /// <summary>
    /// Takes a pipe and an int named pid and returns a PipeConnection. Any method with this exact
    /// signature can be supplied as the handler.
    /// </summary>
    internal delegate PipeConnection PipeConnectHandler(ProfilerPipe pipe, int pid);
    /// <summary>
    /// default(ConnectionState) is Idle, because Idle is 0.
    /// </summary>
    internal enum ConnectionState : int
    {
        Idle = 0,
        Connecting = 1,
        Connected = 2,
    }

    /// <summary>
    /// Copying a block copies the Entries reference, so both copies share one array. In a default
    /// instance Entries is null.
    /// </summary>
    internal struct RecordBlock
    {
        internal uint Offset;
        internal uint Size;
        internal ushort Flags;
        internal RecordEntry[] Entries;
    }

    /// <summary>
    /// Unlike most structs here, the fields are public. Row and Column are short, limited to
    /// -32768..32767, while the positions and sizes are int.
    /// </summary>
    internal struct LayoutInfo
    {
        public int Left;
        public int Top;
        public short Row;
        public short Column;
        public HeaderInfo Header;
        public int Width;
        public int Height;
        public int Depth;
    }

    internal struct FileEntry
    {
        internal int Id;
        internal uint Size;
        internal uint Offset;
        internal ushort Kind;
        internal ushort Version;
        internal string Name;
    }

    /// <summary>
    /// Each channel ranges 0-255. Sequential layout places Red, Green, Blue and Alpha in that order
    /// within four bytes.
    /// </summary>
    internal struct ColorBytes
    {
        internal byte Red;
        internal byte Green;
        internal byte Blue;
        internal byte Alpha;
    }

    internal struct VersionInfo
    {
        internal int Id;
        internal ushort Major;
        internal ushort Minor;
        internal uint Build;
    }
    /// <summary>
    /// Holds 78 members, Code00 through Code77, and each value equals its two-digit suffix; for
    /// example, Code42 is 42. Casting an int outside 0-77 still yields a value, but it has no name
    /// and Enum.IsDefined returns false for it.
    /// </summary>
    internal enum InstructionCode : int
    {
        Code00 = 0,
        Code01 = 1,
        Code02 = 2,
        Code03 = 3,
        Code04 = 4,
        Code05 = 5,
        Code06 = 6,
        Code07 = 7,
        Code08 = 8,
        Code09 = 9,
        Code10 = 10,
        Code11 = 11,
        Code12 = 12,
        Code13 = 13,
        Code14 = 14,
        Code15 = 15,
        Code16 = 16,
        Code17 = 17,
        Code18 = 18,
        Code19 = 19,
        Code20 = 20,
        Code21 = 21,
        Code22 = 22,
        Code23 = 23,
        Code24 = 24,
        Code25 = 25,
        Code26 = 26,
        Code27 = 27,
        Code28 = 28,
        Code29 = 29,
        Code30 = 30,
        Code31 = 31,
        Code32 = 32,
        Code33 = 33,
        Code34 = 34,
        Code35 = 35,
        Code36 = 36,
        Code37 = 37,
        Code38 = 38,
        Code39 = 39,
        Code40 = 40,
        Code41 = 41,
        Code42 = 42,
        Code43 = 43,
        Code44 = 44,
        Code45 = 45,
        Code46 = 46,
        Code47 = 47,
        Code48 = 48,
        Code49 = 49,
        Code50 = 50,
        Code51 = 51,
        Code52 = 52,
        Code53 = 53,
        Code54 = 54,
        Code55 = 55,
        Code56 = 56,
        Code57 = 57,
        Code58 = 58,
        Code59 = 59,
        Code60 = 60,
        Code61 = 61,
        Code62 = 62,
        Code63 = 63,
        Code64 = 64,
        Code65 = 65,
        Code66 = 66,
        Code67 = 67,
        Code68 = 68,
        Code69 = 69,
        Code70 = 70,
        Code71 = 71,
        Code72 = 72,
        Code73 = 73,
        Code74 = 74,
        Code75 = 75,
        Code76 = 76,
        Code77 = 77,
    }

    internal struct Scale
	{
	    internal float Value;
	}
	
	internal struct ModuleDescriptor
    {
        internal uint Address;
        internal uint Size;
        internal uint Alignment;
        internal uint Capacity;
        internal uint Count;
        internal uint Limit;
        internal ushort Mode;
        internal ushort Level;
    }

    /// <summary>
    /// The paths are relative and name no hive. The Wow6432Node form is the location Windows uses
    /// for the 32-bit registry view on 64-bit systems. Each doubled backslash in the literals is
    /// one backslash.
    /// </summary>
    internal static class RegistryKeys
    {
        internal const string ProfilerKeyPath = "Software\\GaltaVan\\MemProfiler5";
        internal const string ProfilerKeyPathWow64 = "Software\\Wow6432Node\\GaltaVan\\MemProfiler5";
        /// <summary>
        /// BaseProfilerPathValue and BaseProfilerPathName hold the same text, so a lookup with
        /// either reads the same registry value.
        /// </summary>
        internal const string BaseProfilerPathValue = "BaseProfilerPath";
        internal const string DebugModeValue = "DebugMode";
        internal const string BaseProfilerPathName = "BaseProfilerPath";
    }
    /// <summary>
    /// Payload is a reference, so copying the header shares the byte array rather than duplicating
    /// it.
    /// </summary>
    internal struct PacketHeader
    {
        internal ushort Kind;
        internal ushort Count;
        internal uint Offset;
        internal uint Length;
        internal uint Checksum;
        internal byte[] Payload;
        internal string Name;
    }
    /// <summary>
    /// Readable | Writable is 3. The value 0 has no name and means neither bit is set.
    /// </summary>
    [Flags()]
    internal enum AccessFlags : ushort
    {
        Readable = 1,
        Writable = 2,
    }

    internal struct ProfileEntry
    {
        internal uint Revision;
        internal ushort Level;
        internal string Name;
    }

    /// <summary>
    /// Each option is a distinct bit, so Fast | Verbose is 5. Test a single option with a bitwise
    /// AND or HasFlag, not with equality.
    /// </summary>
    [Flags()]
    internal enum ScanOptions : uint
    {
        Fast = 0x0001,
        Deep = 0x0002,
        Verbose = 0x0004,
    }

    internal interface IResolver
    {
        ResolvedItem Resolve(string name,ResolveContext context);
    }

    internal struct ModuleIndex
    {
        internal uint Version;
        internal uint Flags;
        internal ushort Kind;
        internal ushort Index;
        internal ushort Count;
        internal ushort[] Buckets;
        internal string Name;
    }
    /// <summary>
    /// Byte-backed, so it takes one byte. The default value is Disabled.
    /// </summary>
    internal enum ToggleState : byte
    {
        Disabled = 0,
        Enabled = 1,
    }
    /// <summary>
    /// In a default instance Slots is null. Copying the struct shares the Slots array between
    /// copies.
    /// </summary>
    internal struct IndexTable
    {
        internal uint Capacity;
        internal uint Used;
        internal uint[] Slots;
    }

    /// <summary>
    /// Returns a value of the same type it receives. TWorkKey is unconstrained, so value and
    /// reference types both fit.
    /// </summary>
    internal delegate TWorkKey WorkKeyHandler<TWorkKey>(TWorkKey workKey);

    /// <summary>
    /// A default entry has Access equal to 0, meaning no flag is set.
    /// </summary>
    internal struct AccessEntry
    {
        internal AccessFlags Access;
        internal byte Level;
    }

	internal struct EndpointPair
    {
        internal ElementValue First;
        internal ElementValue Second;
    }

	internal struct Endpoint
    {
        internal ushort Port;
        internal uint Address;
        internal string Host;
    }
    internal enum SwitchState : int
    {
        Off = 0,
        On = 1,
    }

    internal struct BlobRecord
    {
        internal uint Size;
        internal ushort Tag;
        internal byte[] Data;
    }
    internal struct Tally
    {
        internal uint Count;
    }
	
	internal struct WeightHolder
    {
        internal ushort Weight;
    }

	internal struct ThreadRecord
    {
        internal uint Id;
        internal ushort Kind;
        internal byte Flag;
        internal string Name;
    }

	internal struct ExtendedHeader
    {
        internal uint Magic;
        internal uint Reserved1;
        internal uint Reserved2;
        internal byte Major;
        internal byte Minor;
        internal ushort Flags;
        internal uint Checksum;
        internal int Offset;
    }

	internal struct IdList
    {
        internal uint Count;
        internal uint[] Ids;
    }
	
	internal struct RevisionInfo
    {
        internal uint Revision;
        internal string Name;
    }
	
    internal enum AllocationMode : int
    {
        Normal = 0,
        Pooled = 1,
        Pinned = 2,
    }

    internal enum CompressionLevel : int
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }

    internal struct Bounds
    {
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }

	internal enum PhaseKind : int
    {
        Init = 0,
        Load = 1,
        Run = 2,
        Pause = 3,
        Stop = 4,
        Exit = 5,
    }

	/// <summary>
	/// Tag fills bytes 0-3, Body starts at 4 and Extra at 24, which leaves Body 20 bytes before it
	/// reaches Extra. If UnionBody is larger, the two overlap and writing one changes the other.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
    internal struct UnionRecord
    {
        [FieldOffset(0)]
        internal uint Tag;
        [FieldOffset(4)]
        internal UnionBody Body;
        [FieldOffset(24)]
        internal UnionExtra Extra;
    }

	/// <summary>
	/// AllBits is 0xFFFFFF, only the low 24 bits. LoopbackBits covers bits 24-30 and HighBit is bit
	/// 31. The three do not overlap, and OR-ing them gives 0xFFFFFFFF.
	/// </summary>
	[Flags()]
    internal enum AddressMask : uint
    {
        AllBits = 0xFFFFFF,
        LoopbackBits = 0x7F000000,
        HighBit = 0x80000000,
    }

    /// <summary>
    /// Members start at 1, so default(PriorityLevel) is 0, which matches no named member. An unset
    /// field of this type therefore holds an unnamed value.
    /// </summary>
    internal enum PriorityLevel : int
    {
        Low = 1,
        Normal = 2,
        High = 3,
        Critical = 4,
    }
	
	internal struct ModuleIdentity
    {
        internal Guid Identifier;
        internal uint Revision;
        internal string Name;
    }
	
    internal struct SymbolEntry
    {
        internal uint Address;
        internal uint Size;
        internal ushort Kind;
        internal string Name;
    }

	internal struct KeyedValue
    {
        internal uint Key;
        internal ValueData Value;
    }
    /// <summary>
    /// Pack = 1 removes all padding, so each field follows the previous one directly. MajorVersion
    /// sits at 2, Reserved0 at 4, Offset at 24, Flags at 40, Address at 72, Count at 104 and Index
    /// at 108, for a size of 112 bytes. Changing any field's type or order shifts every later
    /// offset.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct PackedHeader
    {
        public ushort Magic;
        public byte MajorVersion;
        public byte MinorVersion;
        public uint Reserved0;
        public uint Reserved1;
        public uint Reserved2;
        public uint Reserved3;
        public uint Reserved4;
        public ulong Offset;
        public uint Reserved5;
        public uint Reserved6;
        public ushort Flags;
        public ushort Reserved7;
        public ushort Reserved8;
        public ushort Reserved9;
        public ushort Reserved10;
        public ushort Reserved11;
        public uint Reserved12;
        public uint Reserved13;
        public uint Reserved14;
        public uint Reserved15;
        public ushort Reserved16;
        public ushort Reserved17;
        public ulong Address;
        public ulong Size;
        public ulong Limit;
        public ulong Base;
        public uint Count;
        public uint Index;
    }
	/// <summary>
	/// Has the same shape as IdPair, but the two are distinct types and cannot be assigned to each
	/// other without conversion.
	/// </summary>
	internal struct WidePair
    {
        internal ulong Low;
        internal ulong High;
    }

	/// <summary>
	/// default(Stage) is Idle, because Idle is 0.
	/// </summary>
	internal enum Stage : int
    {
        Idle = 0,
        Start = 1,
        Pause = 2,
        Resume = 3,
        Stop = 4,
        Abort = 5,
        Fault = 6,
        Done = 7,
    }
	
	internal struct RemoteEndpoint
    {
        internal ushort Port;
        internal uint Address;
        internal string Name;
    }	
	
	internal struct EndpointMessage
    {
        internal ushort Port;
        internal uint Address;
        internal byte[] Payload;
        internal string Name;
    }

	internal struct VersionedRecord
    {
        internal uint Version;
        internal uint Id;
        internal ushort Kind;
        internal string Name;
    }
    /// <summary>
    /// Exposes only getters, so callers cannot set these values through the interface. Whether they
    /// change over time is up to the implementer.
    /// </summary>
    internal interface ITypeMetadata
    {
        ManagedTypeId TypeId { get; }
        uint Token { get; }
        int Index { get; }
        long Position { get; }
        int Rank { get; }
        long Length { get; }
        int Depth { get; }
        int Level { get; }
    }
	
	internal struct RegionEntry
    {
        internal uint Address;
        internal uint Size;
        internal uint Offset;
        internal uint Id;
        internal ushort Kind;
        internal string Name;
    }

	internal struct AffineTransform
    {
        internal float M11;
        internal float M12;
        internal float M21;
        internal float M22;
        internal float Dx;
        internal float Dy;
    }

	internal struct PositionRecord
    {
        internal uint Id;
        internal int X;
        internal int Y;
        internal int Z;
    }
    /// <summary>
    /// Reports which NLog stack-trace capture the implementer needs, using NLog's StackTraceUsage
    /// value.
    /// </summary>
    internal interface ITraceable
    {
        NLog.Config.StackTraceUsage TraceUsage { get; }
    }

	internal struct HostEndpoint
    {
        internal ushort Port;
        internal uint Address;
        internal string Name;
    }
    internal enum ExportKind : int
    {
        Function = 0,
        Variable = 1,
        Constant = 2,
    }

	internal struct GuidList
    {
        internal Guid Uid;
        internal uint Flags;
        internal uint[] Ids;
    }
    /// <summary>
    /// Pack = 1 places Body at offset 4, directly after the four-byte Tag, with no padding even if
    /// BodyData would normally align further.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct TaggedBody
    {
        public uint Tag;
        public BodyData Body;
    }

	internal struct VersionedHeader
    {
        internal uint Magic;
        internal byte Major;
        internal byte Minor;
        internal ushort Flags;
        internal uint Checksum;
    }

	/// <summary>
	/// Wraps a char array. Copying the struct shares the array, and a default instance holds null.
	/// </summary>
	internal struct CharBuffer
    {
        internal char[] Chars;
    }

	
	internal struct PairU32
    {
        internal uint Low;
        internal uint High;
    }

	/// <summary>
	/// Each field is set independently; the struct derives nothing, such as Size, from Start and
	/// End.
	/// </summary>
	internal struct ModuleRecordEx
    {
        internal uint Start;
        internal uint End;
        internal uint Size;
        internal uint Limit;
        internal uint Mask;
        internal uint Phase;
        internal uint Version;
        internal uint Id;
        internal ushort Kind;
        internal ushort Tag;
        internal byte Code;
        internal string Name;
    }

	internal struct HashHolder
    {
        internal uint Hash;
    }
	
	internal struct ElementHolder
    {
        internal ElementValue Element;
    }

	internal struct SectionRecord
    {
        internal uint Id;
        internal uint Version;
        internal ushort Count;
        internal uint Offset;
        internal ushort Flags;
        internal ushort Mode;
        internal string Name;
    }

	/// <summary>
	/// Count is a separate field from Ids. In a default instance Count is 0 and Ids is null.
	/// </summary>
	internal struct IdTable
    {
        internal uint Count;
        internal uint[] Ids;
    }
}
