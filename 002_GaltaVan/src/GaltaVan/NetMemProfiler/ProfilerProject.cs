using System;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Diagnostics;
using ActiveSession = GaltaVan.Profiler.ActiveSession;
using IgnoredIssueCollection = App.Analysis.IgnoredIssueCollection;
using InstanceDataCollectionRules = GaltaVan.Profiler.DataCollectionRuleCollection;
using ISessionFileTracker = GaltaVan.Profiler.ISessionFileTracker;
using ProfilerProjectSettings = GaltaVan.Profiler.ProfileProcessStartInfo;
using ProfilerSessionSettings = GaltaVan.Profiler.SessionSettings;
using SessionFileHeader = GaltaVan.Profiler.SessionFileHeader;

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Represents and handles a .NET Memory Profiler project. Can load/save XML based *.memprof project files.
    /// </summary>
    ///
    /// <example>
    /// <p>An example of an .NET Memory Profiler project:</p>
    /// <code escaped="true">
    ///<![CDATA[
    ///<?xml version="1.0" encoding="utf-8"?>
    ///<ProfilerProject>
    ///  <StartInfo>
    ///    <ProfilingType>Executable</ProfilingType>
    ///    <Path>DefaultApp.exe</Path>
    ///    <WorkingDirectory>c:\MyApp</WorkingDirectory>
    ///  </StartInfo>
    ///  <SessionSettings>
    ///    <SessionType>Standard</SessionType>
    ///    <StoreInstanceData>true</StoreInstanceData>
    ///  </SessionSettings>
    ///  <SessionFileHeaders>
    ///    <SessionFileHeader>
    ///      <FilePath>DefaultAppSnapshot_5-5-2010_3-13-47_PM.memdata</FilePath>
    ///      <FileType>Snapshot</FileType>
    ///      <ProfilingType>Executable</ProfilingType>
    ///      <SnapshotHeader>
    ///        <SnapshotSize>11415681</SnapshotSize>
    ///        <SnapshotType>Memory</SnapshotType>
    ///        <IsManuelSnapshot>true</IsManuelSnapshot>
    ///        <Description>Manual B&lt;br /&gt;&lt;i&gt;(2012-04-13 09:47:01)&lt;/i&gt;</Description>
    ///        <RetainSize>876</RetainSize>
    ///        <StackSize>1096</StackSize>
    ///        <CaptureTime>2010-05-05T15:13:48.8260000+02:00</CaptureTime>
    ///      </SnapshotHeader>
    ///    </SessionFileHeader>
    ///    <SessionFileHeader>
    ///      <FilePath>DefaultAppSession_5-5-2010_3-13-47_PM.memps</FilePath>
    ///      <FileType>Session</FileType>
    ///      <ProfilingType>Executable</ProfilingType>
    ///      <SessionHeader>
    ///        <ProcessModel>B64_MIX</ProcessModel>
    ///        <CaptureTime>2010-05-05T15:13:48.8780000+02:00</CaptureTime>
    ///      </SessionHeader>
    ///    </SessionFileHeader>
    ///  </SessionFileHeaders>
    ///</ProfilerProject>
    /// ]]>
    /// </code>
    /// </example>
    /// <seealso cref="SessionFileHeader"/>
    public partial class ProfilerProject : INotifyPropertyChanged
    {
        private ProfilerProjectSettings startInfo;
        private ProfilerSessionSettings sessionSettings;
        private InstanceDataCollectionRules dataCollectionRules;
        private IgnoredIssueCollection ignoredIssues;
        private FilterCollection filters;
        private ISessionFileTracker owner;

        private readonly string name;
        private bool dirty;
        private ArrayList sessionFileHeaders = new ArrayList();
        private ArrayList sessions = new ArrayList();
        private string filePath = "";

        private PropertyChangedEventHandler propertyChanged;
        private EventHandler afterDirtyHandler;
        private EventHandler dirtyHandler;


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProject"/> class.
        /// </summary>
        internal ProfilerProject( ISessionFileTracker owner, string name, ProfilerProjectSettings settings,
            ProfilerSessionSettings sessionSettings, InstanceDataCollectionRules dataCollectionRules )
        {
            // The name must be a valid file name because it stands in for the session name until
            // the first save.
            if( !InternalUtilities.IsValidChildFileName( name ) )
                throw new ArgumentException( "The provided name is not a valid file name." );

            this.owner = owner;
            this.name = name;
            // Inputs are cloned so the caller's instances are not changed or watched by this
            // project.
            this.startInfo = settings != null ? settings.Clone() : new ProfilerProjectSettings();
            this.sessionSettings = (sessionSettings != null ? sessionSettings.Clone() : new ProfilerSessionSettings());
            this.dataCollectionRules = dataCollectionRules != null ? dataCollectionRules.Clone() : new InstanceDataCollectionRules();
            this.ignoredIssues = new IgnoredIssueCollection();
            this.filters = new FilterCollection();

            // Events are hooked before dirty is set; a new project starts dirty because it has
            // never been saved.
            this.InitializeEvents();
            this.dirty = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProject"/> class from a project file.
        /// </summary>
        /// <param name="owner">The owner of the project.</param>
        /// <param name="filePath">The file path.</param>
        internal ProfilerProject( ISessionFileTracker owner, string filePath )
        {
            // The message text is passed as the parameter name and the parameter name as the
            // message.
            if( filePath == null )
                throw new ArgumentNullException( "filePath cannot be null.", "filePath" );

            this.owner = owner;

            try
            {
                Core.Serialization.ProfilerProject project;
                // Opened read-only with read sharing so other readers of the project file are not
                // blocked.
                using( FileStream fs = new FileStream( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ) )
                {
                    project = (Core.Serialization.ProfilerProject)XmlSerializerCache.Deserialize( fs, typeof( Core.Serialization.ProfilerProject ) );
                }

                this.startInfo = new ProfilerProjectSettings( project.StartInfo );
                this.sessionSettings = new ProfilerSessionSettings( project.SessionSettings );
                this.dataCollectionRules = new InstanceDataCollectionRules( project.InstanceDataCollectionRules );
                // Relative header paths are resolved against the project file's folder.
                this.sessionFileHeaders.AddRange( this.Initialize( project.SessionFileHeaders, Path.GetDirectoryName( filePath ) ) );

                // Older files may lack these sections, so null yields empty collections.
                if( project.IgnoredIssues != null )
                    this.ignoredIssues = new IgnoredIssueCollection( project.IgnoredIssues );
                else
                    this.ignoredIssues = new IgnoredIssueCollection();

                if( project.FilterDefinitions != null )
                    this.filters = new FilterCollection( project.FilterDefinitions );
                else
                    this.filters = new FilterCollection();

                // filePath is set only after loading fully succeeds; a loaded project starts
                // clean.
                this.filePath = filePath;
                this.InitializeEvents();
            }
            catch( FileNotFoundException )
            {
                // File-not-found, directory-not-found and XML errors (InvalidOperationException)
                // pass through unwrapped; every other non-fatal error becomes an IOException.
                throw; // No need to wrap
            }
            catch( DirectoryNotFoundException )
            {
                throw; // No need to wrap
            }
            catch( InvalidOperationException )
            {
                throw; // No need to wrap
            }
            catch( Exception ex )
            {
                if( ex.IsFatal() )
                    throw;

                throw new IOException( string.Format( CultureInfo.CurrentCulture,
                    "Failed to open profiler project at '{0}'.", filePath ), ex );
            }
        }
        #endregion

        /// <summary>
        /// Any change in these child objects marks the project dirty; the child instances are never
        /// replaced, so these hooks are made once per instance.
        /// </summary>
        private void InitializeEvents()
        {
            this.startInfo.PropertyChanged += StartInfoPropertyChanged;
            this.sessionSettings.SettingsChanged += SessionSettingsChanged;
            this.dataCollectionRules.OnChanged += DataCollectionRulesChanged;
            this.ignoredIssues.OnChanged += OnIgnoredIssuesChanged;
            this.filters.OnChanged += OnSessionDataFiltersChanged;
        }


        private void OnSessionDataFiltersChanged( object sender, EventArgs e )
        {
            this.OnDirty( "Filters" );
        }

        private void OnIgnoredIssuesChanged( object sender, EventArgs e )
        {
            this.OnDirty( "IgnoredIssues" );
        }

        private void StartInfoPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            this.OnDirty( "StartInfo" );
        }

        private void DataCollectionRulesChanged( object sender, EventArgs e )
        {
            this.OnDirty( "InstanceDataCollectionRules" );
        }

        private void SessionSettingsChanged( object sender, EventArgs e )
        {
            this.OnDirty( "Settings" );
        }

        /// <summary>
        /// Saves the <see cref="ProfilerProject"/> to the disk as an XML project file at <paramref name="filePath"/>.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public void Save( string filePath )
        {
            if( filePath == null )
                throw new ArgumentNullException( "filePath cannot be null.", "filePath" );

            try
            {
                // Writing goes straight to the target file, so a failure partway through can leave
                // a partly written file.
                using( XmlTextWriter w = new XmlTextWriter( filePath, System.Text.Encoding.UTF8 ) )
                {
                    w.Formatting = Formatting.Indented;
                    // Header paths are written relative to the folder of the new file path.
                    this.WriteData( w, Path.GetDirectoryName( filePath ) );
                }

                // Dirty is cleared only after the write succeeded, and Dirty is raised only when
                // the state really changed.
                bool oldDirty = this.dirty;
                this.dirty = false;
                if( this.filePath != filePath )
                {
                    this.filePath = filePath;
                    // FilePath is announced only when the path changes, as on a first save or Save
                    // As.
                    this.OnPropertyChanged( new PropertyChangedEventArgs( "FilePath" ) );
                }

                if( oldDirty )
                    this.OnDirty( EventArgs.Empty );
            }
            catch( Exception ex )
            {
                if( ex.IsFatal() )
                    throw;

                throw new IOException( string.Format( CultureInfo.CurrentCulture,
                    "Failed to save the profiler project to '{0}'.", filePath ), ex );
            }
        }

        private void WriteData( XmlWriter w, string projectFolder )
        {
            XmlSerializer serializer = XmlSerializerCache.GetFor( typeof( Core.Serialization.ProfilerProject ) );
            Core.Serialization.ProfilerProject profilerProject = this.CreateSerializationProject( projectFolder );
            serializer.Serialize( w, profilerProject );
        }

        private Core.Serialization.ProfilerProject CreateSerializationProject( string projectFolder )
        {
            return new Core.Serialization.ProfilerProject
            {
                StartInfo = this.startInfo.ToSerialized(),
                SessionSettings = this.sessionSettings.ToSerializable(),
                InstanceDataCollectionRules = this.dataCollectionRules.ToSerializable(),
                SessionFileHeaders = this.ToSerializedHeaders( projectFolder ),
                IgnoredIssues = this.ignoredIssues.ToSerializable(),
                FilterDefinitions = this.filters.ToSerializable()
            };
        }

        /// <summary>
        /// Headers are written with their paths relative to the project folder.
        /// </summary>
        private Core.Serialization.SessionFileHeader[] ToSerializedHeaders( string projectFolder )
        {
            List<Core.Serialization.SessionFileHeader> headers = new List<Core.Serialization.SessionFileHeader>();
            foreach( SessionFileHeader header in this.sessionFileHeaders )
                headers.Add( header.ToFileHeader( projectFolder ) );

            return headers.ToArray();
        }

        /// <summary>
        /// Each header is swapped for the owner's registered instance, so one file maps to one
        /// shared header object. Without an owner the headers are kept as read.
        /// </summary>
        private SessionFileHeader[] Initialize( Core.Serialization.SessionFileHeader[] sessionFileHeaders, string projectFolder )
        {
            List<SessionFileHeader> headers = new List<SessionFileHeader>();

            // A null header array throws here, and the loading constructor then wraps it in an
            // IOException.
            foreach( Core.Serialization.SessionFileHeader sessionFileHeader in sessionFileHeaders )
            {
                SessionFileHeader newHeader = new SessionFileHeader( owner, sessionFileHeader, projectFolder );
                if( owner != null )
                    newHeader = owner.RegisterSessionFile( newHeader );
                headers.Add( newHeader );
            }

            return headers.ToArray();
        }

        /// <summary>
        /// Gets the session headers.
        /// </summary>
        /// <returns>An array of session headers.</returns>
        public SessionFileHeader[] GetSessionHeaders()
        {
            return (SessionFileHeader[])sessionFileHeaders.ToArray( typeof( SessionFileHeader ) );
        }

        /// <summary>
        /// Adds the session file.
        /// </summary>
        /// <param name="file">The file.</param>
        public void AddSessionFile( string file )
        {
            // The header is loaded before the duplicate check, so a file that cannot be read is
            // not added.
            SessionFileHeader header = owner.LookupSessionFile( file );
            header.EnsureLoaded();

            // Equals, not reference equality, decides duplicates; a duplicate file is ignored and
            // leaves the project clean.
            foreach( SessionFileHeader existingHeader in sessionFileHeaders )
            {
                if( header.Equals( existingHeader ) )
                    return;
            }

            sessionFileHeaders.Add( header );
            this.OnDirty( true );
        }

        /// <summary>
        /// Removes the session file.
        /// </summary>
        /// <param name="header">The session file header.</param>
        public void RemoveSessionFile( SessionFileHeader header )
        {
            // The project's active session of this file is released before its header is removed
            // from the list.
            ActiveSession session = header.Source;
            if( session != null )
            {
                int sessionIndex = this.sessions.IndexOf( session );

                if( sessionIndex >= 0 )
                {
                    this.sessions.RemoveAt( sessionIndex );
                    session.Release();
                }
            }

            int index = this.IndexOf( header );
            if( index >= 0 )
            {
                this.sessionFileHeaders.RemoveAt( index );
                this.OnDirty( true );
            }
        }


        /// <summary>
        /// Adds an active session of this project and its session file. The project is not made
        /// dirty, since the file is not saved yet.
        /// </summary>
        internal void AddEntry( ActiveSession session )
        {
            this.sessionFileHeaders.Add( session.SessionFile );
            this.sessions.Add( session );
            this.OnDirty( false );
        }

        /// <summary>
        /// A null newHeader drops the old entry but does not force the dirty state.
        /// </summary>
        private void ReplaceSessionFile( SessionFileHeader oldHeader, SessionFileHeader newHeader )
        {
            int index = this.IndexOf( oldHeader );
            if( index >= 0 )
            {
                if( newHeader != null )
                {
                    // When newHeader is already listed elsewhere, that entry is removed first so
                    // the list holds no duplicates.
                    int newIndex = this.IndexOf( newHeader );
                    if( newIndex >= 0 && index != newIndex )
                    {
                        this.sessionFileHeaders.RemoveAt( newIndex );
                        // Removing an earlier entry shifts positions, so the old index has to be
                        // looked up again.
                        index = this.IndexOf( oldHeader ); // Must update old index
                    }
                    this.sessionFileHeaders[index] = newHeader;
                    this.OnDirty( true );
                }
                else
                {
                    this.sessionFileHeaders.RemoveAt( index );
                    this.OnDirty( false );
                }
            }
        }

        /// <summary>
        /// Uses Equals, so a matching header counts even if it is another instance.
        /// </summary>
        private int IndexOf( SessionFileHeader header )
        {
            if( header == null )
                return -1;

            for( int i = 0; i < sessionFileHeaders.Count; i++ )
            {
                if( header.Equals( this.sessionFileHeaders[i] ) )
                    return i;
            }
            return -1;
        }

        #region Public proeprties

        /// <summary>
        /// Gets the fully qualified name of the project file, or an empty string if the project has not been saved.
        /// </summary>
        /// <value>The fully qualified path of the project file.</value>
        public string ProjectFilePath
        {
            get { return this.filePath; }
        }

        /// <summary>
        /// Gets the name of the profiling session.
        /// </summary>
        /// <value>The name of the profiling session.</value>
        /// <remarks>The session name is taken from the <see cref="ProfilerProject.ProjectFilePath"/> property
        /// if the project has been saved. Otherwise the project name is used.
        /// </remarks>
        public string SessionName
        {
            get
            {
                // Example: "C:\p\App.memprof" gives "App.memprof"; before a save the constructor
                // name is used.
                if( filePath.Length > 0 )
                    return Path.GetFileName( filePath );
                else
                    return this.name;
            }
        }

        /// <summary>
        /// Gets the name of the profiling session without extension.
        /// </summary>
        /// <value>The name of the profiling session without extension.</value>
        /// <remarks>The session name is taken from the <see cref="ProfilerProject.ProjectFilePath"/> property
        /// if the project has been saved. Otherwise the project name is used.
        /// </remarks>
        public string SessionFileNameWithoutExtension
        {
            get
            {
                if( filePath.Length > 0 )
                    return Path.GetFileNameWithoutExtension( filePath );
                else
                    return this.name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is dirty.
        /// </summary>
        /// <value><c>true</c> if this instance is dirty; otherwise, <c>false</c>.</value>
        public bool IsDirty
        {
            get { return dirty; }
        }

        /// <summary>
        /// Gets the session settings.
        /// </summary>
        /// <value>The session settings.</value>
        public ProfilerSessionSettings SessionSettings
        {
            get { return sessionSettings; }
        }

        /// <summary>
        /// Gets the session settings (the same object as <see cref="SessionSettings"/>).
        /// </summary>
        public ProfilerSessionSettings Settings
        {
            get { return sessionSettings; }
        }

        /// <summary>
        /// Gets the start info.
        /// </summary>
        /// <value>The start info.</value>
        public ProfilerProjectSettings StartInfo
        {
            get { return this.startInfo; }
        }

        /// <summary>
        /// Gets the instance data collection settings.
        /// </summary>
        /// <value>The instance data collection settings.</value>
        public InstanceDataCollectionRules InstanceDataCollectionRules
        {
            get { return this.dataCollectionRules; }
        }

        /// <summary>
        /// Gets the ignored issues.
        /// </summary>
        /// <value>The ignored issues.</value>
        public IgnoredIssueCollection IgnoredIssues
        {
            get { return ignoredIssues; }
        }

        /// <summary>
        /// Gets the segment filters.
        /// </summary>
        /// <value>The segment filters.</value>
        public FilterCollection Filters
        {
            get { return filters; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged"/> event.
        /// </summary>
        protected void OnPropertyChanged( PropertyChangedEventArgs ev )
        {
            PropertyChangedEventHandler handler = this.propertyChanged;
            if( handler != null )
                handler( this, ev );
        }

        /// <summary>
        /// Raises the <see cref="E:Dirty"/> event.
        /// </summary>
        protected void OnDirty( EventArgs ev )
        {
            EventHandler handler = this.dirtyHandler;
            if( handler != null )
                handler( this, ev );
        }
        /// <summary>
        /// Raises the <see cref="E:AfterDirty"/> event.
        /// </summary>
        /// <param name="ev">An <see cref="System.EventArgs"/> that contains the event data.</param>
        protected void OnAfterDirty( EventArgs ev )
        {
            EventHandler handler = this.afterDirtyHandler;
            if( handler != null )
                handler( this, ev );
        }

        /// <summary>
        /// Raises the <see cref="E:AfterDirty"/> event, and the <see cref="E:Dirty"/> event if the dirty state changed.
        /// </summary>
        /// <param name="forceDirty">if set to <c>true</c> the project will be forced to dirty state if currently not.</param>
        private void OnDirty( bool forceDirty )
        {
            // oldDirty here means "was clean before", so Dirty fires only on a clean-to-dirty
            // change.
            bool oldDirty = false;
            if( forceDirty )
            {
                oldDirty = !this.dirty;
                this.dirty = true;
            }

            // AfterDirty always fires, even when nothing changed the dirty state.
            OnAfterDirty( EventArgs.Empty );

            if( oldDirty )
                OnDirty( EventArgs.Empty );
        }

        /// <summary>
        /// Child changes always raise PropertyChanged, but Dirty only on the first change after a
        /// clean state.
        /// </summary>
        private void OnDirty( string property )
        {
            bool wasClean = !this.dirty;
            this.dirty = true;
            this.OnPropertyChanged( new PropertyChangedEventArgs( property ) );

            if( wasClean )
                OnDirty( EventArgs.Empty );
        }


        /// <summary>
        /// Occurs when the dirty state of the project changes.
        /// </summary>
        public event EventHandler Dirty
        {
            // Same lock-free compare-and-swap subscription as the other events.
            add
            {
                EventHandler handler = this.dirtyHandler;
                EventHandler prev;
                do
                {
                    prev = handler;
                    EventHandler next = (EventHandler)Delegate.Combine( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.dirtyHandler, next, prev );
                }
                while( handler != prev );
            }
            remove
            {
                EventHandler handler = this.dirtyHandler;
                EventHandler prev;
                do
                {
                    prev = handler;
                    EventHandler next = (EventHandler)Delegate.Remove( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.dirtyHandler, next, prev );
                }
                while( handler != prev );
            }
        }

        /// <summary>
        /// Occurs when the session files of the project changed.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "It is well suited for a method." )]
        public event EventHandler AfterDirty
        {
            add
            {
                EventHandler handler = this.afterDirtyHandler;
                EventHandler prev;
                do
                {
                    prev = handler;
                    EventHandler next = (EventHandler)Delegate.Combine( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.afterDirtyHandler, next, prev );
                }
                while( handler != prev );
            }
            remove
            {
                EventHandler handler = this.afterDirtyHandler;
                EventHandler prev;
                do
                {
                    prev = handler;
                    EventHandler next = (EventHandler)Delegate.Remove( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.afterDirtyHandler, next, prev );
                }
                while( handler != prev );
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

        public override string ToString()
        {
            return this.SessionFileNameWithoutExtension;
        }
    }
}
