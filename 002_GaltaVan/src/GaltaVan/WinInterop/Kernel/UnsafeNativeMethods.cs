using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GaltaVan.WinInterop.Kernel
{
	[Flags]
	public enum AccessRights : uint
	{
		GENERIC_WRITE = 0x40000000,
		GENERIC_READ = 0x80000000
	}

	public enum CreateDisposition : uint
	{
		CREATE_ALWAYS = 2
	}

	[Flags]
	public enum CreateFileFlags : uint
	{
		FILE_FLAG_DELETE_ON_CLOSE = 0x04000000
	}

	[Flags]
	public enum DuplicateHandleOptions : uint
	{
		DUPLICATE_CLOSE_SOURCE = 0x00000001
	}

	/// <summary>
	/// kernel32 functions; they exist on Windows only.
	/// </summary>
	internal static class UnsafeNativeMethods
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern SafeFileHandle CreateFile(string fileName, AccessRights desiredAccess, FileShare shareMode, IntPtr securityAttributes,
			CreateDisposition creationDisposition, CreateFileFlags flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DuplicateHandle(IntPtr sourceProcessHandle, IntPtr sourceHandle, IntPtr targetProcessHandle,
			IntPtr targetHandle, uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint options);
	}
}
