/*
 * Keeps settings in the Windows registry under a fixed key path, per machine or per user,
 * optionally below an application subkey. SettingsBase calls ApplyEntries during Initialize to
 * load each entry's stored value, falling back to its default, and calls OnSettingWritten on each
 * later change to write the value back. Booleans are stored as 1 or 0. Static helpers write single
 * values without an instance, logging and returning false on non-critical errors.
 */
namespace App.Profiling
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using Microsoft.Win32;
	using GaltaVan.Diagnostics;

	public class RegistrySettings : SettingsBase
	{
		private static readonly Log logger;
		private readonly bool useLocalMachine;
		private readonly string appName;

		public RegistrySettings(bool UA)
			: this(UA, null)
		{
		}

		public RegistrySettings(bool UA, string appName)
		{
			// True selects LocalMachine, false CurrentUser.
			this.useLocalMachine = UA;
			this.appName = appName;
		}

		internal static string GetRegistryPath()
		{
			// For LocalMachine, a 64-bit process uses the Wow6432Node path, which is the key of
			// the 32-bit registry view. The CurrentUser path does not change.
			if (!ProcessInfo.Is64BitProcess)
			{
				return "Software\\GaltaVan\\MemProfiler5";
			}

			return "Software\\Wow6432Node\\GaltaVan\\MemProfiler5";
		}

		private Microsoft.Win32.RegistryKey OpenKey(bool create)
		{
			Microsoft.Win32.RegistryKey baseKey;
			string keyName;
			if (this.useLocalMachine)
			{
				baseKey = Microsoft.Win32.Registry.LocalMachine;
				keyName = GetRegistryPath();
			}
			else
			{
				baseKey = Microsoft.Win32.Registry.CurrentUser;
				keyName = "Software\\GaltaVan\\MemProfiler5";
			}

            // A null or empty appName uses the base key itself. Otherwise appName is appended, so
            // "Viewer" gives the base path followed by \Viewer.
            string fullKeyName = string.IsNullOrEmpty(this.appName) ? keyName : keyName + "\\" + this.appName;
			if (create)
			{
				// CreateSubKey opens or creates the key for writing. OpenSubKey opens it read-only
				// and returns null if it is missing, a case ApplyEntries handles.
				return baseKey.CreateSubKey(fullKeyName);
			}
			else
			{
				return baseKey.OpenSubKey(fullKeyName);
			}
		}

		private Microsoft.Win32.RegistryKey OpenReadKey()
		{
			return this.OpenKey(false);
		}

		private Microsoft.Win32.RegistryKey OpenWriteKey()
		{
			return this.OpenKey(true);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch any exception.")]
		private static bool SetRegistryValue(string subKey, string name, object val, bool create)
		{
			try
			{
				// A null or empty subKey writes nothing but still returns true, as does a null key
				// from CreateSubKey.
				if (subKey != null)
				{
					if (subKey.Length > 0)
					{
						Microsoft.Win32.RegistryKey key;
						// create chooses the hive: LocalMachine when true, CurrentUser when false.
						if (create)
						{
							key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
						}
						else
						{
							key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
						}

						if (key != null)
						{
							try
							{
								if (val is bool)
								{
									val = ((bool)val) ? 1 : 0;
								}

								key.SetValue(name, val);
							}
							finally
							{
								key.Close();
							}
						}
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				if (ExceptionHelper.IsCritical(ex))
				{
					throw;
				}

				logger.Error("Exception caught in SetValue", ex);
			}

			logger.Warn("Failed to set registry value");
			return false;
		}

		public static bool SetValueAt(string name, object val, bool createLocalMachine)
		{
			// One flag chooses both the hive and the path: the bitness-dependent path under
			// LocalMachine, or the plain path under CurrentUser.
			return RegistrySettings.SetRegistryValue(createLocalMachine ? GetRegistryPath() : "Software\\GaltaVan\\MemProfiler5", name, val, createLocalMachine);
		}

		protected override void OnSettingWritten(string key, object val)
		{
			// The write key is opened, and created if needed, for each change and disposed
			// afterwards. Booleans become 1 or 0 to match how ApplyEntries reads them.
			using (Microsoft.Win32.RegistryKey k = this.OpenWriteKey())
			{
				if (val is bool)
				{
					k.SetValue(key, ((bool)val) ? 1 : 0);
				}
				else
				{
					k.SetValue(key, val);
				}
			}
		}

		protected override void ApplyEntries(SettingsBase.SettingEntry[] defVals)
		{
			// This runs while SettingsBase is loading, so these indexer writes do not call
			// OnSettingWritten back into the registry. A missing key leaves every entry at its
			// default.
			using (Microsoft.Win32.RegistryKey k = this.OpenReadKey())
			{
				foreach (SettingsBase.SettingEntry defaultEntry in defVals)
				{
					if (k != null)
					{
						if (defaultEntry.GetValue() is bool)
						{
							// Booleans are read as int, with the default given as 1 or 0; any
							// nonzero stored value becomes true.
							this[defaultEntry.GetName()] = ((int)k.GetValue(defaultEntry.GetName(), ((bool)defaultEntry.GetValue()) ? 1 : 0) != 0) ? true : false;
						}
						else
						{
							this[defaultEntry.GetName()] = k.GetValue(defaultEntry.GetName(), defaultEntry.GetValue());
						}
					}
					else
					{
						this[defaultEntry.GetName()] = defaultEntry.GetValue();
					}
				}
			}
		}

		public static bool SetUserValue(string A, object IDL)
		{
			return SetRegistryValue("Software\\GaltaVan\\MemProfiler5", A, IDL, false);
		}

		static RegistrySettings()
		{
			logger = TypeResolver.GetLogger("GaltaVan.Profiler.ProfilerRegistrySettingsProvider");
		}
	}
}
