/*
 * ProfilerProject2 is a profiler project that groups start settings, session settings, data
 * collection rules, ignored issues, filter definitions, the project's session files and the live
 * sessions added to it. A project is either created new, unsaved and marked modified, or loaded
 * from an XML file through the serialization model. Change events from each owned settings object
 * funnel into SetModified, and adding or replacing session files goes through RaiseContentChanged.
 * Both raise DirtyChanged only on the move from clean to modified, while Save writes the file and
 * clears the flag. ContentChanged and DirtyChanged are raised through the host's event dispatcher,
 * but PropertyChanged is raised directly on the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Serialization = GaltaVan.NetMemProfiler.Core.Serialization;

namespace GraphLib
{
    public partial class ProfilerProject2 : INotifyPropertyChanged
    {
        /// <summary>
        /// Filled once by the static constructor before any project is created.
        /// </summary>
        private static readonly object s_Defaults;

        private readonly ProfilerHost m_Host;
        private readonly string m_Name;
        private readonly ProcessStartSettings m_StartInfo;
        private readonly SessionSettingsModel m_SessionSettings;
        private readonly DataCollectionRuleSet m_DataCollectionRules;
        private readonly IgnoredIssueSet m_IgnoredIssues;
        private readonly FilterDefinitionSet m_Filters;
        /// <summary>
        /// Holds the project's SessionFile entries, including the files of the live sessions in
        /// m_Sessions.
        /// </summary>
        private readonly ArrayList m_SessionFiles = new ArrayList();
        private readonly ArrayList m_Sessions = new ArrayList();
        private string m_FilePath = String.Empty;
        /// <summary>
        /// True from creation until the first successful save. A loaded project starts false.
        /// </summary>
        private bool m_IsModified;

        static ProfilerProject2()
        {
            s_Defaults = ProfilerDefaults.GetDefaults();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler ContentChanged;

        public event EventHandler DirtyChanged;

        /// <summary>
        /// The project keeps its own Duplicate of the start settings and the Clone of the session
        /// settings and rules, or fresh defaults when null is passed. It starts modified because it
        /// has never been written to disk.
        /// </summary>
        internal ProfilerProject2(ProfilerHost host, string name, ProcessStartSettings startInfo,
            SessionSettingsModel settings, DataCollectionRuleSet dataCollectionRules)
        {
            if (!PathValidator.IsValidFileName(name))
                throw new ArgumentException("The provided name is not a valid file name.");

            m_Host = host;
            m_Name = name;
            m_StartInfo = startInfo != null ? startInfo.Duplicate() : new ProcessStartSettings();
            m_SessionSettings = settings != null ? settings.Clone() : new SessionSettingsModel();
            m_DataCollectionRules = dataCollectionRules != null ? dataCollectionRules.Clone() : new DataCollectionRuleSet();
            m_IgnoredIssues = new IgnoredIssueSet();
            m_Filters = new FilterDefinitionSet();
            AttachHandlers();
            m_IsModified = true;
        }

        /// <summary>
        /// Missing-file, missing-directory and InvalidOperationException errors propagate
        /// unchanged. Any other non-critical failure while reading or building the project is
        /// wrapped in an IOException naming the path. The null check sits outside the try, so it is
        /// never wrapped.
        /// </summary>
        internal ProfilerProject2(ProfilerHost host, string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath", "filePath cannot be null.");

            m_Host = host;
            try
            {
                Serialization.ProfilerProject project = null;
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    project = (Serialization.ProfilerProject)ProjectSerializer.Deserialize(stream, typeof(Serialization.ProfilerProject));
                }

                m_StartInfo = new ProcessStartSettings(project.StartInfo);
                m_SessionSettings = new SessionSettingsModel(project.SessionSettings);
                m_DataCollectionRules = new DataCollectionRuleSet(project.InstanceDataCollectionRules);
                // Session file paths are resolved against the project file's directory.
                m_SessionFiles.AddRange(CreateSessionFiles(project.SessionFileHeaders, Path.GetDirectoryName(filePath)));
                // Older files may lack these sections, so absent ignored issues or filters become
                // empty sets.
                if (project.IgnoredIssues != null)
                    m_IgnoredIssues = new IgnoredIssueSet(project.IgnoredIssues);
                else
                    m_IgnoredIssues = new IgnoredIssueSet();

                if (project.FilterDefinitions != null)
                    m_Filters = new FilterDefinitionSet(project.FilterDefinitions);
                else
                    m_Filters = new FilterDefinitionSet();

                m_FilePath = filePath;
                // Handlers are attached only after every field is built, so loading itself never
                // marks the project modified.
                AttachHandlers();
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (ExceptionFilter.IsCritical(ex))
                    throw;

                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", filePath), ex);
            }
        }

        /// <summary>
        /// Every change in an owned settings object reaches SetModified with the project-level
        /// property name.
        /// </summary>
        private void AttachHandlers()
        {
            m_StartInfo.PropertyChanged += OnStartInfoChanged;
            m_SessionSettings.Changed += OnSettingsChanged;
            m_DataCollectionRules.Changed += OnDataCollectionRulesChanged;
            m_IgnoredIssues.Changed += OnIgnoredIssuesChanged;
            m_Filters.Changed += OnFiltersChanged;
        }

        private void OnFiltersChanged(object sender, EventArgs e)
        {
            SetModified("Filters");
        }

        private void OnIgnoredIssuesChanged(object sender, EventArgs e)
        {
            SetModified("IgnoredIssues");
        }

        private void OnStartInfoChanged(object sender, PropertyChangedEventArgs e)
        {
            SetModified("StartInfo");
        }

        private void OnDataCollectionRulesChanged(object sender, EventArgs e)
        {
            SetModified("InstanceDataCollectionRules");
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            SetModified("Settings");
        }

        public void Save(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath", "filePath cannot be null.");

            try
            {
                // The writer is closed in the finally block. The modified flag and FilePath change
                // below only if writing and closing succeed.
                XmlTextWriter writer = new XmlTextWriter(filePath, Encoding.UTF8);
                try
                {
                    writer.Formatting = Formatting.Indented;
                    WriteProject(writer, Path.GetDirectoryName(filePath));
                }
                finally
                {
                    writer.Close();
                }

                // Saving under a new path moves the project there and raises PropertyChanged for
                // FilePath. DirtyChanged fires only if the project had been modified.
                bool wasModified = m_IsModified;
                m_IsModified = false;
                if (m_FilePath != filePath)
                {
                    m_FilePath = filePath;
                    OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
                }
                if (wasModified)
                    OnDirtyChanged(EventArgs.Empty);
            }
            catch (Exception ex)
            {
                if (ExceptionFilter.IsCritical(ex))
                    throw;

                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", filePath), ex);
            }
        }

        private void WriteProject(XmlWriter writer, string directory)
        {
            XmlSerializer serializer = XmlSerializers.GetSerializer(typeof(Serialization.ProfilerProject));
            // The target directory is passed on so session file headers can be written relative to
            // where the project is saved.
            Serialization.ProfilerProject project = CreateSerializationData(directory);
            serializer.Serialize(writer, project);
        }

        private Serialization.ProfilerProject CreateSerializationData(string directory)
        {
            Serialization.ProfilerProject project = new Serialization.ProfilerProject();
            project.StartInfo = m_StartInfo.ToSerializable();
            project.SessionSettings = m_SessionSettings.ToSerializable();
            project.InstanceDataCollectionRules = m_DataCollectionRules.ToSerializable();
            project.SessionFileHeaders = GetSessionFileHeaders(directory);
            project.IgnoredIssues = m_IgnoredIssues.ToSerializable();
            project.FilterDefinitions = m_Filters.ToSerializable();
            return project;
        }

        /// <summary>
        /// Matches by reference, so it finds only a session whose SessionFile is that exact
        /// instance. It returns null when none matches.
        /// </summary>
        private ProfilerSession FindSession(SessionFile sessionFile)
        {
            foreach (ProfilerSession session in m_Sessions)
            {
                if (ReferenceEquals(session.SessionFile, sessionFile))
                    return session;
            }
            return null;
        }

        private SessionFile[] CreateSessionFiles(Serialization.SessionFileHeader[] headers, string directory)
        {
            List<SessionFile> sessionFiles = new List<SessionFile>();
            foreach (Serialization.SessionFileHeader header in headers)
            {
                SessionFile sessionFile = new SessionFile(m_Host, header, directory);
                // The instance the cache returns is kept in place of the new one.
                sessionFile = m_Host.GetSessionFileCache().Intern(sessionFile);
                sessionFiles.Add(sessionFile);
            }
            return sessionFiles.ToArray();
        }

        public SessionFile[] GetSessionFiles()
        {
            return (SessionFile[])m_SessionFiles.ToArray(typeof(SessionFile));
        }

        public void AddSessionFromFile(string filePath)
        {
            SessionFile sessionFile = m_Host.GetSessionFileCache().Load(filePath);
            // Verify runs before the duplicate check, so an invalid file is rejected even if it
            // matches one already listed.
            sessionFile.Verify();
            foreach (SessionFile existingFile in m_SessionFiles)
            {
                // A file equal to one already listed is ignored silently: no add and no events.
                if (sessionFile.Equals(existingFile))
                    return;
            }
            m_SessionFiles.Add(sessionFile);
            RaiseContentChanged(true);
        }

        /// <summary>
        /// A live session is recorded without marking the project modified, and the project
        /// subscribes to its progress and completion events.
        /// </summary>
        internal void AddEntry(ProfilerSession session)
        {
            m_SessionFiles.Add(session.SessionFile);
            m_Sessions.Add(session);
            session.AnalysisOptions += new ProgressEventHandler(OnSessionProgress);
            session.CreateToken += new CompletedEventHandler(OnSessionCompleted);
            RaiseContentChanged(false);
        }

        /// <summary>
        /// Replacing a file marks the project modified; removing it with a null newFile only raises
        /// ContentChanged. An oldFile not in the list does nothing.
        /// </summary>
        private void ReplaceSessionFile(SessionFile oldFile, SessionFile newFile)
        {
            int index = IndexOfSessionFile(oldFile);
            if (index >= 0)
            {
                if (newFile != null)
                {
                    m_SessionFiles[index] = newFile;
                    RaiseContentChanged(true);
                }
                else
                {
                    m_SessionFiles.RemoveAt(index);
                    RaiseContentChanged(false);
                }
            }
        }

        /// <summary>
        /// Uses Equals rather than reference identity. It returns -1 for null or when no entry
        /// matches.
        /// </summary>
        private int IndexOfSessionFile(SessionFile sessionFile)
        {
            if (sessionFile == null)
                return -1;

            for (int i = 0; i < m_SessionFiles.Count; i++)
            {
                if (sessionFile.Equals(m_SessionFiles[i]))
                    return i;
            }
            return -1;
        }

        public string FilePath
        {
            get { return m_FilePath; }
        }

        /// <summary>
        /// A project that was never saved or loaded has no path and shows the name it was created
        /// with.
        /// </summary>
        public string FileName
        {
            get
            {
                if (m_FilePath.Length > 0)
                    return Path.GetFileName(m_FilePath);
                return m_Name;
            }
        }

        public string FileNameWithoutExtension
        {
            get
            {
                if (m_FilePath.Length > 0)
                    return Path.GetFileNameWithoutExtension(m_FilePath);
                return m_Name;
            }
        }

        public bool IsModified
        {
            get { return m_IsModified; }
        }

        public SessionSettingsModel SessionSettings
        {
            get { return m_SessionSettings; }
        }

        public ProcessStartSettings StartInfo
        {
            get { return m_StartInfo; }
        }

        public DataCollectionRuleSet DataCollectionRules
        {
            get { return m_DataCollectionRules; }
        }

        public IgnoredIssueSet IgnoredIssues
        {
            get { return m_IgnoredIssues; }
        }

        public FilterDefinitionSet Filters
        {
            get { return m_Filters; }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        protected void OnDirtyChanged(EventArgs e)
        {
            // DirtyChanged and ContentChanged go through the host's dispatcher, which decides how
            // and where the handlers run.
            m_Host.EventDispatcher.Raise(DirtyChanged, this, e);
        }

        protected void OnContentChanged(EventArgs e)
        {
            m_Host.EventDispatcher.Raise(ContentChanged, this, e);
        }

        /// <summary>
        /// ContentChanged is always raised before DirtyChanged. DirtyChanged fires only when
        /// markModified moves the project from clean to modified.
        /// </summary>
        private void RaiseContentChanged(bool markModified)
        {
            bool dirtyChanged = false;
            if (markModified)
            {
                dirtyChanged = !m_IsModified;
                m_IsModified = true;
            }
            OnContentChanged(EventArgs.Empty);
            if (dirtyChanged)
                OnDirtyChanged(EventArgs.Empty);
        }

        /// <summary>
        /// PropertyChanged is raised for every settings change, but DirtyChanged only on the first
        /// change since the last save or load.
        /// </summary>
        private void SetModified(string propertyName)
        {
            bool dirtyChanged = !m_IsModified;
            m_IsModified = true;
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            if (dirtyChanged)
                OnDirtyChanged(EventArgs.Empty);
        }

        private void OnSessionProgress(object sender, ProgressInfo e)
        {
            // Only the Finished status is handled; other progress reports are ignored here.
            if (e.Status == SessionStatus.Finished)
                OnSessionFinished(e.Session);
        }

        public override string ToString()
        {
            return FileNameWithoutExtension;
        }

        /// <summary>
        /// Null returns false. An item matches either by an equal session file already in the list
        /// or, for a ProfilerSession, by reference among the live sessions.
        /// </summary>
        public bool ContainsItem(SessionBase item)
        {
            if (item == null)
                return false;

            foreach (SessionFile sessionFile in m_SessionFiles)
            {
                if (sessionFile.Equals(item.SessionFile))
                    return true;
            }

            if (item is ProfilerSession)
            {
                foreach (ProfilerSession session in m_Sessions)
                {
                    if (ReferenceEquals(session, item))
                        return true;
                }
            }
            return false;
        }

        private static Serialization.SnapshotHeader GetSnapshotHeader(SnapshotSource source)
        {
            return source.GetHeader();
        }
    }
}
