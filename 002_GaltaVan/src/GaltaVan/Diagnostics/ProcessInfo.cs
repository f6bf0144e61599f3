using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using GaltaVan.WinInterop.Kernel;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A process the profiler started or attached to: its id and what it was started from.
	/// </summary>
	public class ProcessInfo : IDisposable
	{
		private readonly int id;
		private readonly string name;
		private readonly string fileName;
		private IntPtr processHandle;
		private IntPtr primaryThread;

		public ProcessInfo(int id, string name, string fileName)
		{
			this.id = id;
			this.name = name;
			this.fileName = fileName;
		}

		public int Id
		{
			get { return this.id; }
		}

		/// <summary>
		/// The process name, the file name without its extension.
		/// </summary>
		public string Name
		{
			get { return this.name; }
		}

		public string FileName
		{
			get { return this.fileName; }
		}

		public static bool Is64BitOperatingSystem
		{
			get { return Environment.Is64BitOperatingSystem; }
		}

		/// <summary>
		/// Describes the running process with the id; throws an ArgumentException when there is
		/// none.
		/// </summary>
		public static ProcessInfo GetProcessById(int id)
		{
			using (Process process = Process.GetProcessById(id))
			{
				return FromProcess(process);
			}
		}

		/// <summary>
		/// Describes a running process; the file name is empty when the process can't be read
		/// (another user's, or one that has already ended).
		/// </summary>
		public static ProcessInfo FromProcess(Process process)
		{
			string fileName;
			try
			{
				fileName = process.MainModule.FileName;
			}
			catch (Exception ex)
			{
				if (ex is OutOfMemoryException)
				{
					throw;
				}
				fileName = string.Empty;
			}
			return new ProcessInfo(process.Id, process.ProcessName, fileName);
		}

		/// <summary>
		/// Starts the program of the start info with its primary thread suspended until
		/// <see cref="ResumePrimaryThread"/> (CreateProcess, Windows only); the process info holds
		/// the process and thread handles until it is disposed.
		/// </summary>
		public static ProcessInfo StartProcess(ProcessStartInfo startInfo, bool suspended)
		{
			STARTUPINFO si = new STARTUPINFO();
			si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
			PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
			string commandLine = "\"" + startInfo.FileName + "\" " + startInfo.Arguments;
			string directory = string.IsNullOrEmpty(startInfo.WorkingDirectory) ? null : startInfo.WorkingDirectory;
			if (!UnsafeNativeMethods.CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
				suspended ? UnsafeNativeMethods.CREATE_SUSPENDED : 0, IntPtr.Zero, directory, si, pi))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			ProcessInfo info = new ProcessInfo(pi.dwProcessId, Path.GetFileNameWithoutExtension(startInfo.FileName), startInfo.FileName);
			info.processHandle = pi.hProcess;
			info.primaryThread = pi.hThread;
			return info;
		}

		/// <summary>
		/// Lets the primary thread of a process started suspended run.
		/// </summary>
		public void ResumePrimaryThread()
		{
			if (UnsafeNativeMethods.ResumeThread(this.primaryThread) == -1)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// Ends a process whose start failed, if it still runs, and closes its handles; a process
		/// that cannot be ended is left, so the start's own error is the one that goes on.
		/// </summary>
		public void Terminate()
		{
			try
			{
				using (Process process = Process.GetProcessById(this.id))
				{
					process.Kill();
				}
			}
			catch (Exception)
			{
			}
			this.Dispose();
		}

		/// <summary>
		/// Closes the handles of a process started here; a described process holds none.
		/// </summary>
		public void Dispose()
		{
			if (this.primaryThread != IntPtr.Zero)
			{
				UnsafeNativeMethods.CloseHandle(this.primaryThread);
				this.primaryThread = IntPtr.Zero;
			}
			if (this.processHandle != IntPtr.Zero)
			{
				UnsafeNativeMethods.CloseHandle(this.processHandle);
				this.processHandle = IntPtr.Zero;
			}
		}
	}
}
