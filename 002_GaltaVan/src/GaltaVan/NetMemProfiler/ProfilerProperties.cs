using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;

using GaltaVan.Collections;

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Class representing symbol store properties.
    /// </summary>
    public class ProfilerSymbolStore : INotifyPropertyChanged
    {
        /// <summary>
        /// Settings for building a symbol search path from the Microsoft store, a cache folder and
        /// extra paths.
        /// </summary>
        private bool useMicrosoftSymbolStore;
        private string symbolStoreCacheFolder;
        private string[] otherSymbolPaths = ArrayUtilities<string>.Empty;
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Creates a new instance of the <see cref="ProfilerSymbolStore"/> class.
        /// </summary>
        public ProfilerSymbolStore()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ProfilerSymbolStore"/> class.
        /// </summary>
        /// <param name="useMicrosoftStore">Should the Microsoft symbol be included in the symbol path?</param>
        /// <param name="cacheFolder">The folder to use as the local cache for downloaded symbols</param>
        /// <param name="otherPaths">The other path to include in the symbol path</param>
        public ProfilerSymbolStore( bool useMicrosoftStore, string cacheFolder, string[] otherPaths )
        {
            this.useMicrosoftSymbolStore = useMicrosoftStore;
            this.symbolStoreCacheFolder = (cacheFolder != null ? cacheFolder : "");
            // The array is cloned so later changes to the caller's array do not reach this
            // instance.
            this.otherSymbolPaths = (otherPaths != null ? (string[])otherPaths.Clone() : ArrayUtilities<string>.Empty);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Microsoft symbol store should be included in the symbol path.
        /// </summary>
        public bool UseMicrosoftSymbolStore
        {
            get { return this.useMicrosoftSymbolStore; }
            set
            {
                if( value != this.useMicrosoftSymbolStore )
                {
                    this.useMicrosoftSymbolStore = value;
                    this.OnPropertyChanged( "UseMicrosoftSymbolStore" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the symbol store cache folder.
        /// </summary>
        public string SymbolStoreCacheFolder
        {
            get
            {
                // A null folder is reported as "" because the setter accepts null.
                if( this.symbolStoreCacheFolder == null )
                    return "";
                else
                    return this.symbolStoreCacheFolder;
            }
            set
            {
                if( this.symbolStoreCacheFolder != value )
                {
                    this.symbolStoreCacheFolder = value;
                    this.OnPropertyChanged( "SymbolStoreCacheFolder" );
                }
            }
        }

        internal static string GetMicrosoftSymbolStore( string cacheFolder )
        {
            if( cacheFolder == null || cacheFolder.Length == 0 )
            {
                cacheFolder = InternalUtilities.GetSpecialFolder( Environment.SpecialFolder.LocalApplicationData );
                cacheFolder = System.IO.Path.Combine( cacheFolder, "GaltaVan\\MemProfiler3\\Symbols" );
            }

            return "SRV*" + cacheFolder + "*http://msdl.microsoft.com/download/symbols";
        }

        /// <summary>
        /// Gets the symbol path.
        /// </summary>
        /// <param name="includeMicrosoftSymbolStore">A value indicating whether the Microsoft symbol store path should be included if <see cref="UseMicrosoftSymbolStore"/> is true.
        /// Normally you should set this parameter to true.</param>
        /// <returns>The symbol path.</returns>
        /// <remarks>
        /// New 3.5.0: This method previously didn't include the Microsoft symbol store, even if <see cref="UseMicrosoftSymbolStore"/> was true.
        /// </remarks>
        public string GetSymbolPath( bool includeMicrosoftSymbolStore )
        {
            StringBuilder sb = new StringBuilder();

            // When the store is used, the cache folder is part of the SRV entry; otherwise the
            // folder alone is listed as a plain path.
            if( this.useMicrosoftSymbolStore && includeMicrosoftSymbolStore != false )
            {
                sb.Append( GetMicrosoftSymbolStore( this.symbolStoreCacheFolder ) );
            }
            else if( !string.IsNullOrEmpty( this.symbolStoreCacheFolder ) )
                sb.Append( this.symbolStoreCacheFolder );

            // Entries are joined with ';' and no leading separator. Example: folder "C:\s" and
            // paths {"D:\p"} give "C:\s;D:\p".
            foreach( string symbolFolder in this.otherSymbolPaths )
            {
                if( sb.Length > 0 )
                    sb.Append( ";" );

                sb.Append( symbolFolder );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets an array of the other symbol sources.
        /// </summary>
        /// <returns>The array of other symbol sources.</returns>
        public string[] GetOtherSymbolPaths()
        {
            // Returns a copy so callers cannot change the stored array.
            return (string[])otherSymbolPaths.Clone();
        }

        /// <summary>
        /// Sets the other symbol paths.
        /// </summary>
        /// <param name="symbolPaths">The symbol paths.</param>
        public void SetOtherSymbolPaths( string[] symbolPaths )
        {
            // Raises no PropertyChanged, so listeners are not told about path changes.
            if( symbolPaths == null )
                this.otherSymbolPaths = ArrayUtilities<string>.Empty;
            else
                this.otherSymbolPaths = (string[])symbolPaths.Clone();
        }


        #region INotifyPropertyChange Members

        private void OnPropertyChanged( string property )
        {
            // The field is read twice, so a handler removed by another thread between the check
            // and the call could make this call null.
            if( this.propertyChanged != null )
            {
                this.propertyChanged( this, new PropertyChangedEventArgs( property ) );
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler prev;
                do
                {
                    prev = handler;
                    PropertyChangedEventHandler next = (PropertyChangedEventHandler)Delegate.Combine( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.propertyChanged, next, prev );
                }
                while( handler != prev );
            }
            remove
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler prev;
                do
                {
                    prev = handler;
                    PropertyChangedEventHandler next = (PropertyChangedEventHandler)Delegate.Remove( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.propertyChanged, next, prev );
                }
                while( handler != prev );
            }
        }

        #endregion
    }
}
