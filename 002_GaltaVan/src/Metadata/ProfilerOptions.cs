using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Contains static properties and methods that apply to the profiler(s), rather than
	/// to a specific profiled process.
	/// </summary>
	public static class ProfilerSettings
	{
		private static bool debugMode;
		private static bool debugModeLoaded;
		private static bool loggingEnabled;
		private static bool loggingLoaded;
		private static bool isReleaseBuild;
		private static bool featureEnabled;
		private static bool osVersionChecked;
		private static bool isWindows2000;

		/// <summary>
		/// Reads the profiler options from the command line arguments.
		/// </summary>
		public static void ParseArguments(string[] args)
		{
			ArgumentReader parser = new ArgumentReader(args);
			if (parser.IsPresent(ArgumentKey.DebugMode))
			{
				// The cast assumes the reader yields a bool for this key.
				debugMode = (bool)parser.GetValue(ArgumentKey.DebugMode);
				debugModeLoaded = true;
			}

			if (parser.IsPresent(ArgumentKey.ReleaseBuild))
				isReleaseBuild = (bool)parser.GetValue(ArgumentKey.ReleaseBuild);
			else
			{
				// Without the option, a build counts as release when its DebuggableAttribute
				// leaves the JIT optimizer enabled.
				Assembly currentAssembly = Assembly.GetExecutingAssembly();
				object[] attr = currentAssembly.GetCustomAttributes(typeof(DebuggableAttribute), false);
				isReleaseBuild = (attr.Length == 1 && !((DebuggableAttribute)attr[0]).IsJITOptimizerDisabled);
			}
			if (parser.IsPresent(ArgumentKey.LogPath))
			{
				// Naming a log path on the command line turns logging on and skips the registry
				// lookup.
				loggingEnabled = true;
				loggingLoaded = true;
			}
			if (parser.IsPresent(ArgumentKey.Enabled))
			{
				enabled = (bool)parser.GetValue(ArgumentKey.Enabled);
			}
			if (parser.IsPresent(ArgumentKey.FeatureEnabled))
			{
				featureEnabled = (bool)parser.GetValue(ArgumentKey.FeatureEnabled);
			}
		}

		/// <summary>
		/// Gets whether the profiler runs in debug mode.
		/// </summary>
		public static bool DebugMode
		{
			get
			{
				// Read from the registry once; a command line value set by ParseArguments takes
				// precedence.
				if (!debugModeLoaded)
				{
					using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4"))
					{
						if (settingsKey != null)
						{
							object val = settingsKey.GetValue("DebugMode");
							if (val is int)
								debugMode = (int)val != 0;
						}
					}
					debugModeLoaded = true;
				}
				return debugMode;
			}
		}

		/// <summary>
		/// <code>true</code> if the current profiler build has JIT optimizations enabled; otherwise, <code>false</code>.
		/// </summary>
		internal static bool IsDebuggable()
		{
			// Returns the release flag, so true means optimized.
			return isReleaseBuild;
		}

		/// <summary>
		/// Gets whether logging is enabled.
		/// </summary>
		internal static bool IsLoggingEnabled()
		{
			if (!loggingLoaded)
			{
				using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4"))
				{
					if (settingsKey != null)
					{
						object val = settingsKey.GetValue("EnableLogging");
						if (val is int)
							loggingEnabled = (int)val != 0;
					}
				}
				loggingLoaded = true;
			}
			return loggingEnabled;
		}

		/// <summary>
		/// Gets whether the feature has been enabled from the command line.
		/// </summary>
		public static bool IsFeatureEnabled
		{
			get { return featureEnabled; }
		}

		/// <summary>
		/// Gets whether the operating system is Windows 2000.
		/// </summary>
		public static bool IsWindows2000
		{
			get
			{
				if (!osVersionChecked)
				{
					OperatingSystem os = Environment.OSVersion;
					// Windows 2000 reports NT version 5.0.
					if (os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 0)
						isWindows2000 = true;

					osVersionChecked = true;
				}
				return isWindows2000;
			}
		}

		/// <summary>
		/// Gets or sets whether GC handle identification is enabled.
		/// </summary>
		public static bool GCHandleIdentificationEnabled
		{
			get
			{
				// Read on every access, not cached, so changes by other processes are seen.
				using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4", false))
				{
					if (settingsKey != null)
					{
						object val = settingsKey.GetValue("EnableGCHandleIdentificationDefined", 0);
						return val is int && (int)val != 0;
					}
					return false;
				}
			}
			set
			{
				// CreateSubKey creates the key if needed, so the set works on a fresh profile.
				using (RegistryKey settingsKey = Registry.CurrentUser.CreateSubKey("Software\\GaltaVan\\MemProfiler4"))
				{
					settingsKey.SetValue("EnableGCHandleIdentificationDefined", value ? 1 : 0);
				}
			}
		}

		/// <summary>
		/// Gets the edition of the profiler. No licence in this build licenses more than the
		/// lowest edition, so this is <see cref="ProfilerEdition.Standard"/>.
		/// </summary>
		public static ProfilerEdition Edition
		{
			get { return ProfilerEdition.Standard; }
		}

		/// <summary>
		/// Gets the class id of the native profiler callback (COR_PROFILER), the class the
		/// profiled runtime loads.
		/// </summary>
		public static Guid ProfilerCallbackClsId
		{
			get { return profilerCallbackClsId; }
		}

		/// <summary>
		/// Gets whether the profiler has been enabled from the command line.
		/// </summary>
		public static bool IsEnabled
		{
			get { return enabled; }
		}

		private static readonly Guid profilerCallbackClsId = new Guid("9C5F9693-80CB-4ECF-879C-0F4ABC941613");
		private static ILogger log = LoggerManager.GetLogger("GaltaVan.Profiler.ProfilerSettings");
		private static bool enabled = false;
		private static object syncRoot = new object();
	}
}
