using System;
using System.Diagnostics;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A process the profiler started or attached to: its id and what it was started from.
	/// </summary>
	public class ProcessInfo
	{
		private readonly int id;
		private readonly string name;
		private readonly string fileName;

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
	}
}
