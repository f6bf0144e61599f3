using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace Profiling
{
	/// <summary>
	/// Symbol search settings. Only the two property setters raise PropertyChanged; SetSearchPaths
	/// does not.
	/// </summary>
	public class SymbolOptions : INotifyPropertyChanged
	{
		private bool useMicrosoftSymbolStore;

		private string symbolStoreCacheFolder;

		private string[] customSymbolPaths = GaltaVan.Collections.ArrayUtilities<string>.Empty;

		/// <summary>
		/// Creates an instance of the SymbolOptions class.
		/// </summary>
		public SymbolOptions()
		{
		}

		/// <summary>
		/// Creates an instance of the SymbolOptions class with the specific settings.
		/// </summary>
		/// <param name="useMicrosoftSymbolStore"></param>
		/// <param name="symbolStoreCacheFolder"></param>
		/// <param name="customSymbolip"></param>
		public SymbolOptions(bool useMicrosoftSymbolStore, string symbolStoreCacheFolder, string[] customSymbolip)
		{
			this.useMicrosoftSymbolStore = useMicrosoftSymbolStore;
			this.symbolStoreCacheFolder = symbolStoreCacheFolder ?? "";
			// The array is cloned so later changes by the caller do not affect these options. Null
			// arguments become empty values.
			this.customSymbolPaths = customSymbolip != null ? (string[])customSymbolip.Clone() : GaltaVan.Collections.ArrayUtilities<string>.Empty;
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

		/// <summary>
		/// Gets or sets the folder to used by the symbol store cache.
		/// </summary>
		/// <remarks>
		/// <para>If this is an empty string a folder below the local application data folder
		/// is used.</para>
		/// </remarks>
		public string SymbolStoreCacheFolder
		{
			get
			{
				// The setter accepts null, so the getter turns a null field into an empty string.
				if (this.symbolStoreCacheFolder == null)
					return "";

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

		/// <summary>
		/// A null or empty argument selects the default folder under local application data. If the
		/// folder cannot be created, an empty string is returned.
		/// </summary>
		internal static string EnsureCacheFolder(string symbolFolder)
		{
			if (symbolFolder == null || symbolFolder.Length == 0)
			{
				symbolFolder = PathHelper.X(Environment.SpecialFolder.LocalApplicationData);
				symbolFolder = Path.Combine(symbolFolder, @"GaltaVan\MemProfiler4\Symbols");
			}

			try
			{
				Directory.CreateDirectory(symbolFolder);
			}
			catch (Exception)
			{
				symbolFolder = String.Empty;
			}

			return symbolFolder;
		}

		public string BuildSymbolPath(bool includeMicrosoftSymbolStore)
		{
			StringBuilder symbolPath = new StringBuilder();

			// With the store enabled, the full server form is used. When the caller excludes the
			// store, only the cache folder is added.
			if (this.useMicrosoftSymbolStore && (includeMicrosoftSymbolStore != false))
			{
				symbolPath.Append(SymbolOptions.BuildServerSymbolPath(this.symbolStoreCacheFolder));
			}
			else if (this.useMicrosoftSymbolStore)
			{ // Just for caching Microsoft symbols it self...
				string symbolFolder = EnsureCacheFolder(this.symbolStoreCacheFolder);

				symbolPath.Append(symbolFolder);
			}

			// Custom paths are joined with ';', with no leading separator. Example: cache folder
			// C:\Sym plus paths A and B gives "C:\Sym;A;B".
			foreach(string sym in this.customSymbolPaths)
			{
				if (symbolPath.Length > 0)
				{
					symbolPath.Append(";");
				}

				symbolPath.Append(sym);
			}

			return symbolPath.ToString();
		}

		internal static string BuildServerSymbolPath(string symbolFolder)
		{
			symbolFolder = EnsureCacheFolder(symbolFolder);

			// The result has the form SRV*<cache folder>*<server>.
			return @"SRV*" + symbolFolder + @"*http://msdl.microsoft.com/download/symbols";
		}

		/// <summary>
		/// Gets the list of custom symbol urls.
		/// </summary>
		/// <returns></returns>
		public string[] GetSearchPaths()
		{
			// A copy is returned, so changes to it do not alter these options.
			return (string[])this.customSymbolPaths.Clone();
		}

		/// <summary>
		/// Null clears the list. No change event is raised.
		/// </summary>
		public void SetSearchPaths(string[] customSymbols)
		{
			if (customSymbols == null)
			{
				this.customSymbolPaths = GaltaVan.Collections.ArrayUtilities<string>.Empty;
			}
			else
			{
				this.customSymbolPaths = (string[])customSymbols.Clone();
			}
		}

		private void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
