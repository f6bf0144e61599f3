/*
 * Holds one profiling project: the start target, session settings, data collection rules, ignored
 * issues, filters and a list of session file headers. It loads and saves all of these as one XML
 * document. A project is either built fresh from a name and optional templates, or read from a
 * file in a fixed element order. Only after either path are the child objects' change events
 * hooked. Each child change then runs through MarkModified, and each session list change through
 * NotifySessionFilesChanged, so one modified flag tracks unsaved edits. SaveAs clears that flag
 * and records the path, and Saved is raised whenever an edit or a save flips the flag.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Profiler
{
	public partial class ProfilerProject : INotifyPropertyChanged
	{
		/// <summary>
		/// Kept for building and registering session file headers through Et() when files are
		/// loaded or added.
		/// </summary>
		private SessionFactory context;
		private ProfilingStartInfo startInfo;
		private SessionSettings settings;
		private DataCollectionRules dataRules;
		private IgnoredIssueList ignoredIssues;
		private FilterCollection filters;
		/// <summary>
		/// Holds SessionFileHeader objects; GetSessionFiles hands out array copies, never this list
		/// itself.
		/// </summary>
		private ArrayList sessionFiles = new ArrayList();
		private ArrayList extraSessionFiles = new ArrayList();
		/// <summary>
		/// True while there are unsaved edits, and exposed as IsDirty. A fresh project starts true
		/// and a loaded one false.
		/// </summary>
		private bool modified;
		/// <summary>
		/// Empty until the project is loaded from or saved to a file; FileName and Name fall back
		/// to defaultName while it is empty.
		/// </summary>
		private string projectFilePath = "";
		private string defaultName;

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler Changed;
		public event EventHandler Saved;

		static ProfilerProject()
		{
			sharedInstance = global::Profiler.BE.o();
		}

		// ctors
		internal ProfilerProject(SessionFactory context, string name, ProfilingStartInfo	startInfo, SessionSettings settings, DataCollectionRules dataRules)
		{
			this.context = context;
			// The name is checked before any field but context is set, so a rejected name throws
			// ArgumentException and no child objects are created.
			if(!PathUtilities.o(name))
			{
				throw new ArgumentException("The provided name is not a valid file name.");
			}
			defaultName = name;
			// startInfo and settings are copied through Duplicate and Copy, so later edits through
			// this project leave the caller's objects alone; null templates give default
			// instances.
			this.startInfo = (startInfo != null)? startInfo.Duplicate(): new ProfilingStartInfo();
			this.settings = (settings != null)? settings.Copy(): new SessionSettings();
			this.dataRules = (dataRules != null)? dataRules.EV(): new DataCollectionRules();
			ignoredIssues = new IgnoredIssueList();
			filters = new FilterCollection();
			this.HookEvents();
			// A new project has never been written, so IsDirty is true until SaveAs succeeds.
			modified = true;
		}

		/// <summary>
		/// Loads a project from XML. Start info, session settings, data collection rules and
		/// SessionFileHeaders must come in that order, followed by the optional IgnoredIssues and
		/// FilterDefinitions sections; a missing optional section gives an empty list. The modified
		/// flag stays false, and events are hooked only after reading, so loading never marks the
		/// project dirty.
		/// </summary>
		internal ProfilerProject(SessionFactory context, string filePath)
		{
			if(filePath == null)
			{
				throw new ArgumentNullException("filePath", "filePath cannot be null.");
			}

			this.context = context;
			try
			{
				XmlTextReader reader = new XmlTextReader(filePath);
				// With no resolver the reader does not fetch external entities or DTDs that the
				// file refers to.
				reader.XmlResolver = null;
				try
				{
					reader.ReadStartElement("ProfilerProject");
					startInfo = ReadStartInfo(reader);
					this.settings = new SessionSettings(reader);
					dataRules = new DataCollectionRules(reader);
					// The project file's folder is handed to each header as inDir.
					this.sessionFiles.AddRange(ReadSessionFileHeaders(reader, Path.GetDirectoryName(filePath)));
					if(reader.IsStartElement("IgnoredIssues"))
					{
						ignoredIssues = new IgnoredIssueList(new XmlSectionReader(reader));
					}
					else
					{
						ignoredIssues = new IgnoredIssueList();
					}
					if(reader.IsStartElement("FilterDefinitions"))
					{
						filters = new FilterCollection(new XmlSectionReader(reader));
					}
					else
					{
						filters = new FilterCollection();
					}
					// The closing ProfilerProject tag must follow the last section directly; any
					// other element there makes ReadEndElement throw.
					reader.ReadEndElement();
				}
				finally
				{
					reader.Close();
				}
				projectFilePath = filePath;
				this.HookEvents();
			}
			catch(FileNotFoundException)
			{
				// A missing file, a missing folder and InvalidOperationException pass through
				// unchanged. Any other failure, including malformed XML, is wrapped in an
				// IOException naming the path, unless ExceptionFilter.c asks for it to be rethrown
				// as is.
				throw;
			}
			catch(DirectoryNotFoundException)
			{
				throw;
			}
			catch(InvalidOperationException)
			{
				throw;
			}
			catch(Exception ex)
			{
				if(ExceptionFilter.c(ex))
				{
					throw;
				}

				throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", new object[] {filePath}), ex);
			}
		}

		/// <summary>
		/// Subscribes this project to each child object's change event and needs all five fields to
		/// be non-null. Each constructor calls it once, after the children are final, so only later
		/// edits reach the handlers below.
		/// </summary>
		private void HookEvents()
		{
			startInfo.PropertyChanged += new PropertyChangedEventHandler(this.OnStartInfoChanged);
			this.settings.Changed += new EventHandler(this.OnSettingsChanged);
			dataRules.V += new EventHandler(this.OnDataCollectionRulesChanged);
			ignoredIssues.V += new EventHandler(this.OnIgnoredIssuesChanged);
			filters.BD(new EventHandler(this.OnFiltersChanged));
		}

		/// <summary>
		/// Each handler forwards to MarkModified with the name of the project property that exposes
		/// the changed child, so listeners see names such as InstanceDataCollectionRules.
		/// </summary>
		private void OnFiltersChanged(object context, EventArgs args)
		{
			this.MarkModified("Filters");
		}

		private void OnIgnoredIssuesChanged(object context, EventArgs args)
		{
			this.MarkModified("IgnoredIssues");
		}

		private void OnStartInfoChanged(object context, PropertyChangedEventArgs args)
		{
			this.MarkModified("StartInfo");
		}

		private void OnDataCollectionRulesChanged(object context, EventArgs args)
		{
			this.MarkModified("InstanceDataCollectionRules");
		}

		private void OnSettingsChanged(object context, EventArgs args)
		{
			this.MarkModified("Settings");
		}

		/// <summary>
		/// Writes the whole project as indented UTF-8 XML, passing the file's folder on for the
		/// session headers. On success the project is clean, FilePath may change, and Saved fires
		/// if the project had been dirty. On failure the flag and the path stay as they were, and
		/// the error is rethrown or wrapped as in loading.
		/// </summary>
		public void SaveAs(string filePath)
		{
			if(filePath == null)
			{
				throw new ArgumentNullException("filePath", "filePath cannot be null.");
			}

			try
			{
				XmlTextWriter writer = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);
				try
				{
					writer.Formatting = Formatting.Indented;
					this.WriteProject(writer, Path.GetDirectoryName(filePath));
				}
				finally
				{
					// Closing in finally releases the file even when WriteProject throws.
					writer.Close();
				}

				// Example: saving a dirty project to a new path clears the flag, raises
				// PropertyChanged for FilePath, then raises Saved. Saving an unchanged project to
				// the same path raises neither.
				bool wasModified = modified;
				modified = false;
				if(projectFilePath != filePath)
				{
					projectFilePath = filePath;
					this.OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
				}

				if(wasModified)
				{
					this.OnSaved(EventArgs.Empty);
				}
			}
			catch(Exception ex)
			{
				if(ExceptionFilter.c(ex))
				{
					throw;
				}

				throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", new object[] {filePath}), ex);
			}
		}

		// serializers
		private static void WriteConnectStartInfo(XmlWriter writer, ProcessStartInfo psi)
		{
			// Only FileName, Arguments, WorkingDirectory and UseShellExecute are stored, in the
			// order ReadConnectStartInfo expects; no other ProcessStartInfo property is persisted.
			writer.WriteStartElement("ConnectStartInfo");
			writer.WriteElementString("FileName", psi.FileName);
			writer.WriteElementString("Arguments", psi.Arguments);
			writer.WriteElementString("WorkingDirectory", psi.WorkingDirectory);
			// The invariant culture writes True or False, which bool.Parse reads back on any
			// machine.
			writer.WriteElementString("UseShellExecute", psi.UseShellExecute.ToString(CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		private static ProcessStartInfo ReadConnectStartInfo(XmlReader reader)
		{
			// Reads the four elements strictly in written order, so a missing or reordered element
			// throws. bool.Parse throws FormatException on any text other than true or false, in
			// any letter case.
			reader.ReadStartElement("ConnectStartInfo");
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.FileName = reader.ReadElementString("FileName");
			psi.Arguments = reader.ReadElementString("Arguments");
			psi.WorkingDirectory = reader.ReadElementString("WorkingDirectory");
			psi.UseShellExecute = bool.Parse(reader.ReadElementString("UseShellExecute"));
			reader.ReadEndElement();

			return psi;
		}

		/// <summary>
		/// Wraps each header in one SessionFileHeaders element; with no headers this becomes an
		/// empty element, which ReadSessionFileHeaders handles separately.
		/// </summary>
		private void WriteSessionFileHeaders(XmlWriter writer, SessionFileHeader[] sessions, string outDir)
		{
			writer.WriteStartElement("SessionFileHeaders");
			foreach(SessionFileHeader sfh in sessions)
			{
				this.WriteSessionFileHeader(writer, sfh, outDir);
			}
			writer.WriteEndElement();
		}

		private SessionFileHeader[] ReadSessionFileHeaders(XmlReader reader, string inDir)
		{
			ArrayList al = new ArrayList();
			if(!reader.IsStartElement("SessionFileHeaders"))
			{
				throw new XmlException("Expected SessionFileHeaders.");
			}

			// An empty element has no end tag, so ReadStartElement followed by ReadEndElement
			// would fail here; Read steps past it and an empty array is returned.
			if(reader.IsEmptyElement)
			{
				reader.Read();
				return new SessionFileHeader[0];
			}

			reader.ReadStartElement("SessionFileHeaders");
			// The loop relies on the SessionFileHeader constructor moving the reader past its
			// element. Each header goes through context.Et().AZ, and the object returned is the
			// one kept.
			while(reader.IsStartElement("SessionFileHeader"))
			{
				SessionFileHeader sfh = new SessionFileHeader(context, reader, inDir);
					sfh = context.Et().AZ(sfh);
				al.Add(sfh);
			}
			reader.ReadEndElement();

			return (SessionFileHeader[])al.ToArray(typeof(SessionFileHeader));
		}

		// data help
		public SessionFileHeader[] GetSessionFiles()
		{
			// Returns a new array on each call; changing that array does not change the project's
			// list.
			return (SessionFileHeader[])sessionFiles.ToArray(typeof(SessionFileHeader));
		}

		/// <summary>
		/// Gets a header for filePath from context.Et().AM and calls EQ on it before comparing. A
		/// header Equal to one already listed is dropped, with no event and no dirty flag.
		/// Otherwise it is appended, the project becomes dirty and Changed fires.
		/// </summary>
		public void AddSessionFile(string filePath)
		{
				SessionFileHeader sfh = context.Et().AM(filePath);
				sfh.EQ();

			foreach(SessionFileHeader sf in sessionFiles)
			{
				if(sfh.Equals(sf))
				{
					// duplicate path
					return;
				}
			}

			sessionFiles.Add(sfh);
			this.NotifySessionFilesChanged(true);
		}

		/// <summary>
		/// Does nothing when oldSession is null or not listed. A non-null newSession takes the same
		/// index and marks the project dirty. A null one removes the entry and raises Changed,
		/// leaving the modified flag as it was.
		/// </summary>
		private void ReplaceSessionFile(SessionFileHeader oldSession, SessionFileHeader newSession)
		{
			int index = this.IndexOfSessionFile(oldSession);
			if(index >= 0)
			{
				if(newSession != null)
				{
					sessionFiles[index] = newSession;
					this.NotifySessionFilesChanged(true);
				}
				else
				{
					sessionFiles.RemoveAt(index);
					this.NotifySessionFilesChanged(false);
				}
			}
		}

		/// <summary>
		/// Linear search by Equals that returns the first match, or -1 for null or no match.
		/// </summary>
		private int IndexOfSessionFile(SessionFileHeader session)
		{
			if(session == null)
				return -1;

			for(int i = 0; i < sessionFiles.Count; i++)
			{
				if(session.Equals(sessionFiles[i]))
					return i;
			}
			return -1;
		}

		public string FilePath
		{
			get
			{
				return projectFilePath;
			}
		}

		/// <summary>
		/// Example: for a project file named app.xml, FileName gives app.xml and Name gives app. An
		/// unsaved project named Demo gives Demo for both.
		/// </summary>
		public string FileName
		{
			get
			{
				if(projectFilePath.Length > 0)
				{
					return Path.GetFileName(projectFilePath);
				}
				return defaultName;
			}
		}

		public string Name
		{
			get
			{
				if(projectFilePath.Length > 0)
				{
					return Path.GetFileNameWithoutExtension(projectFilePath);
				}
				return defaultName;
			}
		}

		public bool IsDirty
		{
			get
			{
				return modified;
			}
		}

		/// <summary>
		/// This and the properties below return the live child objects, not copies, so edits made
		/// through them raise the events hooked in HookEvents and mark the project dirty.
		/// </summary>
		public SessionSettings Settings
		{
			get
			{
				return this.settings;
			}
		}

		public ProfilingStartInfo StartInfo
		{
			get
			{
				return startInfo;
			}
		}

		public DataCollectionRules InstanceDataCollectionRules
		{
			get
			{
				return dataRules;
			}
		}

		public IgnoredIssueList IgnoredIssues
		{
			get
			{
				return ignoredIssues;
			}
		}

		public FilterCollection FilterCollection
		{
			get
			{
				return filters;
			}
		}

		/// <summary>
		/// Raises PropertyChanged synchronously; with no subscribers nothing happens.
		/// </summary>
		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// With fileSet true the project is marked dirty, and Saved is raised if it was clean; with
		/// false only Changed is raised. Example: adding a file to a clean project raises Changed
		/// and then Saved, and a second add raises only Changed.
		/// </summary>
		private void NotifySessionFilesChanged(bool fileSet)
		{
			bool wasModified = false;
			if(fileSet)
			{
				wasModified = !modified;
				modified = true;
			}

			this.OnChanged(EventArgs.Empty);
			if(wasModified)
			{
				this.OnSaved(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raises PropertyChanged with prop on every call but Saved only on the step from clean to
		/// dirty. Two edits after a save therefore give two PropertyChanged events and one Saved.
		/// </summary>
		private void MarkModified(string prop)
		{
			bool wasMod = !modified;
			modified = true;
			this.OnPropertyChanged(new PropertyChangedEventArgs(prop));

			if(wasMod)
			{
				this.OnSaved(EventArgs.Empty);
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
