/*
 * Resolves and caches the folders the profiler uses: native library base paths, the log folder,
 * the internal application data folder, debugger-engine and symbol settings, and Windows Installer
 * component paths. Values come from three places in a fixed priority. Command-line arguments given
 * to Initialize or InitializeBasePath come first. Registry values follow, from the current user's
 * settings key and from the local-machine key that RegistryAccess.GetKeyPath names. The profiler
 * assembly's own folder is the last fallback. Most getters call LoadSettings, which reads the
 * registry once into static fields; setters update those fields and write the new value back
 * through RegistryAccess. Initialize should run before the first getter, because LoadSettings and
 * GetBasePath keep the first value they settle on.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using GaltaVan.WinInterop.Msi;
using GaltaVan.Diagnostics;
using Metadata;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// The static class containing the folders and settings used for symbols and profiler data.
    /// </summary>
    public static class ProfilerFolders
    {
        /// <summary>
        /// Initializes the profiler folders from the command line arguments and the
        /// location of the profiler assembly.
        /// </summary>
        public static void Initialize(string[] args, Assembly profilerAssembly)
        {
            if (profilerAssembly != null)
            {
                try
                {
                    // CodeBase is a file URI, so it is parsed and its LocalPath taken before the
                    // directory is cut off. Any failure leaves _profilerAssemblyPath null, so
                    // GetAssemblyFolder returns an empty string and GetBasePath cannot fall back
                    // on the assembly folder.
                    Uri codeBase = new Uri(profilerAssembly.CodeBase, UriKind.Absolute);
                    _profilerAssemblyPath = Path.GetDirectoryName(codeBase.LocalPath);
                }
                catch (Exception)
                {
                }
            }

            if (args != null)
            {
                ArgumentReader parser = new ArgumentReader(args);

                if (parser.IsPresent(ArgumentKey.LogPath))
                {
                    // Despite its name, cachedApplicationDataDir holds the log folder that
                    // LogFolder reports. A LogPath argument with no value, or with a non-string
                    // value, selects the Logs folder under the user's local application data
                    // instead.
                    cachedApplicationDataDir = (parser.GetValue(ArgumentKey.LogPath) as string) ?? "";
                    if (cachedApplicationDataDir.Length == 0)
                    {
                        try
                        {
                            string profileAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            cachedApplicationDataDir = Path.Combine(profileAppData, @"GaltaVan\MemProfiler4\Logs");
                        }
                        catch (Exception)
                        {
                        }
                    }

                    string logPath = cachedApplicationDataDir;

                    // If the default folder could not be resolved, the path stays empty and the
                    // environment variable is not set.
                    if (logPath.Length > 0)
                    {
                        // Ensure that the logPath ends with a slash
                        if (logPath[logPath.Length - 1] != '\\')
                            logPath += '\\';

                        // The trailing backslash is added only for this variable; the field keeps
                        // the path as given. Processes started from this one afterwards inherit
                        // the variable.
                        Environment.SetEnvironmentVariable("NETProfiler_LogPath", logPath);
                    }
                }

                if (parser.IsPresent(ArgumentKey.NativeProfilerPath))
                {
                    // This value is stored as profilerBasePath32, which GetBitnessPath uses in
                    // preference to GetNativeBasePath.
                    profilerBasePath32 = parser.GetValue(ArgumentKey.NativeProfilerPath) as string;
                }
                if (parser.IsPresent(ArgumentKey.ProfilerPath))
                {
                    // A base path set here takes precedence over every registry lookup in
                    // GetBasePath, because those lookups run only while profilerBasePath is empty.
                    profilerBasePath = parser.GetValue(ArgumentKey.ProfilerPath) as string;
                }
                if (parser.IsPresent(ArgumentKey.ApplicationDataPath))
                {
                    // A non-empty value here stops LoadSettings from replacing applicationDataDir
                    // with the registry value or the base-path default.
                    applicationDataDir = parser.GetValue(ArgumentKey.ApplicationDataPath) as string;
                }
            }
        }

        /// <summary>
        /// Gets the folder where the 32-bit debugger engine is located.
        /// </summary>
        public static string DbgEngFolder
        {
            get
            {
                LoadSettings();
                // A debugger folder that failed validation or was never configured is reported as
                // an empty string rather than null.
                return dbgEngFolder ?? "";
            }
        }

        /// <summary>
        /// Gets or sets the folder where the 64-bit debugger engine is located.
        /// </summary>
        public static string DbgEng64Folder
        {
            get
            {
                LoadSettings();
                return dbgEng64Folder ?? "";
            }
            set
            {
                // Comparing against the property rather than the field makes LoadSettings run
                // first, so an unchanged value causes no registry write. If the first TrySetValue
                // call fails, the value is written again with the flag set to false.
                if (value != DbgEng64Folder)
                {
                    dbgEng64Folder = value;
                    if (!RegistryAccess.TrySetValue("DbgEng64Folder", dbgEng64Folder, true))
                        RegistryAccess.TrySetValue("DbgEng64Folder", dbgEng64Folder, false);
                }
            }
        }

        /// <summary>
        /// Gets the log folder, ending with a backslash, or an empty string if no log folder has been specified.
        /// </summary>
        public static string LogFolder
        {
            get
            {
                // This uses only what Initialize stored, with no registry lookup; it is null when
                // no LogPath argument was given. A stored value of C:\Logs is returned as
                // C:\Logs\.
                string logPath = cachedApplicationDataDir;
                if (logPath == null)
                    return "";

                if (logPath.Length > 0 && logPath[logPath.Length - 1] != '\\')
                    logPath += "\\";

                return logPath;
            }
        }

        /// <summary>
        /// Gets or sets whether symbols should be stored locally.
        /// </summary>
        public static bool UseLocalSymbolStore
        {
            get
            {
                LoadSettings();
                return storeSymbolsLocally;
            }
            set
            {
                if (storeSymbolsLocally != value)
                {
                    // The flag is stored as 1 or 0, and LoadSettings treats only exactly 1 as
                    // true.
                    storeSymbolsLocally = value;
                    RegistryAccess.SetValue("SymbolStoreLocation", value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// The local path to where profiler symbols are to be cached.
        /// </summary>
        public static string SymbolStoreCacheFolder
        {
            get
            {
                LoadSettings();
                return cachedStoreLocalCacheFolder;
            }
            set
            {
                if (cachedStoreLocalCacheFolder != value)
                {
                    // The cache keeps an empty string in place of null, matching what LoadSettings
                    // leaves when the value is absent.
                    cachedStoreLocalCacheFolder = value != null ? value : "";
                    RegistryAccess.SetValue("SymbolStoreCacheFolder", value);
                }
            }
        }

        /// <summary>
        /// Gets an array of additional folders where symbols should be searched for.
        /// </summary>
        public static string[] GetAdditionalSymbolFolders()
        {
            LoadSettings();
            // A copy is returned, so callers cannot change the cached array.
            return (string[])cachedAdditionalSymbolFolders.Clone();
        }

        /// <summary>
        /// Sets the additional folders where symbols should be searched for.
        /// </summary>
        public static void SetAdditionalSymbolFolders(string[] folders)
        {
            if (folders == null)
                cachedAdditionalSymbolFolders = new string[0];
            else
                cachedAdditionalSymbolFolders = (string[])folders.Clone();

            RegistryAccess.SetValue("AdditionalSymbolFolders", cachedAdditionalSymbolFolders);
        }

        /// <summary>
        /// Gets or sets the location of the data access library.
        /// </summary>
        public static DataAccessLibrary DataAccessLibraryLocation
        {
            get
            {
                LoadSettings();
                return cachedDataAccessLocation;
            }
            set
            {
                if (cachedDataAccessLocation != value)
                {
                    cachedDataAccessLocation = value;

                    // The enum is stored as its int value; LoadSettings casts any int found back
                    // to DataAccessLibrary.
                    RegistryAccess.SetValue("DataAccessLibraryLocation", (int)value);
                }
            }
        }

        ///<summary>
        /// Path of a configured data access DLL.
        /// </summary>
        public static string SpecifiedDataAccessFile
        {
            get
            {
                LoadSettings();
                return cachedDataAccessFile;
            }
            set
            {
                if (cachedDataAccessFile != value)
                {
                    cachedDataAccessFile = value != null ? value : "";
                    RegistryAccess.SetValue("SpecifiedDataAccessFile", cachedDataAccessFile);
                }
            }
        }

        /// <summary>
        /// Gets or sets the path of the SOS library.
        /// </summary>
        public static string SosFile
        {
            get
            {
                LoadSettings();
                return cachedSOSFile;
            }
            set
            {
                if (cachedSOSFile != value)
                {
                    cachedSOSFile = value ?? "";
                    RegistryAccess.SetValue("SosFile", cachedSOSFile);
                }
            }
        }

        /// <summary>
        /// Gets the internal application data folder of the profiler.
        /// </summary>
        public static string InternalApplicationData
        {
            get
            {
                LoadSettings();
                // After LoadSettings this holds, in order of preference, the ApplicationDataPath
                // argument, the user's InternalApplicationData value when in debug mode, or the
                // Application data folder under GetBasePath.
                return applicationDataDir;
            }
        }

        /// <summary>
        /// Gets the folder of the profiler assembly.
        /// </summary>
        /// <returns>The profiler assembly folder.</returns>
        internal static string GetAssemblyFolder()
        {
            // Empty when Initialize was never given an assembly or its location could not be
            // converted.
            return _profilerAssemblyPath ?? string.Empty;
        }

        /// <summary>
        /// Gets a common program data folder that can be used to store e.g. symbol files.
        /// </summary>
        public static string SymbolsCacheFolder
        {
            get
            {
                string allUsersAppData = FolderPaths.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The fixed subfolder is joined to the all-users application data folder, so every
                // user shares this cache.
                return Path.Combine(allUsersAppData, @"GaltaVan\MemProfiler4\SymbolsCache");
            }
        }

        /// <summary>
        /// Gets the roaming application data folder of the profiler for the current user.
        /// </summary>
        public static string UserProfilerFolder
        {
            get
            {
                string allUsersAppData = FolderPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(allUsersAppData, @"GaltaVan\MemProfiler4");
            }
        }

        /// <summary>
        /// Gets the local application data folder of the profiler for the current user.
        /// </summary>
        public static string LocalProfilerFolder
        {
            get
            {
                string allUsersAppData = FolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(allUsersAppData, @"GaltaVan\MemProfiler4");
            }
        }

        /// <summary>
        /// A list of the application data folders to be searched, with the
        /// first folder having the highest priority, and the last folder (the internal
        /// application data folder) having the lowest.
        /// </summary>
        public static ReadOnlyCollection<string> RoamingSearchPaths
        {
            get
            {
                // The list is built once, on first access; it copies the folder values at that
                // moment and is not rebuilt when they change. The first access also triggers
                // LoadSettings through InternalApplicationData.
                if (_symbolFoldersAll == null)
                    _symbolFoldersAll = new ReadOnlyCollection<string>
                        (new string[] { UserProfilerFolder, InternalApplicationData });

                return _symbolFoldersAll;
            }
        }
        /// <summary>
        /// A list of the local application data folders to be searched, with the
        /// first folder having the highest priority, and the last folder (the internal
        /// application data folder) having the lowest.
        /// </summary>
        public static ReadOnlyCollection<string> LocalSearchPaths
        {
            get
            {
                if (_symbolFoldersLocal == null)
                    _symbolFoldersLocal = new ReadOnlyCollection<string>
                        (new string[] { LocalProfilerFolder, InternalApplicationData });

                return _symbolFoldersLocal;
            }
        }

        /// <summary>
        /// Determines the root folder for the profiler. This is used to determine where to
        /// find the native profiler libraries.
        /// </summary>
        /// <returns></returns>
        public static string GetBasePath()
        {
            // The candidates are tried in this order: a value from Initialize or
            // InitializeBasePath, then in debug mode the user's BaseProfilerPath, then the
            // local-machine BaseProfilerPath, then the assembly folder. Whichever wins is kept in
            // profilerBasePath, so later calls skip the registry, and InitializeBasePath with a
            // different path then throws.
            if (ProfilerSettings.DebugMode && string.IsNullOrEmpty(profilerBasePath))
            {
                using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4", false))
                {
                    if (settingsKey != null)
                        profilerBasePath = (string)settingsKey.GetValue("BaseProfilerPath", null);
                }
            }

            if (string.IsNullOrEmpty(profilerBasePath))
            {
                using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(RegistryAccess.GetKeyPath(), false))
                {
                    if (settingsKey != null)
                        profilerBasePath = (string)settingsKey.GetValue("BaseProfilerPath", null);
                }
            }

            if (string.IsNullOrEmpty(profilerBasePath))
                profilerBasePath = _profilerAssemblyPath;

            // With no source available the call throws; LoadSettings calls this when no
            // application data folder is known, so the exception can surface from any getter that
            // loads settings.
            if (string.IsNullOrEmpty(profilerBasePath))
                throw new InvalidOperationException("Profiler base path not available.");

            return profilerBasePath;
        }

        /// <summary>
        /// Initialize the base paths used by the profiler.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="basePath32"></param>
        public static void InitializeBasePath(string basePath, string basePath32)
        {
            Guard.NotNull(basePath, "basePath");

            // Repeating the same base path is allowed, but once a base path is known, even one
            // GetBasePath found in the registry, a different one is rejected.
            if (!string.IsNullOrEmpty(profilerBasePath) && profilerBasePath != basePath)
                throw new InvalidOperationException("Cannot reinitialize the profiler base path");

            profilerBasePath = basePath;
            // The 32-bit path is always replaced, even with null, which sends GetBitnessPath back
            // to GetNativeBasePath.
            profilerBasePath32 = basePath32;
        }

        /// <summary>
        /// Determines the base path where the native profiler binaries are stored.
        /// The binaries for the native profiler are stored in different folders for
        /// 32 and 64-bit binaries.
        /// </summary>
        /// <returns></returns>
        public static string GetNativeBasePath(bool native64)
        {
            log.Debug("Getting native base path");
            string basePath = GetBasePath();
            // In debug mode a build-specific subfolder is inserted. IsDebuggable returns whether
            // this build counts as a release build, so a release build picks Release. For example,
            // base C:\P, debug mode, a release build and native64 give C:\P\Whidbey\Release\64Bit;
            // outside debug mode, 32-bit gives C:\P\32Bit.
            if (ProfilerSettings.DebugMode)
            {
                if (!ProfilerSettings.IsDebuggable())
                    basePath = Path.Combine(basePath, @"Whidbey\Debug");
                else
                    basePath = Path.Combine(basePath, @"Whidbey\Release");
            }

            if (native64)
            {
                basePath = Path.Combine(basePath, @"64Bit");
            }
            else
            {
                basePath = Path.Combine(basePath, @"32Bit");
            }
            log.Debug("Returning native base path: " + basePath);
            return basePath;
        }

        internal static string GetBitnessPath(bool native64)
        {
            // An explicit native profiler path gets only the bitness folder, with no debug
            // subfolders, so D:\N with native64 gives D:\N\64Bit.
            if (!string.IsNullOrEmpty(profilerBasePath32))
            {
                string basePath = profilerBasePath32;
                if (native64)
                {
                    basePath = Path.Combine(basePath, @"64Bit");
                }
                else
                {
                    basePath = Path.Combine(basePath, @"32Bit");
                }

                return basePath;
            }
            else
            {
                return GetNativeBasePath(native64);
            }
        }

        /// <summary>
        /// Gets the data files in the internal application data folder that match the pattern.
        /// </summary>
        internal static string[] GetDataFiles(string pattern, SearchOption options)
        {
            // The pattern must be relative and may carry a folder. Plugins\*.dll searches
            // InternalApplicationData\Plugins with the filter *.dll.
            if (string.IsNullOrEmpty(pattern))
                throw new ArgumentNullException("pattern");

            if (Path.IsPathRooted(pattern))
                throw new ArgumentException("DataFiles pattern path must not be rooted");

            string dirPart = Path.GetDirectoryName(pattern);
            string filePart = Path.GetFileName(pattern);

            string dllFilesDir = InternalApplicationData;
            if (dirPart.Length > 0)
                dllFilesDir = Path.Combine(dllFilesDir, dirPart);

            string[] dataFiles = null;

            // A missing folder and a non-critical I/O or access error both give an empty array;
            // only exceptions that ExceptionHelper.IsCritical reports are rethrown.
            try
            {
                if (Directory.Exists(dllFilesDir))
                    dataFiles = Directory.GetFiles(dllFilesDir, filePart);
            }
            catch (Exception e)
            {
                if (ExceptionHelper.IsCritical(e))
                    throw;
            }

            if (dataFiles == null)
                return new string[0];

            return dataFiles;
        }

        /// <summary>
        /// Returns the installed components registered with Windows Installer.
        /// </summary>
        public static InstalledComponent[] GetInstalledComponents()
        {
            InstalledComponent userComponent;
            InstalledComponent commonComponent;

            // The user candidates are reported with the Whidbey kind and the common ones with the
            // Marshal kind. When both are found, the common component comes first in the result.
            userComponent = LocateComponent(msiRegUserRegKeys, ComponentKind.Whidbey);
            commonComponent = LocateComponent(msiRegCommonRegKeys, ComponentKind.Marshal);

            if (userComponent != null)
            {
                if (commonComponent != null)
                    return new InstalledComponent[] { commonComponent, userComponent };
                else
                    return new InstalledComponent[] { userComponent };
            }
            else
            {
                if (commonComponent != null)
                    return new InstalledComponent[] { commonComponent };
                else
                    return GaltaVan.Collections.ArrayUtilities<InstalledComponent>.Empty;
            }
        }

        private static InstalledComponent LocateComponent(ComponentEntry[] candidates, ComponentKind kind)
        {
            // One buffer of 260 characters and one size variable are shared by all candidates. The
            // size goes to the MSI call by reference, so the call can update it.
            StringBuilder sb = new StringBuilder(260);
            int sizeProperty = sb.Capacity;
            bool nativeInvoked = false;

            foreach (ComponentEntry candidate in candidates)
            {
                INSTALLSTATE installState;
                // A candidate with a product code is looked up with MsiGetComponentPath for that
                // product; one without is looked up with MsiLocateComponent across all products.
                if (!string.IsNullOrEmpty(candidate.ProductCode))
                    installState = UnsafeNativeMethods.MsiGetComponentPath(candidate.ProductCode, candidate.ComponentId, sb, ref sizeProperty);
                else
                    installState = UnsafeNativeMethods.MsiLocateComponent(candidate.ComponentId, sb, ref sizeProperty);
                // Only a component installed locally or run from source counts; the first such
                // candidate ends the search, and any other state moves on to the next candidate.
                if (installState == INSTALLSTATE.INSTALLSTATE_LOCAL || installState == INSTALLSTATE.INSTALLSTATE_SOURCE)
                {
                    nativeInvoked = true;
                }
                else
                {
                    continue;
                }
                if (nativeInvoked == true)
                {
                    break;
                }
            }
            if (nativeInvoked == true)
            {
                string path = sb.ToString();
                // The file check applies only to the first matching candidate, so a path that no
                // longer exists gives null without trying later candidates.
                if (File.Exists(path))
                    return new InstalledComponent(path, kind);
            }
            return null;
        }

        /// <summary>
        /// The candidates are tried in array order: entries with a product code first, then entries
        /// with only a component id.
        /// </summary>
        private static readonly ComponentEntry[] msiRegUserRegKeys = new ComponentEntry[]
            {
                new ComponentEntry { ProductCode = "{D6B15AE6-B052-363E-B6BB-C4714CBA6509}", ComponentId = "{7172AED3-16C9-4203-BC29-1D45B0587F97}" },
                new ComponentEntry { ProductCode = "{6721AC10-3743-38F1-B178-C0EC6C9A4108}", ComponentId = "{7172AED3-16C9-4203-BC29-1D45B0587F97}" },
                new ComponentEntry { ComponentId = "{7172AED3-16C9-4203-BC29-1D45B0587F97}" },
                new ComponentEntry { ComponentId = "{F33C514B-5EA1-4B24-90FC-C67487B92096}" }
            };

        private static readonly ComponentEntry[] msiRegCommonRegKeys = new ComponentEntry[]{
                new ComponentEntry { ProductCode = "{93489CA8-6656-33A0-A5AC-E0EDEDB17C3E}", ComponentId = "{2A2D6138-57FF-4EB2-896E-53915595370A}" },
                new ComponentEntry { ProductCode = "{D6B15AE6-B052-363E-B6BB-C4714CBA6509}", ComponentId = "{2A2D6138-57FF-4EB2-896E-53915595370A}" },
                new ComponentEntry { ComponentId = "{2A2D6138-57FF-4EB2-896E-53915595370A}" }
            };

        #region Private data and functions
        /// <summary>
        /// The settings are read once. Debugger-engine folders from the local-machine key take
        /// precedence, and the user key only fills those still unset. Each candidate folder must
        /// pass FolderValidator.CheckDbgLocation for its bitness. settingsLoaded is set only at the
        /// end, so if GetBasePath throws, the next call runs the whole load again.
        /// </summary>
        private static void LoadSettings()
        {
            if (settingsLoaded) return;

            // Start by loading the settings from HKLM
            using (RegistryKey localMachinekey = Registry.LocalMachine.OpenSubKey(RegistryAccess.GetKeyPath()))
            {
                if (localMachinekey != null)
                {
                    string tmp = localMachinekey.GetValue("DbgEngFolder", null) as string;

                    if (tmp != null && FolderValidator.CheckDbgLocation(tmp, false))
                        dbgEngFolder = tmp;

                    tmp = localMachinekey.GetValue("DbgEng64Folder", null) as string;

                    if (tmp != null && FolderValidator.CheckDbgLocation(tmp, true))
                        dbgEng64Folder = tmp;
                }
            }

            // Then load the user specific settings
            using (RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4"))
            {
                if (settingsKey != null)
                {
                    // A registry override of the application data folder is honoured only in debug
                    // mode, and never over an ApplicationDataPath argument.
                    if (ProfilerSettings.DebugMode && string.IsNullOrEmpty(applicationDataDir))
                    {
                        applicationDataDir = settingsKey.GetValue("InternalApplicationData") as string;
                    }

                    if (dbgEngFolder == null)
                    {
                        string tmp = settingsKey.GetValue("DbgEngFolder", null) as string;

                        if (tmp != null && FolderValidator.CheckDbgLocation(tmp, false))
                            dbgEngFolder = tmp;
                    }

                    if (dbgEng64Folder == null)
                    {
                        string tmp = settingsKey.GetValue("DbgEng64Folder", null) as string;

                        if (tmp != null && FolderValidator.CheckDbgLocation(tmp, true))
                            dbgEng64Folder = tmp;
                    }

                    // A missing value reads as 0 and a non-int value keeps the current flag; only
                    // exactly 1 means store locally.
                    object val = settingsKey.GetValue("SymbolStoreLocation", (int)0);
                    if (val is int)
                        storeSymbolsLocally = ((int)val == 1);

                    cachedStoreLocalCacheFolder = settingsKey.GetValue("SymbolStoreCacheFolder") as string;

                    cachedDataAccessFile = settingsKey.GetValue("SpecifiedDataAccessFile") as string;

                    cachedAdditionalSymbolFolders = settingsKey.GetValue("AdditionalSymbolFolders") as string[];

                    cachedSOSFile = settingsKey.GetValue("SosFile") as string;

                    // When no location was ever saved, the default follows the symbol store
                    // setting: the MemProfiler directory if symbols are stored locally, otherwise
                    // the system default or most recent.
                    object dataAccess = settingsKey.GetValue("DataAccessLibraryLocation");
                    if (dataAccess is int)
                        cachedDataAccessLocation = (DataAccessLibrary)(int)dataAccess;
                    else
                        cachedDataAccessLocation =
                            storeSymbolsLocally ? DataAccessLibrary.MemProfilerDirectory : DataAccessLibrary.SystemDefaultOrMostRecent;
                }

                // These defaults apply even when the user key does not exist, so the string
                // getters never return null and the folder array is never null.
                if (cachedStoreLocalCacheFolder == null)
                    cachedStoreLocalCacheFolder = "";
                if (cachedDataAccessFile == null)
                    cachedDataAccessFile = "";
                if (cachedSOSFile == null)
                    cachedSOSFile = "";
                if (cachedAdditionalSymbolFolders == null)
                    cachedAdditionalSymbolFolders = new string[0];

                // Computing this fallback calls GetBasePath, which can store a registry or
                // assembly path in profilerBasePath and so fix the base path for later calls.
                if (string.IsNullOrEmpty(applicationDataDir))
                {
                    string basePath = GetBasePath();
                    if (ProfilerSettings.DebugMode)
                        applicationDataDir = Path.Combine(basePath, "Application data");
                    else
                        applicationDataDir = Path.Combine(basePath, "Application data");
                }
            }
            settingsLoaded = true;
        }

        private struct ComponentEntry
        {
            internal string ProductCode;
            internal string ComponentId;
        }

        static bool settingsLoaded;

        static string dbgEngFolder;
        static string dbgEng64Folder;

        /// <summary>
        /// Holds the log folder chosen by Initialize; LogFolder and the NETProfiler_LogPath
        /// variable both derive from it.
        /// </summary>
        static string cachedApplicationDataDir;
        /// <summary>
        /// Kept once GetBasePath or InitializeBasePath sets it; InitializeBasePath rejects a
        /// different value afterwards.
        /// </summary>
        static string profilerBasePath;
        static string profilerBasePath32;
        static string _profilerAssemblyPath;
        static bool storeSymbolsLocally;
        static DataAccessLibrary cachedDataAccessLocation;
        static string applicationDataDir;
        static ReadOnlyCollection<string> _symbolFoldersAll;
        static ReadOnlyCollection<string> _symbolFoldersLocal;

        static ILogger log = LoggerManager.GetLogger("GaltaVan.Profiler.ProfilerFolders");

        /// <summary>
        /// These start non-null so that the setters, which compare against them, work before
        /// LoadSettings has run.
        /// </summary>
        static string cachedStoreLocalCacheFolder = "";
        static string[] cachedAdditionalSymbolFolders = new string[0];
        static string cachedDataAccessFile = "";
		static string  cachedSOSFile = "";

        #endregion
    }
}
