/*
 * Holds a loaded profiler project. The constructor deserializes the file into a start target,
 * session settings, instance collection rules and session headers, then subscribes to change
 * events on the first three. Any of those changes, or an added session, marks the document dirty
 * and raises PropertyChanged or ContentChanged. DirtyStateChanged fires only on the clean-to-dirty
 * transition, and again when Save clears the flag. Save writes indented UTF-8 XML and records the
 * new path.
 */
namespace App.Profiling {
	using System;
	using System.IO;
	using System.Xml.Serialization;
	using System.Windows.Forms;
	using System.Collections;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Globalization;

	using GaltaVan;

	using GaltaVan.NetMemProfiler.Core.Serialization;
	using System.Xml;
	using GaltaVan.Collections;
	using GaltaVan.Threading;

	public partial class ProfilerProjectDocument : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler ContentChanged;
		public event EventHandler DirtyStateChanged;

		public ProfilerProjectDocument(string filePath) {
			sessionFileHeaders = new ArrayList();
			distributors = new ArrayList();

			filePath_ = "";

			if (filePath == null) {
				throw new ArgumentNullException("filePath cannot be null.", "filePath");
			}

			// FileNotFoundException, DirectoryNotFoundException and InvalidOperationException pass
			// through unchanged, and critical exceptions are rethrown as they are. Any other
			// failure is wrapped in an IOException that names the path.
			try {
				ProfilerProject projectInfo;

				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					projectInfo = (ProfilerProject)ProjectReader.Deserialize(fs, typeof(ProfilerProject));
				}

				startInfo = new ProfileTarget(projectInfo.StartInfo);
				settings = new SessionSettings(projectInfo.SessionSettings);
				instanceDataCollectionRules = new InstanceRuleSet(projectInfo.InstanceDataCollectionRules);

				// Headers are resolved against the project file's own folder, so entries stored
				// relative to the project follow it when it is moved.
				sessionFileHeaders.AddRange(GetSessionFileHeaders(projectInfo.SessionFileHeaders, Path.GetDirectoryName(filePath)));

				filePath_ = filePath;
				uiReceiverStartMode = ProfilerDefaults.AlwaysListen;

				// Subscribing only after every object is built means the load itself cannot mark
				// the new document dirty.
				HookEvents();
			} catch (FileNotFoundException) {
				throw;
			} catch (DirectoryNotFoundException) {
				throw;
			} catch (InvalidOperationException) {
				throw;
			} catch (Exception e) {
				if (ExceptionHelper.IsCritical(e)) {
					throw;
				}

				throw new System.IO.IOException(string.Format(CultureInfo.CurrentCulture,
					"Failed to open profiler project at '{0}'.", filePath), e);
			}
		}

		private void HookEvents() {
			this.startInfo.PropertyChanged += new PropertyChangedEventHandler(startInfo_PropertyChanged);
			this.settings.SettingsChanged += new EventHandler(settings_SettingsChanged);
			this.instanceDataCollectionRules.CollectionChanged += new EventHandler(instanceDataCollectionRules_CollectionChanged);
		}

		void startInfo_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			FirePropertyChanged("StartInfo");
		}

		void instanceDataCollectionRules_CollectionChanged(object sender, System.EventArgs e) {
			FirePropertyChanged("InstanceDataCollectionRules");
		}

		void settings_SettingsChanged(object sender, EventArgs e) {
			FirePropertyChanged("Settings");
		}

		/// <summary>
		/// The writer is closed even if serialization fails. The dirty flag and path change only
		/// after writing succeeds, so a failed save leaves the document dirty and on its old path.
		/// </summary>
		public void Save(string filePath) {
			if (filePath == null)
				throw new ArgumentNullException("filePath cannot be null.", "filePath");

			try {
				XmlTextWriter writer = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);
				try {
					writer.Formatting = Formatting.Indented;
					this.Save(writer, Path.GetDirectoryName(filePath));
				} finally {
					writer.Close();
				}

				// Saving an already clean document raises no DirtyStateChanged. FilePath is
				// announced only when the path actually differs.
				bool wasDirty = isDirty_;
				isDirty_ = false;

				if (filePath_ != filePath) {
					filePath_ = filePath;
					OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
				}

				if (wasDirty) {
					OnDirtyStateChanged(EventArgs.Empty);
				}
			} catch (Exception e) {
				if (ExceptionHelper.IsCritical(e)) {
					throw;
				}

				throw new IOException(string.Format(CultureInfo.CurrentCulture,
					"Failed to save the profiler project to '{0}'.", filePath), e);
			}
		}

		/// <summary>
		/// The target file's folder is handed to GetProjectInfo, the save-side counterpart of the
		/// folder used when loading headers.
		/// </summary>
		private void Save(XmlWriter writer, string baseFolder) {
			XmlSerializer serializer = XmlSerializerFactory.GetCachedSerializer(typeof(ProfilerProject));
			ProfilerProject pi = GetProjectInfo(baseFolder);
			serializer.Serialize(writer, pi);
		}

		/// <summary>
		/// Each header is first built against the base folder, then replaced by whatever the
		/// factory returns for its current URI.
		/// </summary>
		private SessionHeader[] GetSessionFileHeaders(GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader[] xmlHeaders, string baseFolder) {
			List<SessionHeader> results = new List<SessionHeader>();
			foreach (GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader xmlHeader in xmlHeaders) {
				SessionHeader header = new SessionHeader(xmlHeader, baseFolder);
				header = SessionHeaderHost.Factory.GetSessionWithCurrentUri(header);
				results.Add(header);
			}

			return results.ToArray();
		}

		/// <summary>
		/// Returns a new array, so changing it does not alter the document's session list.
		/// </summary>
		public SessionHeader[] GetHeaders() {
			return (SessionHeader[])sessionFileHeaders.ToArray(typeof(SessionHeader));
		}

		/// <summary>
		/// The new header's file length is refreshed before the duplicate check. An address whose
		/// header Equals an existing one is ignored with no events and no dirty mark.
		/// </summary>
		public void AddSession(string hostNameAndPath) {
			SessionHeader header = SessionHeaderHost.Factory.CreateSessionFileHeaderForUri(hostNameAndPath);
			header.CheckForLatestFileLength();

			foreach (SessionHeader otherHeader in sessionFileHeaders) {
				if (header.Equals(otherHeader)) {
					return;
				}
			}

			sessionFileHeaders.Add(header);

			OnSessionFileHeadersChanged(true);
		}

		public string FilePath {
			get {
				return filePath_;
			}
		}

		/// <summary>
		/// While filePath_ is empty, both names fall back to defaultTitle_. For example,
		/// "dir\Leak.prj" gives FileName "Leak.prj" and ProjectName "Leak".
		/// </summary>
		public string FileName {
			get { 
				if (filePath_.Length > 0)
					return Path.GetFileName(filePath_);
				else
					return defaultTitle_;
			}
		}

		public string ProjectName {
			get { 
				if (filePath_.Length > 0)
					return Path.GetFileNameWithoutExtension(filePath_);
				else
					return defaultTitle_;
			}
		}

		public bool IsDirty {
			get { return isDirty_; }
		}

		public SessionSettings Settings {
			get { return settings; }
		}

		public ProfileTarget StartInfo {
			get { return startInfo; }
		}

		public InstanceRuleSet InstanceDataCollectionRules {
			get { return instanceDataCollectionRules; }
		}

		/// <summary>
		/// PropertyChanged runs synchronously on the caller's thread. ContentChanged and
		/// DirtyStateChanged instead go through EventRaiser.InvokeEventHandlerAsync together with
		/// uiReceiverStartMode.
		/// </summary>
		protected void OnPropertyChanged(PropertyChangedEventArgs e) {
			if (this.PropertyChanged != null) {
				this.PropertyChanged(this, e);
			}
		}

		protected void OnDirtyStateChanged(EventArgs e) {
			EventRaiser.InvokeEventHandlerAsync(uiReceiverStartMode, DirtyStateChanged, this, e, false);
		}

		protected void OnContentChanged(EventArgs e) {
			EventRaiser.InvokeEventHandlerAsync(uiReceiverStartMode, ContentChanged, this, e, false);
		}

		/// <summary>
		/// Passing true marks the document dirty; passing false would only raise ContentChanged.
		/// AddSession passes true.
		/// </summary>
		private void OnSessionFileHeadersChanged(bool isIncluded) {
			// We don't track added/removed, since we don't need it at the moment
			// and since it actually _should_ be indistinguishable from the user's point of view.
			bool wasFirstUpdate = false;
			if (isIncluded) {
				wasFirstUpdate = !isDirty_;
				isDirty_ = true;
			}

			OnContentChanged(EventArgs.Empty);

			if (wasFirstUpdate) {
				OnDirtyStateChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// For example, three edits after a save raise PropertyChanged three times but
		/// DirtyStateChanged only once.
		/// </summary>
		private void FirePropertyChanged(string propertyName) {
			bool wasFirstUpdate = !isDirty_;
			isDirty_ = true;

			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

			if (wasFirstUpdate)
				OnDirtyStateChanged(EventArgs.Empty);
		}

		public override string ToString() {
			return ProjectName;
		}

		private string defaultTitle_;

		private string filePath_;

		/// <summary>
		/// Holds SessionHeader items; GetHeaders depends on that when it converts the list to a
		/// typed array.
		/// </summary>
		private ArrayList sessionFileHeaders;

		private ProfileTarget startInfo;
		private SessionSettings settings;
		private InstanceRuleSet instanceDataCollectionRules;

		private ProfilerDefaults uiReceiverStartMode;

		private readonly ArrayList distributors;
		private bool isDirty_ = false;

		private static readonly Log trace = LogFactory.Create();
	}
}
