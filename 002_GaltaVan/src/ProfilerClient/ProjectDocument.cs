/*
 * Loads a profiler project from an XML file into start-info, settings and collection-rule objects
 * plus a list of session files, and writes them back on Save. A change in any of the three objects
 * marks the document dirty and raises PropertyChanged with that part's name. Edits to the session
 * file list raise ContentChanged. DirtyChanged fires when the flag goes from clean to dirty, and
 * again when a save clears it. Live session items can be attached alongside the file list, and
 * when one reaches ItemState.Q its file entry is swapped for the item's newer file.
 */
namespace ProfilerClient
{
    using GaltaVan;
    using GaltaVan.Profiler;
    using GaltaVan.NetMemProfiler.Core;
    using GaltaVan.NetMemProfiler.Core.Serialization;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Xml;

    public partial class ProjectDocument : INotifyPropertyChanged
    {
      /// <summary>
      /// All three events subscribe through the same compare-and-exchange retry loop, so concurrent
      /// add or remove calls cannot drop a handler.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler d = this.alu;
				PropertyChangedEventHandler d2;
				do
				{
					d2 = d;
					PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Combine(d2, value);
					d = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.alu, value2, d2);
				}
				while (d != d2);
			}
			remove
			{
				PropertyChangedEventHandler d = this.alu;
				PropertyChangedEventHandler d2;
				do
				{
					d2 = d;
					PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Remove(d2, value);
					d = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.alu, value2, d2);
				}
				while (d != d2);
			}
		}
        
		public event EventHandler ContentChanged
		{
			add
			{
				EventHandler handler = this.alv;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler handler3 = (EventHandler)Delegate.Combine(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this.alv, handler3, handler2);
				}
				while (handler != handler2);
			}
			remove
			{
				EventHandler handler = this.alv;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this.alv, handler3, handler2);
				}
				while (handler != handler2);
			}
		}

		public event EventHandler DirtyChanged
		{
			add
			{
				EventHandler handler = this.alw;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler handler3 = (EventHandler)Delegate.Combine(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this.alw, handler3, handler2);
				}
				while (handler != handler2);
			}
			remove
			{
				EventHandler handler = this.alw;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this.alw, handler3, handler2);
				}
				while (handler != handler2);
			}
		}

        public ProjectDocument(string filePath)
        {
            this.alr = new ArrayList();
            this.I = new ArrayList();
            this.alt = "";
            // A null path is rejected before the try block, so it surfaces as
            // ArgumentNullException and is never wrapped in IOException.
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath cannot be null.", "filePath");
            }
            // FileNotFoundException, DirectoryNotFoundException and InvalidOperationException pass
            // through unchanged. Any other exception is rethrown as it is when ExceptionFilter.P
            // accepts it, and otherwise wrapped in an IOException that names the path.
            try
            {
                ProfilerProject project = null;
                // The file is opened read-only with FileShare.Read, so other readers may keep it
                // open. The stream is closed before the loaded parts are copied.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    project = (ProfilerProject)ProjectSerializer.f(stream, typeof(ProfilerProject));
                }
                this.C = new ProfilerStartInfo(project.StartInfo);
                this.alp = new ProfilerSettings(project.SessionSettings);
                this.alq = new CollectionRules(project.InstanceDataCollectionRules);
                // The session file headers are given the project file's directory as their base
                // path.
                this.alr.AddRange(this.CreateSessionFiles(project.SessionFileHeaders, Path.GetDirectoryName(filePath)));
                this.alt = filePath;
                this.a = global::ProfilerClient.I.Y;
                // Subscribing comes last, so building the parts above cannot mark the freshly
                // loaded document dirty.
                this.SubscribeEvents();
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
            catch (Exception exception)
            {
                if (ExceptionFilter.P(exception))
                {
                    throw;
                }
                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", new object[] { filePath }), exception);
            }
        }

        /// <summary>
        /// Each handler calls MarkDirty with its part's name. Calling this a second time would add
        /// duplicate handlers and double every notification.
        /// </summary>
        private void SubscribeEvents()
        {
            this.C.t += new PropertyChangedEventHandler(this.OnStartInfoChanged);
            this.alp.SettingsChanged += new EventHandler(this.OnSettingsChanged);
            this.alq.K += new EventHandler(this.OnCollectionRulesChanged);
        }

        private void OnStartInfoChanged(object sender, PropertyChangedEventArgs e)
        {
            this.MarkDirty("StartInfo");
        }

        private void OnCollectionRulesChanged(object sender, EventArgs e)
        {
            this.MarkDirty("InstanceDataCollectionRules");
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            this.MarkDirty("Settings");
        }

        public void Save(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath cannot be null.", "filePath");
            }
            try
            {
                // The writer is closed in the finally block even when writing fails. The dirty
                // flag and path are updated only after a successful write, so a failed save leaves
                // the document dirty and at its old path.
                XmlTextWriter textWriter = new XmlTextWriter(filePath, Encoding.UTF8);
                try
                {
                    textWriter.Formatting = Formatting.Indented;
                    this.WriteProject(textWriter, Path.GetDirectoryName(filePath));
                }
                finally
                {
                    textWriter.Close();
                }
                // The old flag is captured before clearing. DirtyChanged is then raised only when
                // this save moved the document from dirty to clean, and it comes after any
                // FilePath notification.
                bool als = this.als;
                this.als = false;
                // Saving to the current path raises no FilePath notification. Saving elsewhere
                // makes the new path current, and FileName and FileTitle follow it.
                if (this.alt != filePath)
                {
                    this.alt = filePath;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
                }
                if (als)
                {
                    this.OnDirtyChanged(EventArgs.Empty);
                }
            }
            catch (Exception exception)
            {
                if (ExceptionFilter.P(exception))
                {
                    throw;
                }
                throw new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", new object[] { filePath }), exception);
            }
        }

        private void WriteProject(XmlWriter xmlWriter, string relativeTo)
        {
            System.Xml.Serialization.XmlSerializer serializer = XmlMappingCache.mI(typeof(ProfilerProject));
            ProfilerProject o = this.CreateSerializationProject(relativeTo);
            serializer.Serialize(xmlWriter, o);
        }

        private SessionFile[] CreateSessionFiles(SessionFileHeader[] sessionFileHeaders, string basePath)
        {
            List<SessionFile> list = new List<SessionFile>();
            // Each header becomes a SessionFile under basePath and is then passed through
            // SessionFileService.Y.R, and that call's result is what gets stored. An empty header
            // array yields an empty array, and a null one throws when enumerated.
            foreach (SessionFileHeader header in sessionFileHeaders)
            {
                SessionFile oLD = new SessionFile(header, basePath);
                oLD = SessionFileService.Y.R(oLD);
                list.Add(oLD);
            }
            return list.ToArray();
        }

        public SessionFile[] GetSessionFiles()
        {
            // Returns a new array copied from the internal list, so changing it does not alter the
            // document.
            return (SessionFile[]) this.alr.ToArray(typeof(SessionFile));
        }

        public void AddSessionFile(string filePath)
        {
            // The entry is built and jN is called on it before the duplicate check. If an equal
            // entry is already listed, the method returns without adding anything or marking
            // dirty. Otherwise the file is appended and the document becomes dirty.
            SessionFile wg = SessionFileService.Y.o(filePath);
            wg.jN();
            foreach (SessionFile wg2 in this.alr)
            {
                if (wg.Equals(wg2))
                {
                    return;
                }
            }
            this.alr.Add(wg);
            this.NotifyContentChanged(true);
        }

        public void RemoveSessionFile(SessionFile s)
        {
            // If s.R is an item in the attached list, that item is unsubscribed, removed and has
            // SK called before the file entry itself is looked up.
            SessionItem sessionByOldHeader = s.R;
            if (sessionByOldHeader != null)
            {
                int index = this.I.IndexOf(sessionByOldHeader);
                if (index >= 0)
                {
                    sessionByOldHeader.a -= new ItemEventHandler(this.OnItemEvent);
                    sessionByOldHeader.k -= new ItemUpdatedHandler(this.OnItemUpdated);
                    this.I.RemoveAt(index);
                    sessionByOldHeader.SK();
                }
            }
            int sessionIndex = this.IndexOfSessionFile(s);
            // Only finding and removing an equal entry marks the document dirty. An unknown file
            // changes nothing and raises no event.
            if (sessionIndex >= 0)
            {
                this.alr.RemoveAt(sessionIndex);
                this.NotifyContentChanged(true);
            }
        }

        /// <summary>
        /// The item's O joins the file list and the item joins the attached list. ContentChanged is
        /// raised, but the document is not marked dirty.
        /// </summary>
        internal void AttachItem(SessionItem newSession)
        {
            this.alr.Add(newSession.O);
            this.I.Add(newSession);
            newSession.a += new ItemEventHandler(this.OnItemEvent);
            newSession.k += new ItemUpdatedHandler(this.OnItemUpdated);
            this.NotifyContentChanged(false);
        }

        internal void DetachItem(SessionItem session)
        {
            // The item must be attached. Otherwise IndexOf gives -1 and RemoveAt throws
            // ArgumentOutOfRangeException after the handlers were already removed.
            int index = this.I.IndexOf(session);
            int sessionIndex = this.IndexOfSessionFile(session.O);
            session.a -= new ItemEventHandler(this.OnItemEvent);
            session.k -= new ItemUpdatedHandler(this.OnItemUpdated);
            this.I.RemoveAt(index);
            // The item's O entry is replaced by its R. When R is null, the entry is instead
            // removed without marking the document dirty.
            this.ReplaceSessionFile(session.O, session.R);
        }

        private void ReplaceSessionFile(SessionFile oldHeader, SessionFile newHeader)
        {
            int sessionIndex = this.IndexOfSessionFile(oldHeader);
            if (sessionIndex >= 0)
            {
                if (newHeader != null)
                {
                    int newHeaderIndex = this.IndexOfSessionFile(newHeader);
                    // If the new file is already listed at another position, that copy is removed
                    // first so it does not appear twice. The old index is then looked up again,
                    // because the removal can shift it. Example: with [A, B, C] and C replaced by
                    // A, C is at 2 and A at 0. Removing A gives [B, C], C is found again at 1, and
                    // the result is [B, A].
                    if ((newHeaderIndex >= 0) && (sessionIndex != newHeaderIndex))
                    {
                        this.alr.RemoveAt(newHeaderIndex);
                        sessionIndex = this.IndexOfSessionFile(oldHeader);
                    }
                    // A real replacement marks the document dirty, while the null branch below
                    // only drops the entry and raises ContentChanged.
                    this.alr[sessionIndex] = newHeader;
                    this.NotifyContentChanged(true);
                }
                else
                {
                    this.alr.RemoveAt(sessionIndex);
                    this.NotifyContentChanged(false);
                }
            }
        }

        private int IndexOfSessionFile(SessionFile sfh)
        {
            // Linear search using the given file's Equals. A null argument or no match returns -1.
            if (sfh != null)
            {
                for (int i = 0; i < this.alr.Count; i++)
                {
                    if (sfh.Equals(this.alr[i]))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public string FullFilePath
        {
            get
            {
                return this.alt;
            }
        }

        public string FileName
        {
            get
            {
                if (this.alt.Length > 0)
                {
                    return Path.GetFileName(this.alt);
                }
                return l;
            }
        }

        public string FileTitle
        {
            get
            {
                if (this.alt.Length > 0)
                {
                    return Path.GetFileNameWithoutExtension(this.alt);
                }
                return l;
            }
        }

        public bool IsDirty
        {
            get
            {
                return this.als;
            }
        }

        public ProfilerSettings Settings
        {
            get
            {
                return this.alp;
            }
        }

        public ProfilerStartInfo StartInfo
        {
            get
            {
                return this.C;
            }
        }

        public CollectionRules CollectionRules
        {
            get
            {
                return this.alq;
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.alu != null)
            {
                this.alu(this, e);
            }
        }

        protected void OnDirtyChanged(EventArgs e)
        {
            d.W(this.a, this.alw, this, e, false);
        }

        protected void OnContentChanged(EventArgs e)
        {
            d.W(this.a, this.alv, this, e, false);
        }

        private void NotifyContentChanged(bool changed)
        {
            // ContentChanged is always raised. When changed is true the document is marked dirty,
            // and DirtyChanged follows only if it was clean before. For example, two
            // AddSessionFile calls on a clean document raise ContentChanged twice and DirtyChanged
            // once.
            bool hasChanged = false;
            if (changed)
            {
                hasChanged = !this.als;
                this.als = true;
            }
            this.OnContentChanged(EventArgs.Empty);
            if (hasChanged)
            {
                this.OnDirtyChanged(EventArgs.Empty);
            }
        }

        private void MarkDirty(string propertyName)
        {
            // Same clean-to-dirty rule, but the first notification is PropertyChanged with the
            // part's name. The first settings edit after a save raises PropertyChanged for
            // Settings and then DirtyChanged. Later edits raise only PropertyChanged.
            bool hasChanged = !this.als;
            this.als = true;
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            if (hasChanged)
            {
                this.OnDirtyChanged(EventArgs.Empty);
            }
        }

        private void UpdateItemSessionFile(SessionItem session)
        {
            // Only a non-null R replaces the O entry, so this path never removes a file from the
            // list.
            if (session.R != null)
            {
                this.ReplaceSessionFile(session.O, session.R);
            }
        }

        private void OnItemEvent(object sender, ItemEventArgs e)
        {
            // Both item handlers act only when the item's state is ItemState.Q. OnItemEvent reads
            // the state from the event arguments, and OnItemUpdated reads it from the item carried
            // in them.
            if (e.p == ItemState.Q)
            {
                this.UpdateItemSessionFile((SessionItem) sender);
            }
        }

        private void OnItemUpdated(object sender, ItemUpdateEventArgs e)
        {
            if (e.Y.l == ItemState.Q)
            {
                this.UpdateItemSessionFile(e.Y);
            }
        }

        public override string ToString()
        {
            return this.FileTitle;
        }

        public SessionFile GetRelatedSessionFile(SessionFile sfh)
        {
            // Searches the attached items, not the file list. It returns the R of the first item
            // whose O equals sfh, which may itself be null, and returns null when no item matches.
            foreach (SessionItem session in this.I)
            {
                if (session.O.Equals(sfh))
                {
                    return session.R;
                }
            }
            return null;
        }

        public bool ContainsItem(SessionItemBase sfh)
        {
            int num;
            if (sfh == null)
            {
                return false;
            }
            // An item counts as contained when its O equals a listed file. A SessionItem also
            // counts when that same instance, compared by reference, is in the attached list, even
            // if its O is no longer listed.
            for (num = 0; num < this.alr.Count; num++)
            {
                SessionFile wg = (SessionFile) this.alr[num];
                if (wg.Equals(sfh.O))
                {
                    return true;
                }
            }
            if (sfh is SessionItem)
            {
                for (num = 0; num < this.I.Count; num++)
                {
                    SessionItem session = (SessionItem) this.I[num];
                    if (session == sfh)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static GaltaVan.NetMemProfiler.Core.Serialization.SnapshotHeader GetSnapshotHeader(aN o)
        {
            return o.w();
        }

		static ProjectDocument()
		{
			alo = TypeRegistry.i();
		}
	}
}
