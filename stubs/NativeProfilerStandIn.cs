// Stand-in for the native profiler: the profiler DLL that the real product loads into the
// profiled process (through the runtime's profiling API) and that reports to the session. That DLL
// is not in the repository and can't be had here. This stand-in starts the real target process
// (System.Diagnostics.Process; a .exe is run under Mono when not on Windows), reports it connected,
// reports its runtime loaded once the process has mapped its core library (mscorlib.dll or
// System.Private.CoreLib.dll), and answers snapshot requests with what it reads of the real process
// from /proc/<pid>/maps and /proc/<pid>/status (its modules and memory; Process.Modules and the
// Process memory counters where there is no /proc). It keeps the reading with the largest working
// set as the process's peak snapshot. It does not instrument anything: no heap, types or instances.
// The session engine reaches it through its seam ProfilerLauncher/ProfilerChannel
// (002_GaltaVan/src/GaltaVan/Profiler/ProfilerLauncher.cs); ProfilerSessionImpl.CreateLauncher
// creates it.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	internal sealed class NativeProfilerStandIn : ProfilerLauncher
	{
		private StandInChannel channel;

		internal NativeProfilerStandIn(ProfileProcessStartInfo startInfo)
			: base(startInfo)
		{
		}

		public override string GetDescription()
		{
			return "Native profiler stand-in (reads modules and memory of the process; no instrumentation)";
		}

		/// <summary>
		/// Only a program (ProfilingType.Application) can be started here. Throws what
		/// Process.Start throws when the program can't be started, or FileNotFoundException when a
		/// .exe to run under Mono is missing.
		/// </summary>
		public override int StartProcess(ProfilerConnectedCallback connected, TaskProgress progress)
		{
			ProfileProcessStartInfo startInfo = this.StartInfo;
			if (startInfo.ProfilingType != ProfilingType.Application)
			{
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "The native profiler stand-in can only start a program, not '{0}'.", startInfo.ProfilingType));
			}
			if (string.IsNullOrEmpty(startInfo.ProgramPath))
			{
				throw new InvalidOperationException("No program to profile has been given.");
			}
			ProcessStartInfo processStartInfo = CreateProcessStartInfo(startInfo);
			Process process = Process.Start(processStartInfo);
			this.channel = new StandInChannel(process);
			Thread thread = new Thread(delegate()
			{
				this.channel.Run(connected);
			});
			thread.IsBackground = true;
			thread.Name = "Native profiler stand-in " + process.Id.ToString(CultureInfo.InvariantCulture);
			thread.Start();
			return process.Id;
		}

		public override void Dispose()
		{
			if (this.channel != null)
			{
				this.channel.Dispose();
			}
		}

		private static ProcessStartInfo CreateProcessStartInfo(ProfileProcessStartInfo startInfo)
		{
			string programPath = startInfo.ProgramPath;
			string arguments = startInfo.ProgramArguments ?? string.Empty;
			ProcessStartInfo processStartInfo = new ProcessStartInfo();
			bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			if (!isWindows && programPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				if (!File.Exists(programPath))
				{
					throw new FileNotFoundException("The program to profile was not found.", programPath);
				}
				processStartInfo.FileName = "mono";
				processStartInfo.Arguments = "\"" + programPath + "\"" + (arguments.Length > 0 ? " " + arguments : string.Empty);
			}
			else
			{
				processStartInfo.FileName = programPath;
				processStartInfo.Arguments = arguments;
			}
			processStartInfo.UseShellExecute = false;
			if (!string.IsNullOrEmpty(startInfo.WorkingDirectory))
			{
				processStartInfo.WorkingDirectory = startInfo.WorkingDirectory;
			}
			return processStartInfo;
		}

		/// <summary>
		/// The stand-in's side of the connection: it follows the process on its own thread and
		/// reads it when asked.
		/// </summary>
		private sealed class StandInChannel : ProfilerChannel
		{
			private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

			private readonly Process process;
			private readonly int processId;
			private readonly object syncRoot = new object();
			private ProcessReading peak;
			private int? exitCode;
			private bool disposed;

			internal StandInChannel(Process process)
			{
				this.process = process;
				this.processId = process.Id;
			}

			public override int ProcessId
			{
				get { return this.processId; }
			}

			public override int? ExitCode
			{
				get
				{
					lock (this.syncRoot)
					{
						return this.exitCode;
					}
				}
			}

			/// <summary>
			/// Connects, waits for the runtime, then reads the process every 250 ms for its peak
			/// until it exits, and reports the exit.
			/// </summary>
			internal void Run(ProfilerConnectedCallback connected)
			{
				IProfilerChannelSink sink = connected(this);
				if (sink == null)
				{
					this.Dispose();
					return;
				}
				bool runtimeLoaded = false;
				while (!this.process.WaitForExit((int)PollInterval.TotalMilliseconds))
				{
					if (this.IsDisposed)
					{
						return;
					}
					try
					{
						if (!runtimeLoaded)
						{
							Version runtimeVersion = this.ReadRuntimeVersion();
							if (runtimeVersion != null)
							{
								runtimeLoaded = true;
								sink.RuntimeLoaded(runtimeVersion);
							}
						}
						else
						{
							ProcessReading reading = this.Read();
							lock (this.syncRoot)
							{
								if (this.peak == null || reading.WorkingSet > this.peak.WorkingSet)
								{
									this.peak = reading;
								}
							}
						}
					}
					catch (Exception ex)
					{
						// The process may exit between the check and the read.
						if (ex is OutOfMemoryException || ex is ThreadAbortException)
						{
							throw;
						}
					}
				}
				int processExitCode = this.process.ExitCode;
				lock (this.syncRoot)
				{
					this.exitCode = processExitCode;
				}
				if (!this.IsDisposed)
				{
					sink.ProcessExited(processExitCode);
				}
			}

			public override void CollectSnapshot(SnapshotResult result, TaskProgress progress)
			{
				if (this.ExitCode != null || this.process.HasExited)
				{
					throw new InvalidOperationException("The profiled process has exited.");
				}
				TaskProgress readProgress = progress.CreateSubOperation("Reading process modules and memory", ProgressType.Indeterminate, false);
				ProcessReading reading = this.Read();
				readProgress.Complete();
				reading.CopyTo(result);
				lock (this.syncRoot)
				{
					if (this.peak == null || reading.WorkingSet > this.peak.WorkingSet)
					{
						this.peak = reading;
					}
				}
			}

			public override bool CollectPeakSnapshot(SnapshotResult result)
			{
				ProcessReading peakReading;
				lock (this.syncRoot)
				{
					peakReading = this.peak;
				}
				if (peakReading == null)
				{
					return false;
				}
				peakReading.CopyTo(result);
				return true;
			}

			/// <summary>
			/// The stand-in never holds the process (it reports no memory leaks), so there is
			/// nothing to resume.
			/// </summary>
			public override void Resume()
			{
			}

			public override void Terminate()
			{
				try
				{
					if (!this.process.HasExited)
					{
						this.process.Kill();
					}
				}
				catch (InvalidOperationException)
				{
					// It exited meanwhile.
				}
			}

			public override bool WaitForExit(TimeSpan timeout)
			{
				if (!this.process.WaitForExit((int)timeout.TotalMilliseconds))
				{
					return false;
				}
				lock (this.syncRoot)
				{
					if (this.exitCode == null)
					{
						this.exitCode = this.process.ExitCode;
					}
				}
				return true;
			}

			public override void Dispose()
			{
				lock (this.syncRoot)
				{
					this.disposed = true;
				}
			}

			private bool IsDisposed
			{
				get
				{
					lock (this.syncRoot)
					{
						return this.disposed;
					}
				}
			}

			private string ProcFile(string name)
			{
				return "/proc/" + this.processId.ToString(CultureInfo.InvariantCulture) + "/" + name;
			}

			/// <summary>
			/// The version of the core library the process has mapped, or null while it has none.
			/// </summary>
			private Version ReadRuntimeVersion()
			{
				foreach (SnapshotModule module in this.ReadModules())
				{
					string fileName = Path.GetFileName(module.Path);
					if (string.Equals(fileName, "mscorlib.dll", StringComparison.OrdinalIgnoreCase) || string.Equals(fileName, "System.Private.CoreLib.dll", StringComparison.OrdinalIgnoreCase))
					{
						return AssemblyName.GetAssemblyName(module.Path).Version;
					}
				}
				return null;
			}

			private ProcessReading Read()
			{
				ProcessReading reading = new ProcessReading();
				reading.Time = DateTime.Now;
				reading.Modules = this.ReadModules();
				string statusPath = this.ProcFile("status");
				if (File.Exists(statusPath))
				{
					foreach (string line in File.ReadAllLines(statusPath))
					{
						int colon = line.IndexOf(':');
						if (colon <= 0)
						{
							continue;
						}
						string key = line.Substring(0, colon);
						string value = line.Substring(colon + 1).Trim();
						switch (key)
						{
							case "VmRSS":
								reading.WorkingSet = ParseKilobytes(value);
								break;
							case "VmSize":
								reading.VirtualSize = ParseKilobytes(value);
								break;
							case "RssAnon":
								reading.PrivateBytes = ParseKilobytes(value);
								break;
							case "Threads":
								reading.ThreadCount = int.Parse(value, CultureInfo.InvariantCulture);
								break;
						}
					}
				}
				else
				{
					this.process.Refresh();
					reading.WorkingSet = this.process.WorkingSet64;
					reading.VirtualSize = this.process.VirtualMemorySize64;
					reading.PrivateBytes = this.process.PrivateMemorySize64;
					reading.ThreadCount = this.process.Threads.Count;
				}
				return reading;
			}

			private static long ParseKilobytes(string value)
			{
				string[] parts = value.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				return long.Parse(parts[0], CultureInfo.InvariantCulture) * 1024;
			}

			/// <summary>
			/// The files mapped into the process, each with the address range from its lowest to
			/// its highest mapping, in address order.
			/// </summary>
			private List<SnapshotModule> ReadModules()
			{
				List<SnapshotModule> modules = new List<SnapshotModule>();
				string mapsPath = this.ProcFile("maps");
				if (File.Exists(mapsPath))
				{
					Dictionary<string, long[]> ranges = new Dictionary<string, long[]>(StringComparer.Ordinal);
					List<string> order = new List<string>();
					foreach (string line in File.ReadAllLines(mapsPath))
					{
						// start-end perms offset dev inode path
						string[] fields = line.Split(new char[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
						if (fields.Length < 6 || fields[4] == "0")
						{
							continue;
						}
						string path = fields[5].Trim();
						if (!path.StartsWith("/", StringComparison.Ordinal))
						{
							continue;
						}
						string[] addresses = fields[0].Split('-');
						long start = long.Parse(addresses[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						long end = long.Parse(addresses[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						long[] range;
						if (ranges.TryGetValue(path, out range))
						{
							range[0] = Math.Min(range[0], start);
							range[1] = Math.Max(range[1], end);
						}
						else
						{
							ranges.Add(path, new long[] { start, end });
							order.Add(path);
						}
					}
					foreach (string path in order)
					{
						long[] range = ranges[path];
						modules.Add(new SnapshotModule(path, range[0], range[1] - range[0]));
					}
				}
				else
				{
					foreach (ProcessModule module in this.process.Modules)
					{
						modules.Add(new SnapshotModule(module.FileName, module.BaseAddress.ToInt64(), module.ModuleMemorySize));
					}
				}
				modules.Sort(delegate(SnapshotModule x, SnapshotModule y)
				{
					return x.BaseAddress.CompareTo(y.BaseAddress);
				});
				return modules;
			}
		}

		/// <summary>
		/// One reading of the process.
		/// </summary>
		private sealed class ProcessReading
		{
			internal DateTime Time;
			internal List<SnapshotModule> Modules;
			internal long WorkingSet;
			internal long VirtualSize;
			internal long PrivateBytes;
			internal int ThreadCount;

			internal void CopyTo(SnapshotResult result)
			{
				result.Time = this.Time;
				result.Modules.Clear();
				foreach (SnapshotModule module in this.Modules)
				{
					result.Modules.Add(module);
				}
				result.WorkingSet = this.WorkingSet;
				result.VirtualSize = this.VirtualSize;
				result.PrivateBytes = this.PrivateBytes;
				result.ThreadCount = this.ThreadCount;
			}
		}
	}
}
