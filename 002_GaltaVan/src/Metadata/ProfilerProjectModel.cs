/*
 * Holds one profiling project in memory: its start info, session settings, instance collection
 * rules, ignored issues, filter definitions and list of session files. It loads the project from
 * an XML project file or saves it to one. A new project starts unsaved under a temporary name,
 * while a loaded one starts saved under its file path. Change events from the five child models,
 * and session additions or replacements, set m_isUnsaved, and ProjectSaved fires whenever that
 * flag flips in either direction. ProfileSource wrappers in m_completedSessions have their C
 * session replaced in m_sessions by their P session when they update or are removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Metadata
{
    /// <summary>
    /// Defines a project used as basis for profiling.
    /// </summary>
    public partial class ProfilerProjectModel : INotifyPropertyChanged
    {
        private static readonly Logger2 s_logger = LogFactory.X();

        private ProfilerContext m_addIn;
        /// <summary>
        /// Empty until the project is loaded from or saved to a file; FileName and DisplayName fall
        /// back to m_temporaryName while its Length is 0.
        /// </summary>
        private string m_filePath = "";
        /// <summary>
        /// Set only by the new-project constructor; it stays null for a loaded project, which
        /// always has a path.
        /// </summary>
        private string m_temporaryName;

        /// <summary>
        /// Holds ProfileSource wrappers registered through AddEntry, kept apart from m_sessions,
        /// which holds the SessionFile objects themselves.
        /// </summary>
        private ArrayList m_completedSessions = new ArrayList();
        private ArrayList m_sessions = new ArrayList();

        private SessionSettingsModel m_settings;
        private StartInfoModel m_startInfo;
        private InstanceRulesModel m_instanceDataCollectionRules;
        private IgnoredIssuesModel m_ignoredIssues;
        private FilterDefinitionsModel m_filters;
        /// <summary>
        /// True for a new project and after any tracked change; only a successful FilePath call
        /// clears it. It starts false for a loaded project.
        /// </summary>
        private bool m_isUnsaved;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies that the session list has changed.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Raised whenever m_isUnsaved changes value: on the first change after a save, and on a
        /// save that follows changes.
        /// </summary>
        public event EventHandler ProjectSaved;

        internal ProfilerProjectModel(ProfilerContext addIn, string name, StartInfoModel startInfo, SessionSettingsModel settings, InstanceRulesModel ruleData)
        {
            // Throws ArgumentException when ProfilerHost.E rejects the name.
            if (!ProfilerHost.E(name))
            {
                throw new ArgumentException("The provided name is not a valid file name.");
            }
            m_addIn = addIn;

            m_temporaryName = name;
            // Each of the three given models goes through its own gd, oz or d call; a null
            // argument is replaced by a new default model instead.
            if (startInfo != null)
            {
                m_startInfo = startInfo.gd();
            }
            else
            {
                m_startInfo = new StartInfoModel();
            }

            if (settings == null)
            {
                m_settings = new SessionSettingsModel();
            }
            else
            {

                m_settings = settings.oz();
            }

            if (ruleData == null)
            {
                m_instanceDataCollectionRules = new InstanceRulesModel();
            }
            else
            {
                m_instanceDataCollectionRules = ruleData.d();
            }

            // A new project always starts with empty ignored-issue and filter models.
            m_ignoredIssues = new IgnoredIssuesModel();
            m_filters = new FilterDefinitionsModel();

            // The subscriptions need all five child models assigned, so this call comes after
            // them.
            AttachEvents();

            m_isUnsaved = true;
        }

        internal ProfilerProjectModel(ProfilerContext addIn, string projectFilePath)
        {
            if (projectFilePath == null)
            {
                throw new ArgumentNullException("filePath", "filePath cannot be null.");
            }

            m_addIn = addIn;

            try
            {
                ProfilerProject project = null;

                // The file is opened read-only with FileShare.Read, and it is closed before any
                // model is built from the deserialized project.
                using (Stream stream = new FileStream(projectFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    project = (ProfilerProject)ProjectSerializer.h(stream, typeof(ProfilerProject));
                }

                m_startInfo = new StartInfoModel(project.StartInfo);
                m_settings = new SessionSettingsModel(project.SessionSettings);
                m_instanceDataCollectionRules = new InstanceRulesModel(project.InstanceDataCollectionRules);
                // Session headers are resolved against the project file's directory, and each
                // resulting SessionFile comes from CreateSessionFiles.
                m_sessions.AddRange(CreateSessionFiles(project.SessionFileHeaders, Path.GetDirectoryName(projectFilePath)));
                // Ignored issues and filter definitions may be absent from the file; a null
                // section yields an empty model.
                if (project.IgnoredIssues != null)
                {
                    m_ignoredIssues = new IgnoredIssuesModel(project.IgnoredIssues);
                }
                else
                {
                    m_ignoredIssues = new IgnoredIssuesModel();
                }
                if (project.FilterDefinitions != null)
                {
                    m_filters = new FilterDefinitionsModel(project.FilterDefinitions);
                }
                else
                {
                    m_filters = new FilterDefinitionsModel();
                }

                // m_isUnsaved keeps its default of false, so a freshly loaded project counts as
                // saved.
                m_filePath = projectFilePath;

                AttachEvents();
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
                if (ExceptionPolicy.V(ex))
                {
                    throw;
                }
                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", projectFilePath), ex);
            }
        }

        /// <summary>
        /// Each handler below forwards to OnProjectChanged with the name of the affected project
        /// property; for example, a filter list change raises PropertyChanged for "Filters".
        /// </summary>
        private void AttachEvents()
        {
            m_startInfo.P += new PropertyChangedEventHandler(OnStartInfoChanged);
            m_settings.W += new EventHandler(OnSessionSettingsChanged);
            m_instanceDataCollectionRules.w += new EventHandler(OnRuleDataChanged);

            m_ignoredIssues.n += new EventHandler(OnIgnoredIssuesChanged);

            m_filters.n += new EventHandler(OnFiltersListChanged);
        }

        void OnFiltersListChanged(object sender, EventArgs e)
        {
            OnProjectChanged("Filters");
        }

        void OnIgnoredIssuesChanged(object sender, EventArgs e)
        {
            OnProjectChanged("IgnoredIssues");
        }

        void OnStartInfoChanged(object sender, PropertyChangedEventArgs e)
        {
            OnProjectChanged("StartInfo");
        }

        void OnRuleDataChanged(object sender, EventArgs e)
        {
            OnProjectChanged("InstanceDataCollectionRules");
        }

        void OnSessionSettingsChanged(object sender, EventArgs e)
        {
            OnProjectChanged("Settings");
        }

        /// <summary>
        /// Saves the project to the specified project file.
        /// </summary>
        public void FilePath(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath", "filePath cannot be null.");
            }

            try
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);
                try
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    SaveProjectXml(xmlWriter, Path.GetDirectoryName(filePath));
                }
                finally
                {
                    // Closing in finally releases the file even when serialization throws.
                    xmlWriter.Close();
                }

                // The old flag is captured first so that ProjectSaved fires only when this save
                // turns an unsaved project into a saved one; re-saving an unchanged project raises
                // at most the FilePath notification.
                bool wasUnsaved = m_isUnsaved;

                m_isUnsaved = false;
                // PropertyChanged for FilePath fires only when the project is saved under a
                // different path.
                if (m_filePath != filePath)
                {
                    m_filePath = filePath;
                    OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
                }
                if (wasUnsaved)
                {
                    OnProjectSaved(EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Uses the same policy as loading: ExceptionPolicy.V decides between rethrowing
                // and wrapping the exception in an IOException.
                if (ExceptionPolicy.V(ex))
                {
                    throw;
                }
                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", filePath), ex);
            }
        }

        /// <summary>
        /// CreateSessions receives the project file's directory, the same directory the loading
        /// constructor gives to session headers.
        /// </summary>
        private void SaveProjectXml(XmlWriter writer, string dir)
        {
            XmlSerializer serializer = XmlSerializerFactory.M(typeof(ProfilerProject));
            ProfilerProject project = CreateProjectSnapshot(dir);
            serializer.Serialize(writer, project);
        }

        private ProfilerProject CreateProjectSnapshot(string dir)
        {
            return new ProfilerProject
            {
                StartInfo = m_startInfo.gS(),
                SessionSettings = m_settings.cs(),
                InstanceDataCollectionRules = m_instanceDataCollectionRules.n(),
                SessionFileHeaders = CreateSessions(dir),
                IgnoredIssues = m_ignoredIssues.h(),
                FilterDefinitions = m_filters.L()
            };
        }

        /// <summary>
        /// Matches the wrapper's C session by reference, not by Equals, and returns null when no
        /// wrapper holds that exact object.
        /// </summary>
        private ProfileSource FindSessionWrapper(SessionFile session)
        {
            foreach (ProfileSource sessionProject in m_completedSessions)
            {
                if (Object.ReferenceEquals(sessionProject.C, session))
                {
                    return sessionProject;
                }
            }

            return null;
        }

        /// <summary>
        /// Each header becomes a SessionFile rooted at dir, and the result of m_addIn.F().n is
        /// stored in its place, so the listed object need not be the one just constructed.
        /// </summary>
        private SessionFile[] CreateSessionFiles(SessionFileHeader[] sessionHeaders, string dir)
        {
            List<SessionFile> sessionFiles = new List<SessionFile>();
            foreach (SessionFileHeader sessionHeader in sessionHeaders)
            {
                SessionFile session = new SessionFile(m_addIn, sessionHeader, dir);

                session = m_addIn.F().n(session);
                sessionFiles.Add(session);
            }
            return sessionFiles.ToArray();
        }

        /// <summary>
        /// The sessions associated with this project. 
        /// </summary>
        public SessionFile[] GetSessions()
        {
            // ArrayList.ToArray returns a new array, so changing the result does not alter the
            // project's list.
            return (SessionFile[])m_sessions.ToArray(typeof(SessionFile));
        }

        public void AddSession(string filePath)
        {
            // session.q() runs before the duplicate check, so it runs even for a file that is
            // already in the project.
            SessionFile session = m_addIn.F().o(filePath);
            session.q();

            // Duplicates are found with Equals; a match returns without raising Changed or marking
            // the project unsaved.
            foreach (SessionFile s in m_sessions)
            {
                if (session.Equals(s))
                {
                    // The session has already been added - do nothing
                    return;
                }
            }

            m_sessions.Add(session);
            // Passing true marks the project unsaved.
            OnProjectUpdated(true);
        }

        /// <summary>
        /// Registers a wrapper: its C session joins m_sessions, the wrapper joins
        /// m_completedSessions, and its status and removal events are hooked. Passing false raises
        /// Changed without marking the project unsaved.
        /// </summary>
        internal void AddEntry(ProfileSource wrapper)
        {
            SessionFile session = wrapper.C;

            m_sessions.Add(session);
            m_completedSessions.Add(wrapper);
            wrapper.E += new EntryChangedHandler(OnEntryStatusChanged);
            wrapper.q += new EntryRemovedHandler(OnEntryRemoved);

            OnProjectUpdated(false);
        }

        /// <summary>
        /// The wrapper must be in m_completedSessions; otherwise IndexOf returns -1 and RemoveAt
        /// throws ArgumentOutOfRangeException. After unhooking, the wrapper's C session is replaced
        /// by its P session, or dropped when P is null.
        /// </summary>
        internal void RemoveEntry(ProfileSource wrapper)
        {
            int wrapperIndex = m_completedSessions.IndexOf(wrapper);

            wrapper.E -= new EntryChangedHandler(OnEntryStatusChanged);
            wrapper.q -= new EntryRemovedHandler(OnEntryRemoved);
            m_completedSessions.RemoveAt(wrapperIndex);

            UpdateSession(wrapper.C, wrapper.P);
        }

        void OnEntryStatusChanged(object sender, EntryStatusEventArgs e)
        {
            // Only status Ih.m triggers an update; other statuses are ignored.
            if (e.W == Ih.m)
            {
                ForceSessionUpdate(e.C);
            }
        }

        /// <summary>
        /// Puts newSession at oldSession's position so the list order stays stable. If newSession
        /// is already elsewhere in the list, that entry is removed first and the old index is
        /// fetched again, because a removal before it shifts it down. For example, with [N, A], old
        /// A at 1 and new N at 0: N is removed, giving [A], A is found again at 0, and the list
        /// becomes [N]. Nothing happens when oldSession is not in the list.
        /// </summary>
        private void UpdateSession(SessionFile oldSession, SessionFile newSession)
        {
            int oldIndex = FindSessionIndex(oldSession);
            if (oldIndex >= 0)
            {
                if (newSession != null)
                {
                    int newIndex = FindSessionIndex(newSession);
                    if (newIndex >= 0 && oldIndex != newIndex)
                    {
                        // Make sure that the lists are kept in the same order.
                        m_sessions.RemoveAt(newIndex);

                        // Refetch index
                        oldIndex = FindSessionIndex(oldSession);
                    }

                    m_sessions[oldIndex] = newSession;
                    OnProjectUpdated(true);


                }
                else
                {
                    // With no replacement, the entry is dropped and Changed fires, but the project
                    // is not marked unsaved.
                    m_sessions.RemoveAt(oldIndex);
                    OnProjectUpdated(false);
                }
            }
        }

        /// <summary>
        /// Finds the index of the specified session in the list of project sessions.
        /// </summary>
        /// <returns>
        /// The index of the session, or -1 if the session is not found.
        /// </returns>
        private int FindSessionIndex(SessionFile session)
        {
            if (session == null)
            {
                return -1;
            }

            for (int i = 0; i < m_sessions.Count; i++)
            {
                if (session.Equals(m_sessions[i]))
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Gets the path to the profiler project.
        /// </summary>
        /// <seealso cref="FileName"/>
        public string ProjectFilePath
        {
            get { return m_filePath; }
        }

        /// <summary>
        /// For example, a project at proj/run.xml gives FileName run.xml and DisplayName run, while
        /// a new, never-saved project gives its temporary name for both.
        /// </summary>
        public string FileName
        {
            get
            {
                if (m_filePath.Length > 0)
                {
                    return Path.GetFileName(m_filePath);
                }
                else
                {
                    return m_temporaryName;
                }
            }
        }
        public string DisplayName
        {
            get
            {
                if (m_filePath.Length > 0)
                {
                    return Path.GetFileNameWithoutExtension(m_filePath);
                }
                else
                {
                    return m_temporaryName;
                }
            }
        }
        /// <summary>
        /// Determines whether this project has unsaved changes.
        /// </summary>
        public bool IsUnsaved
        {
            get { return m_isUnsaved; }
        }

        #region Project properties
        public SessionSettingsModel Settings
        {
            get { return m_settings; }
        }

        public StartInfoModel StartInfo
        {
            get { return m_startInfo; }
        }

        public InstanceRulesModel InstanceRules
        {
            get { return m_instanceDataCollectionRules; }
        }

        public IgnoredIssuesModel IgnoredIssues
        {
            get { return m_ignoredIssues; }
        }

        public FilterDefinitionsModel FilterDefinitions
        {
            get { return m_filters; }
        }
        #endregion

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        protected void OnProjectSaved(EventArgs e)
        {
            // Both ProjectSaved and Changed are raised through m_addIn.n.g rather than invoked
            // directly, unlike PropertyChanged.
            m_addIn.n.g(ProjectSaved, this, e);
        }

        protected void OnChanged(EventArgs e)
        {
            m_addIn.n.g(Changed, this, e);
        }

        /// <summary>
        /// A false isComplete only raises Changed. With true the project becomes unsaved, and if it
        /// had been saved, ProjectSaved follows Changed to report the flip.
        /// </summary>
        private void OnProjectUpdated(bool isComplete)
        {
            bool wasSaved = false;
            if (isComplete)
            {
                wasSaved = !m_isUnsaved;
                m_isUnsaved = true;
            }

            OnChanged(EventArgs.Empty);

            if (wasSaved)
            {
                OnProjectSaved(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Always marks the project unsaved. PropertyChanged comes first, then ProjectSaved only if
        /// this change ended a saved state, so a second change before saving raises only
        /// PropertyChanged.
        /// </summary>
        private void OnProjectChanged(string propertyName)
        {
            bool wasSaved = !m_isUnsaved;
            m_isUnsaved = true;

            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

            if (wasSaved)
            {
                OnProjectSaved(EventArgs.Empty);
            }
        }

        private void ForceSessionUpdate(ProfileSource sessionProject)
        {
            // Does nothing while the wrapper has no P session, so a status change alone never
            // removes an entry.
            if (sessionProject.P != null)
            {
                UpdateSession(sessionProject.C, sessionProject.P);
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Returns the P session of the first wrapper whose C equals session; it returns null when
        /// no wrapper matches or the match has no P.
        /// </summary>
        public SessionFile FindLinkedSession(SessionFile session)
        {
            foreach (ProfileSource completedSession in m_completedSessions)
            {
                if (completedSession.C.Equals(session))
                {
                    return completedSession.P;
                }
            }

            return null;
        }
        /// <summary>
        /// A null session returns false. Otherwise m_sessions is checked first by Equals on
        /// session.C, and only a ProfileSource then gets a second check against the wrapper list
        /// with ==.
        /// </summary>
        public bool ContainsEntry(ProfileSession session)
        {
            if (session == null)
            {
                return false;
            }

            foreach (SessionFile s in m_sessions)
            {
                if (s.Equals(session.C))
                {
                    return true;
                }
            }

            if (session is ProfileSource)
            {
                foreach (ProfileSource s in m_completedSessions)
                {
                    if (s == session)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static SnapshotHeader CreateSnapshotHeader(SnapshotInfo snapshot)
        {
            return snapshot.ToHeader();
        }
    }
}
