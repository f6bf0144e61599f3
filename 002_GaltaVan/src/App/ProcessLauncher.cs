/*
 * Starts a target program under a native injector and hands back a ProcessInfo that owns the new
 * process handle. StartProfiledProcess builds a command line from the injector path, the target
 * path, the native base folder and the stop flag, then runs it with CreateProcess.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using GaltaVan.Diagnostics;
using GaltaVan.WinInterop;
using GaltaVan.WinInterop.Kernel;
using GaltaVan.Profiler;

namespace App
{
    internal static class ProcessLauncher
    {
        private const int StartfForceOffFeedback = 0x80;

        private const int ProcessAllAccess = 0x1F0FFF;

        private static readonly ILogger Log = LoggerManager.GetLogger(ResourceStrings.GetString(69472));

        internal static ProcessInfo StartProfiledProcess(string path, bool stopProcess, bool loadNativeProfiler)
        {
            STARTUPINFO si = new STARTUPINFO();
            // Win32 requires cb to hold the structure's size before CreateProcess reads it.
            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            si.dwFlags = StartfForceOffFeedback;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();

            string injectorName = ResourceStrings.GetString(69323);
            string basePath = ProfilerFolders.GetNativeBasePath(loadNativeProfiler);
            string injector = Path.Combine(basePath, injectorName);

            string nativeSearchPath = basePath;
            string commandLine = string.Format(
                ResourceStrings.GetString(69360),
                injector,
                path,
                nativeSearchPath ?? "",
                stopProcess ? 1 : 0);

            // With no application name, Windows takes the executable from the first token of the
            // formatted command line, so the injector starts and the target path is only its
            // argument.
            if (UnsafeNativeMethods.CreateProcess(null, commandLine,
                IntPtr.Zero, IntPtr.Zero, false, 0,
                IntPtr.Zero,
                null,
                si, pi))
            {
                // The raw process handle passes to SafeProcessHandle, which ProcessInfo then owns.
                SafeProcessHandle procHandle = new SafeProcessHandle(pi.hProcess);

                // Close the threads' handles, since they are unused.
                bool closedThread = UnsafeNativeMethods.CloseHandle(pi.hThread);

                return new ProcessInfo(pi.dwProcessId, basePath, procHandle, (ProcessEnvironment)null, ProcessAllAccess, new bool?(false));
            }
            else
            {
                // Failure raises a resource-text message without the Win32 error code.
                throw new ProfilerException(ResourceStrings.GetString(69403));
            }
        }

        /// <summary>
        /// Sequential Unicode layout with FileName as an inline 260-character buffer, not a string
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeFileInfo
        {
            [MarshalAs(UnmanagedType.Bool)]
            internal bool IsDirectory;
            [MarshalAs(UnmanagedType.Bool)]
            internal bool IsReadOnly;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string FileName;
        }
    }
}
