/*
 * Loads a profiler project from an XML file and holds its process start settings, session
 * settings, instance collection rules and its list of session files, and SaveAs writes all of it
 * back. The constructor deserializes a ProfilerProject, copies its parts into live objects and
 * subscribes to their change events, so an edit to any of them marks the project dirty through
 * MarkDirty and raises PropertyChanged. Session files are kept in one list and running sessions in
 * a second list. AddSession fills both lists and RemoveSessionFile empties both. Changed is raised
 * on each list edit, while Dirtied is raised only when the dirty flag changes.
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

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Profiling
{
	public partial class ProfilerProjectFile : INotifyPropertyChanged
	{
		#region Fields

		private static readonly Logger defaultLogger = LogManager.GetDefaultLogger();

		/// <summary>
		/// SessionFileInfo entries in project order. Lookups compare them with Equals, not by
		/// reference, so two distinct objects for the same file count as one entry.
		/// </summary>
		private ArrayList sessions = new ArrayList();
		/// <summary>
		/// SessionBase objects whose StateChanged and SessionChanged events this project is
		/// subscribed to. They are matched by reference, not by Equals.
		/// </summary>
		private ArrayList liveSessions = new ArrayList();
		/// <summary>
		/// Stays empty until the project has a path. FileName and ProjectName test its length and
		/// fall back to defaultName when it is empty.
		/// </summary>
		private string filePath = "";
		private ProcessStartSettings startInfo;
		private SessionSettings sessionSettings;
		private InstanceDataCollectionRules instanceRules;
		/// <summary>
		/// Set by list edits and settings edits, and cleared only after SaveAs has finished
		/// writing.
		/// </summary>
		private bool isDirty;
		private string defaultName;
		/// <summary>
		/// Passed to EventUtilities.Raise for Changed and Dirtied. PropertyChanged does not use it
		/// and is invoked directly on the calling thread.
		/// </summary>
		private EventDispatch eventSync;

		#endregion Fields

		#region Events

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler Changed;

		public event EventHandler Dirtied;

		#endregion Events

		#region Constructors

		public ProfilerProjectFile(string filePath)
		{
			if (filePath == null)
			{
				throw new ArgumentNullException("filePath", "filePath cannot be null.");
			}

			try
			{
				ProfilerProject project = null;
				// The stream is closed before any project object is built, so the file is not held
				// open while session files are resolved.
				using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					project = (ProfilerProject)XmlSerialization.Deserialize(stream, typeof(ProfilerProject));
				}
				this.startInfo = new ProcessStartSettings(project.StartInfo);
				this.sessionSettings = new SessionSettings(project.SessionSettings);
				this.instanceRules = new InstanceDataCollectionRules(project.InstanceDataCollectionRules);
				// Each session header is given the project file's directory, not the process
				// working directory.
				this.sessions.AddRange(this.CreateSessionFiles(project.SessionFileHeaders, Path.GetDirectoryName(filePath)));
				this.filePath = filePath;
				this.eventSync = EventDispatch.Default;
				// Handlers are attached only after all three settings objects exist, because
				// AttachEventHandlers dereferences each of them.
				this.AttachEventHandlers();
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
				if (ExceptionUtilities.IsCritical(ex))
				{
					throw;
				}
				throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", filePath), ex);
			}
		}

		#endregion Constructors

		#region Properties

		public string FilePath
		{
			get { return this.filePath; }
		}

		/// <summary>
		/// Returns the file name with its extension, or defaultName while no path is set. For
		/// "dir\Demo.proj" this gives "Demo.proj", and ProjectName gives "Demo".
		/// </summary>
		public string FileName
		{
			get
			{
				if (this.filePath.Length > 0)
				{
					return Path.GetFileName(this.filePath);
				}
				return this.defaultName;
			}
		}

		public string ProjectName
		{
			get
			{
				if (this.filePath.Length > 0)
				{
					return Path.GetFileNameWithoutExtension(this.filePath);
				}
				return this.defaultName;
			}
		}

		public bool IsDirty
		{
			get { return this.isDirty; }
		}

		public SessionSettings Settings
		{
			get { return this.sessionSettings; }
		}

		public ProcessStartSettings StartInfo
		{
			get { return this.startInfo; }
		}

		public InstanceDataCollectionRules InstanceDataCollectionRules
		{
			get { return this.instanceRules; }
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Subscribes exactly once per instance. Edits in each settings object become a MarkDirty
		/// call carrying the name of the property that exposes that object.
		/// </summary>
		private void AttachEventHandlers()
		{
			this.startInfo.PropertyChanged += new PropertyChangedEventHandler(this.OnStartInfoChanged);
			this.sessionSettings.Changed += new EventHandler(this.OnSettingsChanged);
			this.instanceRules.Changed += new EventHandler(this.OnInstanceRulesChanged);
		}

		private void OnStartInfoChanged(object sender, PropertyChangedEventArgs e)
		{
			this.MarkDirty("StartInfo");
		}

		private void OnInstanceRulesChanged(object sender, EventArgs e)
		{
			this.MarkDirty("InstanceDataCollectionRules");
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			this.MarkDirty("Settings");
		}

		/// <summary>
		/// The writer is closed in finally so the file handle is released even when serialization
		/// throws. The dirty flag and path are changed only after writing succeeds, so a failed
		/// save leaves IsDirty true and FilePath unchanged.
		/// </summary>
		public void SaveAs(string filePath)
		{
			if (filePath == null)
			{
				throw new ArgumentNullException("filePath", "filePath cannot be null.");
			}

			try
			{
				XmlTextWriter writer = new XmlTextWriter(filePath, Encoding.UTF8);
				try
				{
					writer.Formatting = Formatting.Indented;
					// The target directory, not the current one, is passed so the saved session
					// entries are built against the new file location.
					this.WriteProject(writer, Path.GetDirectoryName(filePath));
				}
				finally
				{
					writer.Close();
				}

				// The flag is cleared before any event fires, so handlers already read IsDirty as
				// false. Dirtied fires only if the project really went from dirty to clean.
				bool wasDirty = this.isDirty;
				this.isDirty = false;
				// String inequality is ordinal, so a path that differs only in letter case counts
				// as a new path and raises PropertyChanged for FilePath.
				if (this.filePath != filePath)
				{
					this.filePath = filePath;
					this.OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
				}
				if (wasDirty)
				{
					this.OnDirtied(EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				if (ExceptionUtilities.IsCritical(ex))
				{
					throw;
				}
				throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", filePath), ex);
			}
		}

		private void WriteProject(XmlWriter writer, string directory)
		{
			XmlSerializer serializer = XmlSerializerCache.Get(typeof(ProfilerProject));
			ProfilerProject project = this.CreateSerializationProject(directory);
			serializer.Serialize(writer, project);
		}

		/// <summary>
		/// Stores whatever Intern returns, which may be a different object from the one just
		/// created, so projects that name the same file can share one SessionFileInfo.
		/// </summary>
		private SessionFileInfo[] CreateSessionFiles(SessionFileHeader[] headers, string directory)
		{
			List<SessionFileInfo> sessionFiles = new List<SessionFileInfo>();
			foreach (SessionFileHeader header in headers)
			{
				SessionFileInfo sessionFile = new SessionFileInfo(header, directory);
				sessionFile = SessionFileRegistry.Instance.Intern(sessionFile);
				sessionFiles.Add(sessionFile);
			}
			return sessionFiles.ToArray();
		}

		/// <summary>
		/// Returns a new array, so changing it does not change the project's list.
		/// </summary>
		public SessionFileInfo[] GetSessionFiles()
		{
			return (SessionFileInfo[])this.sessions.ToArray(typeof(SessionFileInfo));
		}

		/// <summary>
		/// The file is fetched from the registry and refreshed before the duplicate check. If an
		/// equal entry already exists, the method returns with no change and no event; otherwise
		/// the file is appended and the project becomes dirty.
		/// </summary>
		public void AddSessionFile(string path)
		{
			SessionFileInfo sessionFile = SessionFileRegistry.Instance.Get(path);
			sessionFile.Refresh();
			foreach (SessionFileInfo existingFile in this.sessions)
			{
				if (sessionFile.Equals(existingFile))
				{
					return;
				}
			}
			this.sessions.Add(sessionFile);
			this.NotifyChanged(true);
		}

		public void RemoveSessionFile(SessionFileInfo sessionFile)
		{
			// A live session is unsubscribed and detached before its file entry goes, so a later
			// Idle state from that session no longer reaches CloseIdleSession. If the file is not
			// in the list, no event is raised.
			SessionBase session = sessionFile.Session;
			if (session != null)
			{
				int sessionIndex = this.liveSessions.IndexOf(session);
				if (sessionIndex >= 0)
				{
					session.StateChanged -= this.OnSessionStateChanged;
					session.SessionChanged -= this.OnSessionChanged;
					this.liveSessions.RemoveAt(sessionIndex);
					session.DetachFromProject();
				}
			}

			int fileIndex = this.IndexOfSessionFile(sessionFile);
			if (fileIndex >= 0)
			{
				this.sessions.RemoveAt(fileIndex);
				this.NotifyChanged(true);
			}
		}

		/// <summary>
		/// Raises Changed without dirtying the project. The session's data is appended without the
		/// duplicate check that AddSessionFile performs.
		/// </summary>
		internal void AddSession(SessionBase session)
		{
			this.sessions.Add(session.SessionData);
			this.liveSessions.Add(session);
			session.StateChanged += this.OnSessionStateChanged;
			session.SessionChanged += this.OnSessionChanged;
			this.NotifyChanged(false);
		}

		/// <summary>
		/// If newFile already appears elsewhere, that entry is removed first and oldFile's index is
		/// looked up again, because RemoveAt shifts later entries. Example: with [A,B,C], replacing
		/// C with A removes A to give [B,C], finds C at 1, and gives [B,A]. A null newFile removes
		/// oldFile without dirtying the project.
		/// </summary>
		private void ReplaceSessionFile(SessionFileInfo oldFile, SessionFileInfo newFile)
		{
			int index = this.IndexOfSessionFile(oldFile);
			if (index >= 0)
			{
				if (newFile != null)
				{
					int newIndex = this.IndexOfSessionFile(newFile);
					if (newIndex >= 0 && index != newIndex)
					{
						this.sessions.RemoveAt(newIndex);
						index = this.IndexOfSessionFile(oldFile);
					}
					this.sessions[index] = newFile;
					this.NotifyChanged(true);
					return;
				}
				this.sessions.RemoveAt(index);
				this.NotifyChanged(false);
			}
		}

		/// <summary>
		/// Linear search by Equals. A null argument returns -1 instead of throwing.
		/// </summary>
		private int IndexOfSessionFile(SessionFileInfo sessionFile)
		{
			if (sessionFile == null)
			{
				return -1;
			}
			for (int i = 0; i < this.sessions.Count; i++)
			{
				if (sessionFile.Equals(this.sessions[i]))
				{
					return i;
				}
			}
			return -1;
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, e);
			}
		}

		protected void OnDirtied(EventArgs e)
		{
			EventUtilities.Raise(this.eventSync, this.Dirtied, this, e, false);
		}

		protected void OnChanged(EventArgs e)
		{
			EventUtilities.Raise(this.eventSync, this.Changed, this, e, false);
		}

		/// <summary>
		/// Changed always fires, but Dirtied fires only on the first change from clean to dirty.
		/// Two AddSessionFile calls on a clean project raise Changed twice and Dirtied once.
		/// </summary>
		private void NotifyChanged(bool makeDirty)
		{
			bool becameDirty = false;
			if (makeDirty)
			{
				becameDirty = !this.isDirty;
				this.isDirty = true;
			}
			this.OnChanged(EventArgs.Empty);
			if (becameDirty)
			{
				this.OnDirtied(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Uses the same clean-to-dirty rule as NotifyChanged, but reports the edit through
		/// PropertyChanged with the given name instead of through Changed.
		/// </summary>
		private void MarkDirty(string propertyName)
		{
			bool becameDirty = !this.isDirty;
			this.isDirty = true;
			this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
			if (becameDirty)
			{
				this.OnDirtied(EventArgs.Empty);
			}
		}

		/// <summary>
		/// This handler and OnSessionChanged both route an Idle session to CloseIdleSession, so
		/// either event can trigger the close.
		/// </summary>
		private void OnSessionStateChanged(object sender, StateChangedEventArgs e)
		{
			if (e.State == SessionState.Idle)
			{
				this.CloseIdleSession((SessionBase)sender);
			}
		}

		private void OnSessionChanged(object sender, SessionEventArgs e)
		{
			if (e.Session.CurrentState == SessionState.Idle)
			{
				this.CloseIdleSession(e.Session);
			}
		}

		public override string ToString()
		{
			return this.ProjectName;
		}

		/// <summary>
		/// Checks the file list first, using Equals on the session's data. Then, for SessionBase
		/// instances only, it checks the live list by reference. A null argument returns false.
		/// </summary>
		public bool ContainsSession(ISessionLocks session)
		{
			if (session == null)
			{
				return false;
			}

			foreach (SessionFileInfo sessionFile in this.sessions)
			{
				if (sessionFile.Equals(session.SessionData))
				{
					return true;
				}
			}

			if (session is SessionBase)
			{
				foreach (SessionBase liveSession in this.liveSessions)
				{
					if (object.ReferenceEquals(liveSession, session))
					{
						return true;
					}
				}
			}
			return false;
		}

		private static SnapshotHeader GetSnapshotHeader(SessionSnapshot snapshot)
		{
			return snapshot.CreateHeader();
		}

		#endregion Methods
	}
}
