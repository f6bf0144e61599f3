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
		/// <summary>
		/// The file is deleted when its last handle closes, so a duplicated handle keeps it alive.
		/// </summary>
		FILE_FLAG_DELETE_ON_CLOSE = 0x04000000
	}

	[Flags]
	public enum DuplicateHandleOptions : uint
	{
		DUPLICATE_CLOSE_SOURCE = 0x00000001
	}

	/// <summary>
	/// How CreateProcess shows the new process's first window (only the fields set are read).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class STARTUPINFO
	{
		/// <summary>
		/// cb must hold the marshalled size of this class, or CreateProcess fails.
		/// </summary>
		public int cb;
		public string lpReserved;
		public string lpDesktop;
		public string lpTitle;
		public int dwX;
		public int dwY;
		public int dwXSize;
		public int dwYSize;
		public int dwXCountChars;
		public int dwYCountChars;
		public int dwFillAttribute;
		public int dwFlags;
		/// <summary>
		/// Read only when dwFlags includes STARTF_USESHOWWINDOW.
		/// </summary>
		public short wShowWindow;
		public short cbReserved2;
		public IntPtr lpReserved2;
		public IntPtr hStdInput;
		public IntPtr hStdOutput;
		public IntPtr hStdError;
	}

	/// <summary>
	/// The process and primary thread CreateProcess made, with their handles.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PROCESS_INFORMATION
	{
		/// <summary>
		/// Both handles belong to the caller and must be closed with CloseHandle.
		/// </summary>
		public IntPtr hProcess;
		public IntPtr hThread;
		public int dwProcessId;
		public int dwThreadId;
	}

	/// <summary>
	/// kernel32 functions; they exist on Windows only.
	/// </summary>
	internal static class UnsafeNativeMethods
	{
		/// <summary>
		/// On failure this gives an invalid handle, not null: test IsInvalid, then
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern SafeFileHandle CreateFile(string fileName, AccessRights desiredAccess, FileShare shareMode, IntPtr securityAttributes,
			CreateDisposition creationDisposition, CreateFileFlags flagsAndAttributes, IntPtr templateFile);

		/// <summary>
		/// With DUPLICATE_CLOSE_SOURCE, the source handle is closed even when the call fails.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DuplicateHandle(IntPtr sourceProcessHandle, IntPtr sourceHandle, IntPtr targetProcessHandle,
			IntPtr targetHandle, uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint options);

		/// <summary>
		/// The primary thread stays suspended until ResumeThread, so setup can finish before the
		/// program runs.
		/// </summary>
		internal const int CREATE_SUSPENDED = 0x4;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool CreateProcess(string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
			[MarshalAs(UnmanagedType.Bool)] bool inheritHandles, int creationFlags, IntPtr environment, string currentDirectory,
			[In] STARTUPINFO startupInfo, [Out] PROCESS_INFORMATION processInformation);

		/// <summary>
		/// Returns the previous suspend count, or -1 on failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern int ResumeThread(IntPtr thread);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool CloseHandle(IntPtr handle);
	}
}
