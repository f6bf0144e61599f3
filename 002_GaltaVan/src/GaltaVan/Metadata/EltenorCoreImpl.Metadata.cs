/*
 * Defines the vocabulary for describing code: flags that choose what goes into function, method
 * and type names, a stack frame contract that formats itself from those flags and a syntax
 * language, and managed and native type codes. Several flag members are unions of single bits, and
 * NativeBaseType encodes direction by adding RefFlags bits to a base value.
 */
using System;

namespace GaltaVan.Metadata
{
	// Local Type: FunctionStringOptions
	[System.Flags]
	public enum FunctionStringOptions
	{
		IncludeModule = 1,
		/// <summary>
		/// Bit 2 has no name of its own; 6 adds it to IncludeType's 4, so HasFlag(IncludeType) is
		/// true for this value.
		/// </summary>
		IncludeNamespaceAndType = 6,
		IncludeType = 4,
		IncludeParameters = 8,
		IncludeSource = 16,
		IncludeLineNumber = 32,
		IncludeDisplacement = 64,
		EllipsisParameters = 128,
		NoGenericArgs = 256,
		UseFriendlyNames = 512,
		/// <summary>
		/// 639 = 1+2+4+8+16+32+64+512, which is every option except EllipsisParameters (128) and
		/// NoGenericArgs (256).
		/// </summary>
		All = 639
	}

	public interface ICallStackFrame
	{
		FunctionBase Function
		{
			get;
		}

		int LineNumber
		{
			get;
		}

		int Displacement
		{
			get;
		}

		string ToString(IFormatProvider formatProvider, FunctionStringOptions options, SyntaxLanguage language);
	}

	public enum SyntaxLanguage
	{
		IL = 0,
		CSharp = 1,
		VB = 2,
		Cpp = 3,
		JScript = 4,
		Reflection = 5
	}
}

namespace GaltaVan.Metadata.Managed
{
	public enum CorElementType
	{
		END = 0,
		VOID = 1,
		BOOLEAN = 2,
		CHAR = 3,
		I1 = 4,
		U1 = 5,
		I2 = 6,
		U2 = 7,
		I4 = 8,
		U4 = 9,
		I8 = 10,
		U8 = 11,
		R4 = 12,
		R8 = 13,
		STRING = 14,
		PTR = 15,
		BYREF = 16,
		VALUETYPE = 17,
		CLASS = 18,
		VAR = 19,
		ARRAY = 20,
		TYPEDBYREF = 22,
		I = 24,
		U = 25,
		FNPTR = 27,
		OBJECT = 28,
		SZARRAY = 29,
		CMOD_REQD = 31,
		CMOD_OPT = 32,
		INTERNAL = 33,
		MAX = 34,
		/// <summary>
		/// MODIFIER acts as a bit here: SENTINEL = 64|1 and PINNED = 64|5.
		/// </summary>
		MODIFIER = 64,
		SENTINEL = 65,
		PINNED = 69
	}

	[System.Flags]
	public enum MethodNameOptions
	{
		IncludeName = 1,
		IncludeParameterNames = 2,
		IncludeParameterTypes = 4,
		IncludeParameters = 6,
		IncludeGenericArguments = 32,
		All = 39
	}

	[System.Flags]
	public enum SpecialType
	{
		None = 0,
		Enum = 1,
		GCHandlePseudoType = 2,
		GCHandleStruct = 3,
		WeakReference = 4,
		IDisposable = 5,
		RuntimeType = 6,
		Delegate = 7,
		ComObject = 8,
		HasFinalizer = 64,
		Disposable = 128,
		CompilerGenerated = 256,
		IsDelegate = 512,
		/// <summary>
		/// The low six bits hold a numbered kind from 0 to 8, not separate flags, so 3 is
		/// GCHandleStruct and not Enum|GCHandlePseudoType; read the kind as value &amp; TypeMask.
		/// FlagsMask = 64+128+256+512 covers the real flags: for example, 72 &amp; 63 = 8
		/// (ComObject), with HasFinalizer set.
		/// </summary>
		TypeMask = 63,
		FlagsMask = 960
	}

	[System.Flags]
	public enum TypeNameOptions
	{
		None = 0,
		IncludeName = 1,
		IncludeNestedName = 3,
		IncludeNamespaceAndName = 7,
		IncludeAssembly = 8,
		IncludePublicKey = 16,
		IncludeVersion = 32,
		IncludeCulture = 64,
		IncludeFullAssembly = 120,
		ForComparison = 128,
		UseBuiltInTypeNames = 256,
		IncludeGenericArguments = 512,
		IncludeInternalAssemblies = 1024,
		UseBuiltInInternalTypeNames = 2048,
		UseFriendlyNames = 4096,
		/// <summary>
		/// 1663 = 1024+512+127, which covers names through the full assembly, generic arguments and
		/// internal assemblies, but not ForComparison or the naming styles; AllNoCulture is the
		/// same minus Culture (64).
		/// </summary>
		All = 1663,
		AllNoCulture = 1599
	}
}

namespace GaltaVan.Metadata.Native
{
	public enum CallingConvention
	{
		StdCall = 0,
		FastCall = 1,
		CppCall = 2,
		ThisCall = 3,
		CDecl = 4
	}

	public enum NativeBaseType
	{
		Unknown = 0,
		Bool = 1,
		BOOL = 2,
		UnicodeString = 3,
		AnsiString = 4,
		UnicodeChar = 5,
		AnsiChar = 6,
		Byte = 8,
		Sbyte = 9,
		Int16 = 10,
		UInt16 = 11,
		Int32 = 12,
		UInt32 = 13,
		Int64 = 14,
		UInt64 = 15,
		IntPtr = 16,
		UIntPtr = 17,
		Float = 18,
		Double = 19,
		Pointer = 20,
		Void = 99,
		ResourceId = 100,
		KnownComInterface = 200,
		DynamicComInterface = 201,
		Variant = 202,
		Bstr = 203,
		VARIANT_BOOL = 204,
		Guid = 205,
		Iid = 206,
		HResult = 207,
		/// <summary>
		/// Each Ref value is a base value plus RefFlags: 4196 = 100 + 4096 (In), 8292 = 100 + 8192
		/// (Out), 12388 = 100 + 12288 (InOut); value &amp; 4095 recovers the base.
		/// </summary>
		ResourceIdRefIn = 4196,
		ResourceIdRefOut = 8292,
		ResourceIdRefInOut = 12388,
		KnownComInterfaceRefIn = 4296,
		KnownComInterfaceRefOut = 8392,
		KnownComInterfaceRefInOut = 12488,
		DynamicComInterfaceRefIn = 4297,
		DynamicComInterfaceRefOut = 8393,
		DynamicComInterfaceRefInOut = 12489,
		VariantRefIn = 4298,
		VariantRefOut = 8394,
		VariantRefInOut = 12490,
		GuidRefIn = 4301,
		GuidRefOut = 8397,
		GuidRefInOut = 12493,
		IidRefIn = 4302,
		IidRefOut = 8398,
		IidRefInOut = 12494
	}

	[System.Flags]
	public enum RefFlags
	{
		In = 4096,
		Out = 8192,
		InOut = 12288
	}

	public enum ResourceIdentifierType
	{
		IntPtr = 0,
		Int64 = 1,
		Int32 = 2,
		Short = 3,
		Byte = 4
	}

	public enum ResourceType
	{
		Standard = 0,
		StandardWithMemory = 1,
		HeapMemory = 130,
		VirtualAllocMemory = 131
	}
}
