/*
 * Holds where debug symbols come from: the public Microsoft symbol server with a local cache
 * folder, plus any extra paths. BuildSearchPath combines them into one semicolon-separated search
 * path. The extra paths are cloned on the way in and out, so callers never hold the internal
 * array. Only the two property setters raise PropertyChanged.
 */
namespace Definitions
{
    using GaltaVan.Internal.Collections;
    using System;
    using System.ComponentModel;
    using System.Text;

    public class SymbolSettings : INotifyPropertyChanged
    {
        private bool useMicrosoftSymbolStore;
        private string symbolStoreCacheFolder;
        private string[] additionalSymbolPaths = ArrayUtilities<string>.Empty;

        public SymbolSettings()
        {
        }

        public SymbolSettings(bool useMicrosoftSymbolStore, string symbolStoreCacheFolder, string[] additionalSymbolPaths)
        {
            this.useMicrosoftSymbolStore = useMicrosoftSymbolStore;
            this.symbolStoreCacheFolder = symbolStoreCacheFolder ?? "";
            this.additionalSymbolPaths = (additionalSymbolPaths != null) ? ((string[]) additionalSymbolPaths.Clone()) : ArrayUtilities<string>.Empty;
        }

        public bool UseMicrosoftSymbolStore
        {
            get
            {
                return this.useMicrosoftSymbolStore;
            }
            set
            {
                if (value != this.useMicrosoftSymbolStore)
                {
                    this.useMicrosoftSymbolStore = value;
                    this.OnPropertyChanged("UseMicrosoftSymbolStore");
                }
            }
        }

        public string SymbolStoreCacheFolder
        {
            get
            {
                // The field is null after the default constructor or after assigning null; reads
                // turn that into an empty string.
                if (this.symbolStoreCacheFolder == null)
                {
                    return "";
                }
                return this.symbolStoreCacheFolder;
            }
            set
            {
                if (this.symbolStoreCacheFolder != value)
                {
                    this.symbolStoreCacheFolder = value;
                    this.OnPropertyChanged("SymbolStoreCacheFolder");
                }
            }
        }

        internal static string BuildSymbolPath(string cacheFolder)
        {
            if ((cacheFolder == null) || (cacheFolder.Length == 0))
            {
                // A null or empty folder falls back to a fixed subfolder under the user's
                // LocalApplicationData. The result has the SRV*cache*server form that symbol
                // loaders accept.
                cacheFolder = KnownFolders.GetPath(Environment.SpecialFolder.LocalApplicationData);
                cacheFolder = System.IO.Path.Combine(cacheFolder, @"GaltaVan\MemProfiler3\Symbols");
            }
            return ("SRV*" + cacheFolder + "*http://msdl.microsoft.com/download/symbols");
        }

        public string BuildSearchPath(bool allowSymbolServer)
        {
            StringBuilder sb = new StringBuilder();
            // The symbol-server form is used only when both the option and the caller allow it;
            // otherwise a non-empty cache folder is used as a plain directory. For example, with
            // the option on, the caller allowing it, cache C:\Sym and extra paths {D:\Pdb}, the
            // result is the SRV string for C:\Sym followed by ;D:\Pdb.
            if (this.useMicrosoftSymbolStore && allowSymbolServer)
            {
                sb.Append(BuildSymbolPath(this.symbolStoreCacheFolder));
            }
            else if (!string.IsNullOrEmpty(this.symbolStoreCacheFolder))
            {
                sb.Append(this.symbolStoreCacheFolder);
            }
            foreach (string path in this.additionalSymbolPaths)
            {
                // A separator is added only after existing text. With no first part, the result
                // starts directly with the first extra path, and with no extra paths it can be
                // empty.
                if (sb.Length > 0)
                {
                    sb.Append(";");
                }
                sb.Append(path);
            }
            return sb.ToString();
        }

        public string[] GetSearchPaths()
        {
            return (string[]) this.additionalSymbolPaths.Clone();
        }

        public void SetSearchPaths(string[] path)
        {
            // Raises no PropertyChanged, unlike the two property setters; null resets the paths to
            // an empty array.
            if (path == null)
            {
                this.additionalSymbolPaths = ArrayUtilities<string>.Empty;
            }
            else
            {
                this.additionalSymbolPaths = (string[]) path.Clone();
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
