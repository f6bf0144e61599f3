/*
 * Holds symbol lookup options: whether to use the public symbol server, a local cache folder, and
 * extra search paths. GetSymbolPath joins them into one semicolon-separated search path string.
 * The two scalar options raise PropertyChanged when they change, while the extra paths are copied
 * in and out as arrays, so callers cannot change the stored list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using GaltaVan;
using GaltaVan.Internal.Collections;

namespace ProfilerConfig
{
    #region SymbolSettings
    public class SymbolSettings : INotifyPropertyChanged
    {
        private bool useMicrosoftSymbolStore;
        private string symbolStoreCacheFolder;
        /// <summary>
        /// Starts as the shared empty array, so GetSymbolPath and GetExtraSymbolPaths never see
        /// null.
        /// </summary>
        private string[] extraSymbolPaths = ArrayUtilities<string>.Empty;
        private PropertyChangedEventHandler propertyChanged;

        #region SymbolSettings()
        public SymbolSettings()
        {
        }

        /// <summary>
        /// A null cache path becomes empty, and null search paths become an empty array; otherwise
        /// the given array is cloned.
        /// </summary>
        public SymbolSettings(bool a_useMicrosoftSymbolStore, string a_symbolStorePath, string[] a_symbolSearchPaths)
        {
            useMicrosoftSymbolStore = a_useMicrosoftSymbolStore;
            symbolStoreCacheFolder = a_symbolStorePath ?? "";
            extraSymbolPaths = a_symbolSearchPaths != null ? (string[])a_symbolSearchPaths.Clone() : ArrayUtilities<string>.Empty;
        }
        #endregion SymbolSettings()

        #region UseMicrosoftSymbolStore
        public bool UseMicrosoftSymbolStore
        {
            get { return useMicrosoftSymbolStore; }
            set
            {
                if (value != useMicrosoftSymbolStore)
                {
                    useMicrosoftSymbolStore = value;
                    OnPropertyChanged("UseMicrosoftSymbolStore");
                }
            }
        }
        #endregion UseMicrosoftSymbolStore

        #region SymbolStoreCacheFolder
        public string SymbolStoreCacheFolder
        {
            // The getter returns empty for null, while the setter stores the value as given, null
            // included.
            get { return symbolStoreCacheFolder ?? ""; }
            set
            {
                if (symbolStoreCacheFolder != value)
                {
                    symbolStoreCacheFolder = value;
                    OnPropertyChanged("SymbolStoreCacheFolder");
                }
            }
        }
        /// <summary>
        /// With a null or empty argument, a Symbols folder under local application data is used as
        /// the cache. The result has the form "SRV*" + cache + "*" + server URL; for example,
        /// "C:\Sym" gives "SRV*C:\Sym*" followed by the server address.
        /// </summary>
        internal static string BuildSymbolServerPath(string symStorePath)
        {
            if (symStorePath == null || symStorePath.Length == 0)
            {
                // Use %LOCALAPPDATA%\GaltaVan\MemProfiler3\Symbols as the symbol store path.
                symStorePath = FolderLocator.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                symStorePath = System.IO.Path.Combine(symStorePath, @"GaltaVan\MemProfiler3\Symbols");

            }

            return @"SRV*" + symStorePath + "*http://msdl.microsoft.com/download/symbols";
        }
        #endregion SymbolStoreCacheFolder

        #region SymbolSearchPath
        /// <summary>
        /// Returns the search path in a format suitable as symbol search path/name.
        /// </summary>
        public string GetSymbolPath(bool includeExternalSymbolSources)
        {
            StringBuilder retVal = new StringBuilder();

            // The server entry is added only when the option is on and the caller allows external
            // sources; otherwise a set cache folder is used alone as a plain search path.
            if (useMicrosoftSymbolStore && includeExternalSymbolSources != false)
            {
                retVal.Append(BuildSymbolServerPath(symbolStoreCacheFolder));
            }
            else if (!string.IsNullOrEmpty(symbolStoreCacheFolder))
            {
                retVal.Append(symbolStoreCacheFolder);
            }

            foreach (string path in extraSymbolPaths)
            {
                // The separator goes only between entries; for example, cache "C:\Sym" with the
                // server off and extras "D:\a" and "D:\b" gives "C:\Sym;D:\a;D:\b", and with
                // nothing set the result is empty.
                if (retVal.Length > 0)
                {
                    retVal.Append(";");
                }
                retVal.Append(path);
            }

            return retVal.ToString();
        }

        public string[] GetExtraSymbolPaths()
        {
            // Returns a copy, so changes to the result do not reach the stored paths.
            return (string[])extraSymbolPaths.Clone();
        }

        public void SetExtraSymbolPaths(string[] value)
        {
            // Replacing the extra paths raises no PropertyChanged event.
            if (value == null)
                extraSymbolPaths = ArrayUtilities<string>.Empty;
            else
                extraSymbolPaths = (string[])value.Clone();
        }
        #endregion SymbolSearchPath

        #region OnPropertyChanged()
        private void OnPropertyChanged(string propertyName)
        {
            if (propertyChanged != null)
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion OnPropertyChanged()

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler preValue, value2;
                value2 = propertyChanged;
                // Same lock-free pattern as the remove accessor: retry the compare-exchange until
                // no other thread changed the delegate in between.
                do
                {
                    preValue = value2;
                    PropertyChangedEventHandler value3 =
                          (PropertyChangedEventHandler)
                          Delegate.Combine(preValue, value);
                    value2 = System.Threading.Interlocked.CompareExchange(
                       ref propertyChanged,
                       value3,
                       preValue
                       );
                }
                while (value2 != preValue);
            }
            remove
            {
                PropertyChangedEventHandler preValue, value2;
                value2 = propertyChanged;
                do
                {
                    preValue = value2;
                    PropertyChangedEventHandler value3 =
                          (PropertyChangedEventHandler)
                          Delegate.Remove(preValue, value);
                    value2 = System.Threading.Interlocked.CompareExchange(
                       ref propertyChanged,
                       value3,
                       preValue
                       );
                }
                while (value2 != preValue);
            }
        }
        #endregion PropertyChanged
    }
    #endregion SymbolSettings
}
