/*
 * Represents a profiler project stored in a file. The constructor deserializes it into start info,
 * settings, data collection rules and header entries, and Save writes the state built by
 * GenerateProject to a chosen path. Headers live in sessionFileHeaderList, while attached live
 * sessions also sit in liveSessions_ with event handlers added on attach and removed on detach or
 * removal. Session changes raise Changed through NotifySessionsChanged, subobject changes raise
 * PropertyChanged through NotifySettingsChanged; DirtyStateChanged fires only when isModified goes
 * from false to true, and Save clears it.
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

namespace ProfilerProjects
{
	public partial class ProjectDocument : INotifyPropertyChanged	
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler DirtyStateChanged;
		public event EventHandler Changed;

		/// <summary>
		/// Holds every header entry, including those of attached live sessions; lookups compare
		/// entries with Equals, not reference identity.
		/// </summary>
		private ArrayList sessionFileHeaderList = new ArrayList();
        private ArrayList liveSessions_ = new ArrayList();
		private string path = "";
		private bool isModified = false;
		private @if executionSettings;
        private ProfilerSettings settings_;
		private En rules_;

		public ProjectDocument(string filePath)
		{
			if(filePath == null)
				throw new ArgumentNullException("filePath", "filePath cannot be null.");

			// File and directory not found and InvalidOperationException pass through unwrapped;
			// anything else is rethrown when xa.X returns true and otherwise wrapped in an
			// IOException naming the path.
			try
			{
				ProfilerProject project = null;
				// FileShare.Read lets other readers keep the file open; the stream is closed
				// before any of the loaded objects are built.
				using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					project = (ProfilerProject)Es.u(stream, typeof(ProfilerProject));
				}

                executionSettings = new @if(project.StartInfo);
                settings_ = new ProfilerSettings(project.SessionSettings);
				rules_ = new En(project.InstanceDataCollectionRules);
				// Headers are converted against the project file's directory, the same base Save
				// uses for its target.
				this.sessionFileHeaderList.AddRange(ConvertSessionFileHeaders(project.SessionFileHeaders, 
					Path.GetDirectoryName(filePath)));

                path = filePath;
				t = D.M;
				// Must follow the three assignments above, since it attaches handlers to each of
				// those objects.
				this.RegisterForProjectSettingChanges();
			}
			catch (FileNotFoundException)
			{
				throw;
			}
			catch (DirectoryNotFoundException)
			{
				throw;
			}
			catch(InvalidOperationException)
			{
				throw;
			}
			catch(System.Exception exp)
			{
				if (xa.X(exp))
				{
					throw;
				}
				else
				{
					throw new System.IO.IOException(string.Format(CultureInfo.CurrentCulture,
						"Failed to open profiler project at '{0}'.", filePath), exp);
				}
			}
		}

	    void RegisterForProjectSettingChanges()
	    {
			this.executionSettings.l += new PropertyChangedEventHandler(Properties_StartInfo_PropertyChanged);
			this.settings_.Changed += new EventHandler(Properties_Settings_SettingsChanged);
			this.rules_.G += new EventHandler(this.Settings_RulesChanged);
		}

		private void Properties_StartInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			NotifySettingsChanged("StartInfo");
		}

		private void Settings_RulesChanged(object sender, EventArgs e)
		{
			this.NotifySettingsChanged("InstanceDataCollectionRules");
		}

		private void Properties_Settings_SettingsChanged(object sender, EventArgs e)
		{
			this.NotifySettingsChanged("Settings");
		}

		/// <summary>
		/// Save project using specified file.
		/// </summary>
		public void Save(string filePath)
		{
			if(filePath == null)
				throw new ArgumentNullException("filePath", "filePath cannot be null.");

			try
			{
				// Save file before making it the new path.
				XmlTextWriter writer = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);

				try
				{
					writer.Formatting = Formatting.Indented;

					// The target file's directory is passed as base path, mirroring the
					// constructor's use of the project file's directory.
					Serialize(writer, Path.GetDirectoryName(filePath));
				}
				finally
				{
					// Closed in finally so the file handle is released even when serialization
					// throws.
					writer.Close();
				}

				// The flag is read before being cleared so DirtyStateChanged fires only if the
				// project was dirty, and cleared before any event so handlers already see IsDirty
				// false.
				bool notifySettingsChange = this.isModified;
				this.isModified = false;

				if (this.path != filePath)
				{
					this.path = filePath;
					this.RaisePropertyChanged(new PropertyChangedEventArgs("FilePath"));
				}

				if(notifySettingsChange)
					this.RaiseDirtyStateChanged(EventArgs.Empty);
			}
			catch(System.Exception exp)
			{
				// Exceptions escaping the handlers raised above also land here and follow the same
				// xa.X rule of rethrow or wrap.
				if (xa.X(exp))
				{
					throw;
				}
				else
				{
					throw new System.IO.IOException(string.Format(CultureInfo.CurrentCulture,
						"Failed to save the profiler project to '{0}'.", filePath), exp);
				}
			}
		}

		private void Serialize(XmlWriter writer, string basePath)
		{
            XmlSerializer projectSerializer = fR.N(typeof(ProfilerProject));
			ProfilerProject project = GenerateProject(basePath);
			projectSerializer.Serialize(writer, project);
		}

		private nu[] ConvertSessionFileHeaders(SessionFileHeader[] serializedFileHeaders,
			string basePath)
		{
			List<nu> localFileHeaders = new List<nu>();

			// Input order is kept; each entry is built with the base path and then replaced by
			// whatever nO.d.s returns for it.
			foreach (SessionFileHeader serializedHeader in serializedFileHeaders)
			{
				nu localHeader = new nu(serializedHeader, basePath);
                localHeader = nO.d.s(localHeader);
				localFileHeaders.Add(localHeader);
			}

			return localFileHeaders.ToArray();
		}

		public nu[] GetSessions()
		{
			// Returns a new array, so changing it does not alter the list; the entries themselves
			// are shared.
			return (nu[])this.sessionFileHeaderList.ToArray(typeof(nu));
		}

		public void AddSession(string fileName)
		{
			nu fileHeader = nO.d.A(fileName);
			// wp runs on the new entry before the duplicate check; a duplicate by Equals leaves
			// the list unchanged and raises no event.
			fileHeader.wp();
			foreach (nu existing in this.sessionFileHeaderList)
			{
				if (fileHeader.Equals(existing))
					return;
			}

			this.sessionFileHeaderList.Add(fileHeader);
			this.NotifySessionsChanged(true);
		}

		public void RemoveSession(nu fileHeader)
		{
			int index;

            // Live-session cleanup runs first and independently of the header removal: handlers
            // are detached and hk is called only if that session is in liveSessions_.
            sM liveSession = fileHeader.d;
            if (liveSession != null) {
                index = this.liveSessions_.IndexOf(liveSession);
                if (index >= 0)
                {
                    liveSession.B -= LiveSession_SnapshotAdded;
                    liveSession.W -= LiveSession_SessionActiveChanged;
                    this.liveSessions_.RemoveAt(index);

                    liveSession.hk();
                }
            }

			index = this.GetSessionFileHeaderIndex(fileHeader);
			if (index >= 0)
			{
				this.sessionFileHeaderList.RemoveAt(index);

				this.NotifySessionsChanged(true);
			}
		}

		internal void AttachSession(sM session)
		{
			nu header = session.p;

			// No duplicate check here, and passing false raises Changed without marking the
			// project dirty.
			this.sessionFileHeaderList.Add(header);
            this.liveSessions_.Add(session);
            session.B += LiveSession_SnapshotAdded;
            session.W += LiveSession_SessionActiveChanged;
			this.NotifySessionsChanged(false);
		}

        internal void DetachSession(sM session)
        {
            int liveSessionIx = this.liveSessions_.IndexOf(session);
            session.B -= LiveSession_SnapshotAdded;
            session.W -= LiveSession_SessionActiveChanged;
            this.liveSessions_.RemoveAt(liveSessionIx);

            // The header list entry matching p is then replaced with T, or removed when T is null.
            AdjustHeader(session.p, ((sf)session).T);
        }

        /// <summary>
        /// Example: with list [A, B], newHeader equal to A and oldHeader equal to B, B is removed
        /// and A is replaced by oldHeader, giving [oldHeader] and a dirty project; with oldHeader
        /// null, A is just removed and the project is not marked dirty.
        /// </summary>
        private void AdjustHeader(nu newHeader, nu oldHeader) {
			int headerIndex = this.GetSessionFileHeaderIndex(newHeader);
			if (headerIndex >= 0)
			{
				if (oldHeader != null)
				{
					// First remove any later versions of the session in case if the session has been
					// saved under a different name.
					int latestIndex = this.GetSessionFileHeaderIndex(oldHeader);
					if (latestIndex >= 0 && headerIndex != latestIndex)
					{
						// Temp header information, remove it. 
						this.sessionFileHeaderList.RemoveAt(latestIndex);
                        // Recomputed because removing an entry before headerIndex shifts it down
                        // by one.
                        headerIndex = this.GetSessionFileHeaderIndex(newHeader);
					}

					// Now update current session information
					this.sessionFileHeaderList[headerIndex] = oldHeader;
					this.NotifySessionsChanged(true);
				}
				else
				{
					this.sessionFileHeaderList.RemoveAt(headerIndex);
					this.NotifySessionsChanged(false);
				}
			}
            
		}
           

		/// <summary>
		/// Finds the index of the file header that equals the specified header.
		/// </summary>
		private int GetSessionFileHeaderIndex(nu header)
		{
			if (header == null)
				return -1;

            int n = this.sessionFileHeaderList.Count;
            for (int i = 0; i < n; i++)
            {
                nu y = (nu)this.sessionFileHeaderList[i];
				if (header.Equals(y))
					return i;

			}

			return -1;
		}

		/// <summary>
		/// Gets the file path of the project.
		/// </summary>
		public string FilePath
		{
			get
			{
				return this.path;
			}
		}

		/// <summary>
		/// The file name of the project file.
		/// </summary>
		public string FileName
		{
			get
			{
				if (path.Length > 0)
					return System.IO.Path.GetFileName(path);
				else
					return aly;
			}
		}

		/// <summary>
		/// Project Name, which is the file name without extension.
		/// </summary>
		public string ProjectName
		{
			get
			{
				if (path.Length > 0)
					return System.IO.Path.GetFileNameWithoutExtension(path);
				else
					return aly;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the project has been modified compared to the saved file.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				return this.isModified;
			}
		}

		public ProfilerSettings Settings
		{
			get
			{
				return settings_;
			}
		}

		public @if StartInfo
		{
			get
			{
				return executionSettings;
			}
		}

		/// <summary>
		/// The collection of instance data collection rules.
		/// </summary>
		public En InstanceDataCollectionRules
		{
			get { return this.rules_; }
		}

		protected void RaisePropertyChanged(PropertyChangedEventArgs args)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, args);
		}

		protected void RaiseDirtyStateChanged(EventArgs args)
		{
            j.d(t, DirtyStateChanged, this, args, false);
        }

		protected void RaiseChanged(EventArgs args)
		{
            j.d(t, Changed, this, args, false);
		}

		/// <summary>
		/// Example: with isModified already true, Changed is raised but DirtyStateChanged is not;
		/// with the argument false, Changed is raised and the flag is left as it was.
		/// </summary>
		void NotifySessionsChanged(bool isModified)
		{
			bool notify = false;

            if (isModified)
            {
                notify = !this.isModified;
                this.isModified = true;
            }

			RaiseChanged(EventArgs.Empty);

			if (notify)
				RaiseDirtyStateChanged(EventArgs.Empty);
		}

		void NotifySettingsChanged(string property)
		{
			bool notify = !this.isModified;
			this.isModified = true;

			RaisePropertyChanged(new PropertyChangedEventArgs(property));

			if (notify)
				RaiseDirtyStateChanged(EventArgs.Empty);
		}

		void UpdateHeader(sM session)
		{
			// Only non-null T values reach AdjustHeader here, so its removal branch is not taken
			// from this path.
			if (((sf)session).T != null)
			{
				this.AdjustHeader(session.p, ((sf)session).T);
			}

		}

		private void LiveSession_SnapshotAdded(object sender, hc e)
        {
        	if (e.V == hZ.i)
            {
                UpdateHeader((sM)sender);
            }
        }

		private void LiveSession_SessionActiveChanged(object sender, hP e)
		{
			if (e.H.y == hZ.i)
			{
				UpdateHeader(e.H);
			}
		}

		/// <summary>
		/// Gets the text equivalent to the ProjectName property of the project.
		/// </summary>
		public override string ToString()
		{
			return ProjectName;
		}

        public nu GetHeaderFor(nu header) {
			// Returns T of the first live session whose p equals the header, which can itself be
			// null; null when no live session matches.
			foreach (sM session in this.liveSessions_)
			{
				if (session.p.Equals(header))
					return ((sf)session).T;
			}
            return null;
		}

		public bool ContainsItem(sf session)
		{
			if (session == null)
			{
				return false;
			}

			// Header entries are matched by Equals first; live sessions are then matched by
			// reference, and only when the argument is an sM.
			foreach (nu header in this.sessionFileHeaderList)
			{
				if (header.Equals(session.p))
				{
					return true;
				}
			}

			if (session is sM)
			{
				foreach (sM livesession in this.liveSessions_)
				{
					if (livesession == session)
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
