using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;

namespace App
{
	internal enum SlotKind
	{
		Slot1 = 1,
		Slot2 = 2,
		Slot3 = 3,
		Slot4 = 4,
		Slot5 = 5,
		Slot6 = 6,
		Slot7 = 7,
		Slot8 = 8,
		Slot9 = 9,
		Slot10 = 10,
		Slot11 = 11,
		Slot12 = 12,
		Slot13 = 13,
		Slot14 = 14,
		Slot15 = 15,
		Slot16 = 16,
		Slot17 = 17,
		Slot18 = 18,
		Slot19 = 19,
		Slot20 = 20,
		Slot21 = 21,
		Slot22 = 22,
		Slot23 = 23,
		Slot24 = 24,
		Slot25 = 25,
		Slot26 = 26,
		Slot27 = 27,
		Slot28 = 28,
		Slot29 = 29,
	}
	[Flags]
	internal enum AccessFlags
	{
		Option1 = 1,
		Option2 = 2,
		Option4 = 4,
		Option8 = 8,
	}
	internal struct FloatVector
	{
		internal float X;

		internal float Y; 
	}

	internal struct BinaryBlob
	{
		internal byte[] Data;
	}

	/// <summary>
	/// When a delegate is passed to native code, the managed side must hold a reference for as long
	/// as the native side can call it. Otherwise the garbage collector may reclaim it and the next
	/// callback fails.
	/// </summary>
	internal delegate IntPtr InputHookHandler(int nCode, IntPtr wParam, IntPtr lParam); 

	internal enum SelectionMode
	{
		Choice0 = 0,
		Choice1 = 1,
		Choice2 = 2,
	}

	internal interface IMetadataResolver
	{
		bool IsResolved
		{get;
		}
		GaltaVan.Metadata.Managed.ManagedTypeId ResolveTypeId(GaltaVan.Metadata.Managed.RuntimeTypeId runtimeTypeId, out GaltaVan.Metadata.Managed.ManagedType managedType); 
		uint ConvertToIndex(uint value); 

		uint ConvertFromIndex(uint index); 

		uint LookupResource(uint resourceId, out GaltaVan.Metadata.Native.UnmanagedResource resource); 
	}

	internal struct TextRecord
	{
		internal string Text; 
	}

	internal struct BitMasks
	{
		/// <summary>
		/// The constants split a value into bit fields. For 0x1234, (v &amp; Mask700) &gt;&gt;
		/// Shift8 gives 2, (v &amp; MaskF0) &gt;&gt; Shift4 gives 3, and (v &amp; Mask0F) &gt;&gt;
		/// Shift0 gives 4. Bit1000 (0x1000) lies outside all three masks.
		/// </summary>
		private const uint Mask700 = 1792u; 

		private const uint MaskF0 = 240u; 

		private const uint Mask0F = 15u; 

		private const int Shift8 = 8; 

		private const int Shift4 = 4; 

		private const int Shift0 = 0; 

		private const uint Bit1000 = 4096u; 
	}

	internal enum ResultCode2
	{
		Code241 = 241,
		Code242 = 242,
		Code243 = 243,
		Code244 = 244,
		Code245 = 245,
	}
	[Flags]
	internal enum ViewFlags : uint
	{
		/// <summary>
		/// Flag0FF covers the whole low byte (0xFF), so it is a field mask rather than a single
		/// flag. The remaining members are single bits from 0x100 to 0x10000.
		/// </summary>
		Flag0FF = 255u,
		Flag100 = 256u,
		Flag200 = 512u,
		Flag400 = 1024u,
		Flag800 = 2048u,
		Flag1000 = 4096u,
		Flag2000 = 8192u,
		Flag4000 = 16384u,
		Flag8000 = 32768u,
		Flag10000 = 65536u,
	}
	/// <summary>
	/// Pack = 1 forbids padding, so the layout is exactly 20 bytes (2+2+4+4+4+2+2). The field order
	/// must match the serialized or native data byte for byte.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PackedHeader
	{
		public ushort Version; 

		public ushort Revision; 

		public uint Size; 

		public uint Offset; 

		public uint Count; 

		public ushort Kind; 

		public ushort Tag; 
	}

	internal struct TaggedLabel
	{

		internal uint Key; 

		internal uint Serial; 

		internal string Label; 
	}

	internal interface IProfilerSession
	{

		void SaveLog(string fileName); 

		void SaveLogAs(string fileName);

		GaltaVan.Profiler.SnapShotSaveSelection[] ChooseSnapshotsToSave(GaltaVan.Profiler.ActiveSession session, GaltaVan.Profiler.SnapshotHeader[] snapshots); 

		string GetStatusText();

		void Reset();

		bool TryAttach(string target); 

		SnapshotOptions CollectLeaks(GaltaVan.Profiler.ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] leaks); 

		void Pause();

		bool IsRunning(); 

		void SetTitle(string title); 

		GaltaVan.NetMemProfiler.IAsyncOpWaiter AsyncWaiter
		{get;
		}
	}

	internal struct IntPair
	{
		internal int First; 

		internal int Second; 
	}
	internal static class SharedConstants
	{
		internal const int DefaultCode = 35650; 

	}

	internal interface IPerfCounterStore : GaltaVan.Profiler.RealTime.PerfCounters.IPerfCounterBuffer
	{
		void AddCounter(EntryDataReader reader, bool flag, int value); 

		void SaveCounters(System.IO.BinaryWriter writer, bool flag, int value); 

		GaltaVan.Profiler.RealTime.PerfCounters.CollectedPerformanceCounterBufferData Collect();

		int SampleRate
		{get; set;
		}

	}

	/// <summary>
	/// The underlying type is short, so bit 15 (0x8000) can only be written as -32768. Widening a
	/// value to int sign-extends it when that bit is set.
	/// </summary>
	internal enum ControlFlags : short
	{
		Option1 = 1,
		Option2 = 2,
		Option4 = 4,
		Option8 = 8,
		Option16 = 16,
		Option32 = 32,
		Option64 = 64,
		Option128 = 128,
		Option256 = 256,
		Option512 = 512,
		Option1024 = 1024,
		Option2048 = 2048,
		Option4096 = 4096,
		Option8192 = 8192,
		Option16384 = 16384,
		/// <summary>
		/// Equal to 0x8000. Compare with HasFlag or mask tests, not with greater-than, because the
		/// value is negative.
		/// </summary>
		OptionNegative32768 = -32768,
	}

	internal struct ByteBox
	{
		internal sbyte Value;
	}

	internal struct IntBox
	{
		internal int Value;
	}

	internal struct UIntTriple
	{
		internal uint First; 

		internal uint Second; 

		internal uint Third; 
	}

	[SuppressUnmanagedCodeSecurity]
	internal static class MsiNative
	{
		/// <summary>
		/// MsiLocateComponent and MsiGetComponentPath treat pathLength as in/out: pass the
		/// StringBuilder capacity in characters, and on return it holds the length written or the
		/// length needed. Check the returned InstallState before reading path. CharSet.Auto selects
		/// the wide entry points on Windows NT, so lengths count UTF-16 characters.
		/// </summary>
		[DllImport("msi", EntryPoint = "MsiLocateComponent", CharSet = CharSet.Auto)]
		internal static extern InstallState MsiLocateComponent([MarshalAs(UnmanagedType.LPTStr)] string componentId, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder path, ref int pathLength); 


		/// <summary>
		/// productCode and componentId are GUID strings in braces. The returned path is valid only
		/// when the InstallState reports the component as installed or locally available.
		/// </summary>
		[DllImport("msi", EntryPoint = "MsiGetComponentPath", CharSet = CharSet.Auto)]
		internal static extern InstallState MsiGetComponentPath([MarshalAs(UnmanagedType.LPTStr)] string productCode, [MarshalAs(UnmanagedType.LPTStr)] string componentId, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder path, ref int pathLength); 
	}

	internal enum MsiErrorCode : int
	{
		Code1950 = 1950,
		Code1951 = 1951,
		Code1952 = 1952,
	}

	internal struct RawPacket
	{
		internal ushort Kind; 

		internal uint Length; 

		internal byte[] Payload; 
	}

	internal enum ProcessPhase : int
	{
		Phase0 = 0,
		Phase1 = 1,
		Phase2 = 2,
		Phase3 = 3,
		Phase4 = 4,
		Phase5 = 5,
		Phase6 = 6,
		Phase7 = 7,
		/// <summary>
		/// Phase15 breaks the 0-7 sequence, so code must not assume the values are contiguous.
		/// </summary>
		Phase15 = 15,
	}
	/// <summary>
	/// With Pack = 1 this is exactly 96 bytes: 4 bytes in the first three fields, nine uints (36),
	/// six ushorts (12), four uints (16), two ushorts (4) and six uints (24). Inserting, removing
	/// or reordering a field shifts every later offset.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ExtendedRecord
	{
		public ushort Item01; 

		public byte Item02; 

		public byte Item03; 

		public uint Item04; 

		public uint Item05; 

		public uint Item06; 

		public uint Item07; 

		public uint Item08; 

		public uint Item09; 

		public uint Item10; 

		public uint Item11; 

		public uint Item12; 

		public ushort Item13; 

		public ushort Item14; 

		public ushort Item15; 

		public ushort Item16; 

		public ushort Item17; 

		public ushort Item18; 

		public uint Item19; 

		public uint Item20; 

		public uint Item21; 

		public uint Item22; 

		public ushort Item23; 

		public ushort Item24; 

		public uint Item25; 

		public uint Item26; 

		public uint Item27; 

		public uint Item28; 

		public uint Item29; 

		public uint Item30; 
	}

	internal delegate bool WindowVisitor(IntPtr hwnd, IntPtr lParam);

	internal struct RecordHeader
	{
		internal int Id; 

		internal ushort Flags; 

		internal int Offset; 

		internal byte Tag; 
	}

	[Flags]
	internal enum ItemFlags : int
	{
		/// <summary>
		/// Mask3 (bits 0-1) and Mask1C (bits 2-4, 0x1C) are multi-bit fields. Extract them with a
		/// mask and shift, for example (v &amp; Mask1C) &gt;&gt; 2, not as single flags.
		/// </summary>
		Mask3 = 3,
		Mask1C = 28,
		Bit20 = 32,
		Bit40 = 64,
		Bit80 = 128,
		Bit100 = 256,
	}

	/// <summary>
	/// Instances passed as window procedures must stay referenced while the window exists.
	/// </summary>
	internal delegate IntPtr WindowMessageProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	internal enum ResultState : int
	{
		Negative = -1,
		Zero = 0,
		One = 1,
		Two = 2,
	}

	internal struct StampPair
	{
		internal uint Stamp; 

		internal ushort Tag; 
	}

	/// <summary>
	/// Explicit layout lets more members share offset 0 with Word. Any field added at offset 0
	/// reads the same bytes reinterpreted.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct UnionWord
	{
		[FieldOffset(0)]
		internal ushort Word; 
	}

	internal struct NamedEntry
	{

		internal uint First; 

		internal uint Second; 

		internal ushort Mark; 

		internal string Label; 
	}

	internal struct LabeledEntry
	{
		internal uint Id; 

		internal ushort Code; 

		internal string Label; 
	}

	internal enum ToggleState2 : int
	{
		Off = 0,
		On = 1,
	}

	internal delegate void StreamConsumer(Stream s);

	internal struct DoubleBox
	{
		internal double Value;
	}

	internal enum Stage : int
	{
		Step0 = 0,
		Step1 = 1,
		Step2 = 2,
		Step3 = 3,
		Step4 = 4,
		Step5 = 5,
		Step6 = 6,
	}

	internal struct ExtendedBlob
	{
		internal ushort Major; 

		internal ushort Minor; 

		internal uint Size; 

		internal byte[] Data; 

		internal string Name; 
	}

	internal struct HandleOffset
	{
		internal IntPtr Handle; 

		internal uint Offset; 
	}

	internal struct IntHolder
	{
		internal int Value; 
	}

	internal enum ErrorStatus : uint
	{
		/// <summary>
		/// 0x80000000. With the uint underlying type, the high bit can combine with one of the
		/// small codes in a single value.
		/// </summary>
		HighBit = 2147483648u,
		Code241 = 241u,
		Code242 = 242u,
		Code243 = 243u,
		Code244 = 244u,
		Code245 = 245u,
	}

	internal enum IndexKind : int
	{
		Index0 = 0,
		Index1 = 1,
		Index2 = 2,
		Index3 = 3,
		Index4 = 4,
	}

	internal enum VisibilityState : int
	{
		Hidden = 0,
		Visible = 1,
	}

	internal static class AccessBits
	{

		/// <summary>
		/// Mask0F0000 is 0xF0000. Mask0F01FF is 0xF0000 ORed with 0x1FF, which is bits 0-8 (Bit1
		/// through Bit100).
		/// </summary>
		internal const uint Mask0F0000 = 983040u; 

		internal const uint Bit1 = 1u; 

		internal const uint Bit2 = 2u; 

		internal const uint Bit4 = 4u; 

		internal const uint Bit8 = 8u; 

		internal const uint Bit10 = 16u; 

		internal const uint Bit20 = 32u; 

		internal const uint Bit40 = 64u; 

		internal const uint Bit80 = 128u; 

		internal const uint Bit100 = 256u; 

		internal const uint Mask0F01FF = 983295u; 

		internal const int One = 1; 
	}

	internal struct GuidRecord
	{
		internal Guid Identifier; 

		internal uint Length; 

		internal byte[] Payload; 
	}

	internal enum Priority : int
	{
		Level1 = 1,
		Level2 = 2,
		Level3 = 3,
	}

	internal struct NamedPayload
	{
		internal ushort Code; 

		internal byte[] Data; 

		internal string Name; 
	}

	[Flags]
	internal enum PermissionFlags2 : uint
	{
		/// <summary>
		/// Mask1F covers bits 0-4 and MaskE0 covers bits 5-7. Both are fields inside the low byte,
		/// and single flags start at 0x100.
		/// </summary>
		Mask1F = 31u,
		MaskE0 = 224u,
		Bit100 = 256u,
		Bit200 = 512u,
		Bit400 = 1024u,
		Bit800 = 2048u,
		Bit1000 = 4096u,
	}

	internal struct BytePair
	{
		internal byte First; 

		internal byte Second; 
	}

	internal enum Direction2 : int
	{
		Choice0 = 0,
		Choice1 = 1,
		Choice2 = 2,
		Choice3 = 3,
	}

	internal struct StampedRecord
	{
		internal uint Value; 

		internal byte Kind; 

		internal byte Flag; 
	}

	internal struct MixedRecord
	{
		internal ushort Tag; 

		internal uint Size; 

		internal int Offset; 
	}

	internal struct SizedBlob
	{
		internal uint Size; 

		internal byte[] Data; 
	}

	/// <summary>
	/// The same lifetime rule applies here: keep the delegate instance referenced until the native
	/// side can no longer call it.
	/// </summary>
	internal delegate IntPtr ChainHookHandler(int nCode, IntPtr wParam, IntPtr lParam); 
	internal static class ComRegistration
	{
		/// <summary>
		/// ClassKey and ClassKey32 embed this GUID literally, so changing it means updating all
		/// three strings.
		/// </summary>
		internal const string ClassId = "{9C5F9693-80CB-4ECF-879C-0F4ABC941613}"; 

		internal const string ClassKey = "SOFTWARE\\Classes\\CLSID\\{9C5F9693-80CB-4ECF-879C-0F4ABC941613}"; 

		/// <summary>
		/// The Wow6432Node key is the 32-bit registry view of ClassKey on 64-bit Windows.
		/// Registration code that covers both bitnesses must write or remove both keys.
		/// </summary>
		internal const string ClassKey32 = "SOFTWARE\\Wow6432Node\\Classes\\CLSID\\{9C5F9693-80CB-4ECF-879C-0F4ABC941613}"; 

		internal const string Separator = "-"; 

		internal const int Zero = 0; 

		internal const int One = 1; 
	}

	internal struct ExtendedDescriptor
	{
		internal uint Part01; 

		internal uint Part02; 

		internal uint Part03; 

		internal uint Part04; 

		internal uint Part05; 

		internal uint Part06; 

		internal uint Part07; 

		internal uint Part08; 

		internal uint Part09; 

		internal uint Part10; 

		internal uint Part11; 

		internal uint Part12; 

		internal ushort Part13; 

		internal byte Flag1; 

		internal byte Flag2; 

		internal string Text; 
	}

	internal struct TripleInt
	{
		internal int First; 

		internal int Second; 

		internal int Third; 
	}

	internal struct DescriptorRecord
	{
		internal uint Code; 

		internal ushort Alpha; 

		internal ushort Beta; 

		internal ushort Gamma; 

		internal ushort Delta; 

		internal ushort Epsilon; 

		internal ushort Zeta; 

		internal ushort Eta; 

		internal string Title; 

		internal string[] Names; 
	}

	internal struct IdentityRecord
	{
		internal uint Id; 

		internal uint Serial; 

		internal uint Rank; 

		internal uint Checksum; 

		internal ushort Version; 

		internal string Label; 
	}

	internal enum ConnectionKind : int
	{
		Primary = 1,
		Secondary = 2,
	}

	internal struct NamedValue
	{
		internal uint Value; 

		internal string Label; 
	}
}
