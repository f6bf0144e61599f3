using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler {
    /// <summary>
    /// Base class for profiler settings providers. Keeps the settings values
    /// and notifies listeners when a setting changes.
    /// </summary>
    public class ProfilerSettingsProvider : INotifyPropertyChanged {
        private static ICorporateLog Log = Logs.CreateLog("GaltaVan.Profiler.ProfilerSettingsProvider");

        private Hashtable settings;
        private List<string> keys;
        private bool isLoading;
        private bool isReadOnly;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler SettingsChanged;

        public ProfilerSettingsProvider() {
            settings = new Hashtable();
            keys = new List<string>();
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
            if (PropertyChanged != null) {
                PropertyChanged(this, e);
            }
        }

        protected virtual void OnSettingsChanged(EventArgs e) {
            if (SettingsChanged != null) {
                SettingsChanged(this, e);
            }
        }

        /// <summary>Registers the entries with their default values and loads the stored settings.</summary>
        /// <param name="entries">The setting entries.</param>
        public void Initialize(Entry[] entries) {
            // Defaults are stored before loading, so every key exists even when nothing is stored.
            // isLoading keeps the load from writing back to storage or raising events, and it is
            // reset even if the load throws.
            keys.AddRange(Array.ConvertAll<Entry, string>(entries, entry => entry.Key));
            foreach (Entry entry in entries) {
                settings[entry.Key] = entry.Value;
            }
            isLoading = true;
            try {
                this.LoadSettings(entries);
            } finally {
                isLoading = false;
            }
        }

        /// <summary>Loads the provider's settings.</summary>
        /// <param name="entries">The entries for which to load settings.</param>
        protected virtual void LoadSettings(Entry[] entries) {
        }

        protected void CheckNotReadOnly() {
            if (isReadOnly) {
                throw new InvalidOperationException("Cannot change readonly settings.");
            }
        }

        /// <summary>Stores a single setting.</summary>
        /// <param name="key">The name of the setting.</param>
        /// <param name="value">The value of the setting</param>
        protected virtual void SetSetting(string key, object value) {
        }

        public object this[string key] {
            get {
                // Reading an unknown key throws, but assigning one adds it.
                if (!settings.Contains(key)) {
                    throw new ArgumentException("No setting with the specified key exists.", "key");
                }
                return settings[key];
            }
            set {
                if (settings.Contains(key)) {
                    object oldValue = settings[key];
                    // Assigning a value equal to the current one changes nothing and raises no
                    // events.
                    if (object.Equals(value, oldValue)) {
                        return;
                    }
                }
                settings[key] = value;
                // Outside loading, the value is stored first, then PropertyChanged and
                // SettingsChanged are raised once each.
                if (!isLoading) {
                    SetSetting(key, value);
                    OnPropertyChanged(new PropertyChangedEventArgs(key));
                    this.OnSettingsChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>Copies the values of the specified entries from another provider.</summary>
        /// <returns>true if any setting was changed</returns>
        public bool CopyFrom(ProfilerSettingsProvider other, ICollection<Entry> entries) {
            // Every key is checked on both providers before anything is copied, so a mismatch
            // throws with nothing changed.
            foreach (Entry entry in entries) {
                if (!other.settings.ContainsKey(entry.Key)) {
                    throw new ArgumentException("The provided settings do not match.", "other");
                }
                if (!settings.ContainsKey(entry.Key)) {
                    throw new ArgumentException("The provided settings do not match.", "entries");
                }
            }
            object otherValue, currentValue;
            bool changed = false;
            foreach (Entry entry in entries) {
                otherValue = other.settings[entry.Key];
                currentValue = settings[entry.Key];
                if (!object.Equals(otherValue, currentValue)) {
                    // The value is stored before the in-memory copy is updated, so if storing
                    // throws the old value remains.
                    SetSetting(entry.Key, otherValue);
                    settings[entry.Key] = otherValue;
                    OnPropertyChanged(new PropertyChangedEventArgs(entry.Key));
                    changed = true;
                }
            }
            // SettingsChanged is raised once after the loop, however many keys changed.
            if (changed) {
                this.OnSettingsChanged(EventArgs.Empty);
            }
            return changed;
        }

        /// <summary>Copies all settings from another provider.</summary>
        /// <returns>true if any setting was changed</returns>
        public bool CopyFrom(ProfilerSettingsProvider other) {
            // The key sets are checked in both directions, so the copy goes ahead only when the
            // two providers hold exactly the same keys.
            foreach (DictionaryEntry entry in settings) {
                if (!other.settings.ContainsKey(entry.Key)) {
                    throw new ArgumentException("The provided settings do not match.", "other");
                }
            }
            foreach (DictionaryEntry entry in other.settings) {
                if (!settings.ContainsKey(entry.Key)) {
                    throw new ArgumentException("The provided settings do not match.", "other");
                }
            }
            object otherValue, currentValue;
            bool changed = false;
            foreach (DictionaryEntry entry in other.settings) {
                otherValue = other.settings[entry.Key];
                currentValue = settings[entry.Key];
                if (!object.Equals(otherValue, currentValue)) {
                    SetSetting((string)entry.Key, otherValue);
                    settings[entry.Key] = otherValue;
                    OnPropertyChanged(new PropertyChangedEventArgs((string)entry.Key));
                    changed = true;
                }
            }
            if (changed) {
                this.OnSettingsChanged(EventArgs.Empty);
            }
            return changed;
        }

        /// <summary>A setting name with its default value.</summary>
        public class Entry {
            private string key;
            private object value;

            public Entry(string key, object value) {
                this.key = key;
                this.value = value;
            }

            internal string Key {
                get { return key; }
            }

            internal object Value {
                get { return value; }
            }
        }
    }

    /// <summary>
    /// Settings provider that stores settings in a specific subkey
    /// of Software\GaltaVan\MemProfiler5
    /// </summary>
    public class ProfilerRegistrySettingsProvider : ProfilerSettingsProvider {
        private static ICorporateLog Log = Logs.CreateLog("GaltaVan.Profiler.ProfilerRegistrySettingsProvider");

        private bool useWow6432Node;
        private string rootKeyName;

        /// <summary>Get the HKLM path for the MemProfiler 5 profiler(without specific subkey).</summary>
        internal static string ProfilerHKLMKeyPath {
            // On a 64-bit operating system the HKLM path goes through Wow6432Node.
            get {
                if (!ProcessInfo.Is64BitOperatingSystem) {
                    return @"Software\GaltaVan\MemProfiler5";
                }
                return @"Software\Wow6432Node\GaltaVan\MemProfiler5";
            }
        }

        private RegistryKey GetBaseKey(bool createKey) {
			RegistryKey kBase;
			string tmpPath;
			// The flag selects HKLM, using the bitness-dependent path, or else HKCU. A root key
			// name, when given, is appended as a subkey.
			if (useWow6432Node) {
				kBase = Registry.LocalMachine;
				tmpPath = ProfilerRegistrySettingsProvider.ProfilerHKLMKeyPath;
			} else {
				kBase = Registry.CurrentUser;
				tmpPath = @"Software\GaltaVan\MemProfiler5";
			}

			string keyPath = string.IsNullOrEmpty(rootKeyName) ? tmpPath : tmpPath + @"\" + rootKeyName;

			if (createKey) {
				return kBase.CreateSubKey(keyPath);
			} else {
				// OpenSubKey returns null when the key is missing, and LoadSettings handles that
				// by using defaults.
				return kBase.OpenSubKey(keyPath);
			}
		}

        /// <summary>Gets the base registry key, without opening it for editing.</summary>
        /// <returns>The base registry key, or null if it doesn't exist.</returns>
        private RegistryKey GetBaseKey() {
			return GetBaseKey(false);
        }

        /// <returns>The base registry key.</returns>
        private RegistryKey GetBaseKeyForEdit() {
			return GetBaseKey(true);
        }


        /// <summary>Sets a single setting in the registry.</summary>
        /// <param name="key">The name of the setting.</param>
        /// <param name="value">The value of the setting</param>
        protected override void SetSetting(string key, object value) {
            // CreateSubKey creates any missing part of the path before the write.
            using (RegistryKey kBase = GetBaseKeyForEdit()) {
                // Note that the bool must be converted to int as the
                // registry cannot automatically convert bool to integer.
                if (value is bool) {
                    kBase.SetValue(key, ((bool)value) ? 1 : 0);
                } else {
                    kBase.SetValue(key, value);
                }
            }
        }

        /// <summary>Loads the provider's settings from the registry</summary>
        /// <param name="entries">The entries for which to load settings from the registry.</param>
        protected override void LoadSettings(ProfilerSettingsProvider.Entry[] entries) {
            using (RegistryKey kBase = GetBaseKey()) {
                foreach(ProfilerSettingsProvider.Entry entry in entries) {
                    if (kBase != null) {
                        // Note that the bool must be converted to int as the
                        // registry cannot automatically convert bool to integer.
                        if (entry.Value is bool) {
                            // A stored bool is read back as an integer, and any nonzero value
                            // means true. When the value is missing, the default is turned into 1
                            // or 0 first.
                            this[entry.Key] = (int)kBase.GetValue(entry.Key, (bool) entry.Value ? 1 : 0) != 0;
                        } else {
                            // These assignments go through the indexer while isLoading is set, so
                            // nothing is written back and no events are raised.
                            this[entry.Key] = kBase.GetValue(entry.Key, entry.Value);
                        }
                    }else{
                        // With no registry key at all, every entry keeps its default value.
                        this[entry.Key] = entry.Value;
                    }
                }
            }
        }


        #region Static methods

        /// <summary>
        /// Sets a single value in the registry. If the path does not exist, it is created.
        /// </summary>
        /// <param name="subKeyPath">The registry path, can be null</param>
        /// <param name="key">The name of the settings value</param>
        /// <param name="value">The value of the setting</param>
        /// <param name="storeInLocalMachine">Determines if the settings should be stored in the registry HKLM section, or
        /// the HKCU section. Note that the specific path may have to exist in HKLM for the current user to be able to update
        /// HKLM, unless the user has special rights, typically an administrator.
        /// </param>
        /// <returns>true if the call succeded</returns>
        internal static bool SetInRegistry(string subKeyPath, string key, object value, bool storeInLocalMachine) {
            try {
                // A null or empty path writes nothing and still returns true.
                if (subKeyPath != null && subKeyPath.Length > 0) {
                    RegistryKey kBase;
                    if (storeInLocalMachine) {
                        kBase = Registry.LocalMachine.CreateSubKey(subKeyPath);
                    } else {
                        kBase = Registry.CurrentUser.CreateSubKey(subKeyPath);
                    }

                    if (kBase != null) {
                        try {
                            // Convert bool to int as the bool registry values cannot be updated automatically.
                            if (value is bool) {
                                value = ((bool)value) ? 1 : 0;
                            }

                            kBase.SetValue(key, value);
                        } finally {
                            // The key is closed even when SetValue throws.
                            kBase.Close();
                        }
                    }
                }
                return true;
            } catch (Exception ex) {
                if (GaltaVan.ExceptionUtil.IsFatal(ex)) {
                    throw;
                }
                Log.Exception("Exception caught in SetValue", ex);
            }

            Log.Failure("Failed to set registry value");
            return false;
        }

        /// <summary>
        /// Sets a single value in the registry. If the path does not exist, it is created.
        /// </summary>
        /// <param name="key">The name of the settings value</param>
        /// <param name="value">The value of the setting</param>
        /// <param name="storeInLocalMachine">Determines if the settings should be stored in the registry HKLM section, or
        /// the HKCU section. Note that the specific path may have to exist in HKLM for the current user to be able to update
        /// HKLM, unless the user has special rights, typically an administrator.
        /// </param>
        /// <returns>true if the call succeded</returns>
        public static bool SetValue(string key, object value, bool storeInLocalMachine) {
            // HKLM uses the bitness-dependent path, while HKCU always uses the plain path.
            return SetInRegistry(storeInLocalMachine ? ProfilerHKLMKeyPath : @"Software\GaltaVan\MemProfiler5", key, value, storeInLocalMachine);
        }

        /// <summary>
        /// Sets a single value in the HKCU section of the registry. If the path does not exist, it is created.
        /// </summary>
        /// <param name="key">The name of the settings value</param>
        /// <param name="value">The value of the setting</param>
        /// <returns>true if the call succeded</returns>
        public static bool SetValue(string key, object value) {
            return SetInRegistry(@"Software\GaltaVan\MemProfiler5", key, value, false);
        }

        #endregion
        /// <summary>
        /// Creates a settings provider that uses the registry to store settings.
        /// </summary>
        /// <param name="useWow6432Node">
        /// Determines if the settings are stored in the Wow6432Node part of the 
        /// registry. This part is typically used for 32-bit applications running 
        /// on a 64-bit system.</param>
        /// <param name="rootKeyName">
        /// The root key for all the profiling settings
        /// </param>
        public ProfilerRegistrySettingsProvider(bool useWow6432Node, string rootKeyName) {
            this.useWow6432Node = useWow6432Node;
            this.rootKeyName = rootKeyName;
        }

        /// <summary>
        /// Creates a settings provider that uses the registry to store settings.
        /// </summary>
        /// <param name="useWow6432Node">
        /// Determines if the settings are stored in the Wow6432Node part of the 
        /// registry. This part is typically used for 32-bit applications running 
        /// on a 64-bit system.</param>
        public ProfilerRegistrySettingsProvider(bool useWow6432Node)
            : this(useWow6432Node, (string)null) {
        }
    }
}
