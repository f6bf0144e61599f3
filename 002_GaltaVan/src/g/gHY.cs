/*
 * Holds a profiler project: start info p, session settings s, instance rules cep, ignored issues
 * q, filters ceq, the list t of session files, the list cer of attached sessions, the saved path
 * cet and the modified flag ces. It is built either as a new project or by deserializing a
 * ProfilerProject from a file, and P writes it back as indented UTF-8 XML. Change events from the
 * parts go through SetModified and list edits go through SetChanged. After construction, ces
 * changes value only together with an OutputChanged event. When an attached session reports status
 * SZ.V, its entry in t is replaced by the session's Q.
 */
using System.Collections;
using System.ComponentModel;
using System;
using System.IO;

using System.Xml;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;


namespace g
{
    public partial class gHY : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Changed;
        public event EventHandler OutputChanged;

        /// <summary>
        /// Creates a new, unsaved project. The name must pass cY.M. Each given part is copied
        /// through Dp, eq or D, or replaced by a fresh default when null. ces starts true, so the
        /// project counts as modified until its first save. cet stays empty, so n and i report the
        /// default name.
        /// </summary>
        internal gHY(xo screen, string defaultProjName, xN startInfo, ggN sessionSettings, Kg instanceRules)
        {
            this.t = new ArrayList();
            this.cer = new ArrayList();
            this.cet = "";

            if (!cY.M(defaultProjName))
            {
                throw new ArgumentException("The provided name is not a valid file name.");
            }

            this.ceo = screen;
            this.j = defaultProjName;
            this.p = ((null != startInfo) ? startInfo.Dp() : new xN());
            this.s = ((null != sessionSettings) ? sessionSettings.eq() : new ggN());
            this.cep = ((null != instanceRules) ? instanceRules.D() : new Kg());
            this.q = new lY();
            this.ceq = new KZ();

            this.HookEvents();
            this.ces = true;
        }

        /// <summary>
        /// Loads a project from sourcePath. Session file headers are resolved against the file's
        /// directory, and missing ignored issues or filter definitions fall back to empty
        /// instances. cet is set to the path, and ces is left false.
        /// </summary>
        internal gHY(xo screen, string sourcePath)
        {
            this.t = new ArrayList();
            this.cer = new ArrayList();
            this.cet = "";

            if (null == sourcePath)
            {
                throw new ArgumentNullException("filePath cannot be null.", "filePath");
            }

            this.ceo = screen;
            try
            {
                ProfilerProject profilerProject = null;
                // The stream is opened read-only with FileShare.Read and is closed before any of
                // the parts are built.
                using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    profilerProject = (ProfilerProject)Si.H(stream, typeof(ProfilerProject));
                }

                this.p = new xN(profilerProject.StartInfo);
                this.s = new ggN(profilerProject.SessionSettings);
                this.cep = new Kg(profilerProject.InstanceDataCollectionRules);
                this.t.AddRange(this.CreateSessionFiles(profilerProject.SessionFileHeaders, System.IO.Path.GetDirectoryName(sourcePath)));
                if (null != profilerProject.IgnoredIssues)
                {
                    this.q = new lY(profilerProject.IgnoredIssues);
                }
                else
                {
                    this.q = new lY();
                }

                if (null != profilerProject.FilterDefinitions)
                {
                    this.ceq = new KZ(profilerProject.FilterDefinitions);
                }
                else
                {
                    this.ceq = new KZ();
                }
                this.cet = sourcePath;
                this.HookEvents();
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
                if (gx.t(ex))
                {
                    throw;
                }
                throw new IOException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Failed to open profiler project at '{0}'.", new object[]
                {
                    sourcePath
                }), ex);
            }
        }

        /// <summary>
        /// Each part's change event marks the project modified under its own property name. Both
        /// constructors call this only after all five parts are assigned.
        /// </summary>
        private void HookEvents()
        {
            this.p.N += new PropertyChangedEventHandler(this.OnStartInfoChanged);
            this.s.c += new EventHandler(this.OnSettingsChanged);
            this.cep.E += new EventHandler(this.OnInstanceRulesChanged);
            this.q.l += new EventHandler(this.OnIgnoredIssuesChanged);
            this.ceq.l += new EventHandler(this.OnFiltersChanged);
        }

        private void OnFiltersChanged(object sender, EventArgs e)
        {
            this.SetModified("Filters");
        }

        private void OnIgnoredIssuesChanged(object sender, EventArgs e)
        {
            this.SetModified("IgnoredIssues");
        }

        private void OnStartInfoChanged(object sender, PropertyChangedEventArgs e)
        {
            this.SetModified("StartInfo");
        }

        private void OnInstanceRulesChanged(object sender, EventArgs e)
        {
            this.SetModified("InstanceDataCollectionRules");
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            this.SetModified("Settings");
        }

        /// <summary>
        /// Saves the project to text. The writer is closed in finally before any state changes, so
        /// ces is cleared, cet is updated and events are raised only after the write has succeeded.
        /// A FilePath change is announced only for a new path, and OutputChanged only if the
        /// project had been modified. Errors go through gx.t, as in the loading constructor: it
        /// decides between rethrowing and wrapping in an IOException.
        /// </summary>
        public void P(string text)
        {
            if (null == text)
            {
                throw new ArgumentNullException("filePath cannot be null.", "filePath");
            }
            try
            {
                XmlTextWriter xmlTextWriter = new XmlTextWriter(text, System.Text.Encoding.UTF8);
                try
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    this.WriteProject(xmlTextWriter, System.IO.Path.GetDirectoryName(text));
                }
                finally
                {
                    xmlTextWriter.Close();
                }
                bool wasModified = this.ces;
                this.ces = false;
                if (this.cet != text)
                {
                    this.cet = text;
                    this.V(new PropertyChangedEventArgs("FilePath"));
                }
                if (wasModified)
                {
                    this.ug(EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                if (gx.t(ex))
                {
                    throw;
                }
                throw new IOException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Failed to save the profiler project to '{0}'.", new object[]
                {
                    text
                }), ex);
            }
        }

        private void WriteProject(XmlWriter textWriter, string directory)
        {
            // The directory of the target file is passed on to L, so the session file headers are
            // built for that location.
            XmlSerializer xmlSerializer = @if.l(typeof(ProfilerProject));
            ProfilerProject profilerProject = this.CreateProject(directory);
            xmlSerializer.Serialize(textWriter, profilerProject);
        }

        private ProfilerProject CreateProject(string directory)
        {
            return new ProfilerProject
            {
                StartInfo = this.p.Di(),
                SessionSettings = this.s.eM(),
                InstanceDataCollectionRules = this.cep.K(),
                SessionFileHeaders = this.L(directory),
                IgnoredIssues = this.q.P(),
                FilterDefinitions = this.ceq.X()
            };
        }

        private Sl FindSession(ggc sessionFile)
        {
            foreach (Sl sl in this.cer)
            {
                if ((object)sl.F == (object)sessionFile)
                {
                    return sl;
                }
            }
            return null;
        }

        /// <summary>
        /// Each header becomes a ggc for directory. The instance kept in the list is the one that
        /// ceo.L().e returns for it.
        /// </summary>
        private ggc[] CreateSessionFiles(SessionFileHeader[] array, string directory)
        {
            var list = new System.Collections.Generic.List<ggc>();
            foreach (SessionFileHeader value in array)
            {
                ggc ggc = new ggc(this.ceo, value, directory);
                ggc = this.ceo.L().e(ggc);
                list.Add(ggc);
            }
            return list.ToArray();
        }

        public ggc[] GetSessionFiles()
        {
            return (ggc[])this.t.ToArray(typeof(ggc));
        }

        /// <summary>
        /// Adds the session file for path after calling its M(). If an equal entry is already in t,
        /// nothing changes and no event fires; otherwise the file is added and the project is
        /// marked modified.
        /// </summary>
        public void N(string path)
        {
            ggc ggc = this.ceo.L().S(path);
            ggc.M();
            foreach (ggc that in this.t)
            {
                if (ggc.Equals(that))
                {
                    return;
                }
            }
            this.t.Add(ggc);
            this.SetChanged(true);
        }

        /// <summary>
        /// If sessionFile's session is attached here, it is detached first: its events are
        /// unsubscribed, it is removed from cer and sx() is called on it. The file is then removed
        /// from t and the project is marked modified. A file not in t changes nothing further.
        /// </summary>
        public void Y(ggc sessionFile)
        {
            Sl sl = sessionFile.p;

            if (null != sl)
            {
                int num = this.cer.IndexOf(sl);
                if (0 <= num)
                {
                    sl.G -= new SK(this.OnSessionStatusChanged);
                    sl.C -= new SR(this.OnSessionUpdated);
                    this.cer.RemoveAt(num);
                    sl.sx();
                }
            }
            int num2 = this.IndexOfSessionFile(sessionFile);
            if (0 <= num2)
            {
                this.t.RemoveAt(num2);
                this.SetChanged(true);
            }
        }

        /// <summary>
        /// Attaching a session adds both its file and the session and subscribes to both events.
        /// SetChanged(false) raises Changed without marking the project modified.
        /// </summary>
        internal void AddSession(Sl session)
        {
            this.t.Add(session.F);
            this.cer.Add(session);
            session.G += new SK(this.OnSessionStatusChanged);
            session.C += new SR(this.OnSessionUpdated);
            this.SetChanged(false);
        }

        /// <summary>
        /// Detaches session and swaps its file in t for its Q. IndexOf on cer must find the
        /// session, since RemoveAt throws for -1.
        /// </summary>
        internal void e(Sl session)
        {
            int index = this.cer.IndexOf(session);
            this.IndexOfSessionFile(session.F);
            session.G -= new SK(this.OnSessionStatusChanged);
            session.C -= new SR(this.OnSessionUpdated);
            this.cer.RemoveAt(index);
            this.ReplaceSessionFile(session.F, ((Sa)session).Q);
        }

        /// <summary>
        /// Replaces g1 with g2 in t and drops any other entry equal to g2, so it is not listed
        /// twice. Removing that entry can shift g1, so its index is looked up again. For example,
        /// with t = [C, A], replacing A by C removes index 0; A moves to index 0 and becomes C,
        /// leaving [C]. A null g2 just removes g1 without marking the project modified, and a g1
        /// not in t does nothing.
        /// </summary>
        private void ReplaceSessionFile(ggc g1, ggc g2)
        {
            int num = this.IndexOfSessionFile(g1);
            if (0 <= num)
            {
                if (g2 != null)
                {
                    int num2 = this.IndexOfSessionFile(g2);
                    if (0 <= num2 && num != num2)
                    {
                        this.t.RemoveAt(num2);
                        num = this.IndexOfSessionFile(g1);
                    }
                    this.t[num] = g2;
                    this.SetChanged(true);
                    return;
                }
                this.t.RemoveAt(num);
                this.SetChanged(false);
            }
        }

        /// <summary>
        /// Linear search using ggc's Equals; a null argument gives -1.
        /// </summary>
        private int IndexOfSessionFile(ggc sessionFile)
        {
            if (sessionFile == null)
            {
                return -1;
            }
            for (int i = 0; i < this.t.Count; i++)
            {
                if (sessionFile.Equals(this.t[i]))
                {
                    return i;
                }
            }
            return -1;
        }
        
        public string k
        {
            get
            {
                return this.cet;
            }
        }

        /// <summary>
        /// Gives the file name with extension once the project is saved, and the default name
        /// before that; i is the same without the extension.
        /// </summary>
        public string n
        {
            get
            {
                if (this.cet.Length > 0)
                {
                    return System.IO.Path.GetFileName(this.cet);
                }
                return this.j;
            }
        }

        public string i
        {
            get
            {
                if (this.cet.Length > 0)
                {
                    return System.IO.Path.GetFileNameWithoutExtension(this.cet);
                }
                return this.j;
            }
        }

        public bool h
        {
            get
            {
                return this.ces;
            }
        }

        public ggN L
        {
            get
            {
                return this.s;
            }
        }

        public xN r
        {
            get
            {
                return this.p;
            }
        }

        public Kg M
        {
            get
            {
                return this.cep;
            }
        }

        public lY D
        {
            get
            {
                return this.q;
            }
        }

        public KZ W
        {
            get
            {
                return this.ceq;
            }
        }
        
        protected void V(PropertyChangedEventArgs args)
        {
            if (null != this.PropertyChanged)
            {
                this.PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// Changed and OutputChanged are raised through ceo.c.V, while PropertyChanged is invoked
        /// directly.
        /// </summary>
        protected void ug(EventArgs e)
        {
            this.ceo.c.V(this.OutputChanged, this, e);
        }

        protected void uu(EventArgs e)
        {
            this.ceo.c.V(this.Changed, this, e);
        }

        /// <summary>
        /// Always raises Changed. With markModified, it also sets ces and raises OutputChanged if
        /// ces was false before.
        /// </summary>
        private void SetChanged(bool markModified)
        {
            bool becameModified = false;
            if (markModified)
            {
                becameModified = !this.ces;
                this.ces = true;
            }
            this.uu(EventArgs.Empty);
            if (becameModified)
            {
                this.ug(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the named part every time, and OutputChanged only on the
        /// first change since the last save.
        /// </summary>
        private void SetModified(string propertyName)
        {
            bool becameModified = !this.ces;
            this.ces = true;
            this.V(new PropertyChangedEventArgs(propertyName));
            if (becameModified)
            {
                this.ug(EventArgs.Empty);
            }
        }

        private void UpdateSessionFile(Sl sl)
        {
            if (((Sa)sl).Q != null)
            {
                this.ReplaceSessionFile(sl.F, ((Sa)sl).Q);
            }
        }

        /// <summary>
        /// Only status SZ.V triggers the file swap. UpdateSessionFile skips sessions whose Q is
        /// null, so the entry in t is kept in that case.
        /// </summary>
        private void OnSessionStatusChanged(object sender, Sv e)
        {
            if (e.n == SZ.V)
            {
                this.UpdateSessionFile(e.q);
            }
        }

        private void OnSessionUpdated(object sender, SY e)
        {
            if (e.W.h == SZ.V)
            {
                this.UpdateSessionFile(e.W);
            }
        }

        public override string ToString()
        {
            return this.i;
        }

        /// <summary>
        /// Finds the attached session whose file equals sessionFile and returns its Q, or null if
        /// there is none.
        /// </summary>
        public ggc ux(ggc sessionFile)
        {
            foreach (Sl sl in this.cer)
            {
                if (sl.F.Equals(sessionFile))
                {
                    return ((Sa)sl).Q;
                }
            }
            return null;
        }

        /// <summary>
        /// True when session's file is in t, or, for an Sl, when that exact object is in cer; a
        /// null session gives false.
        /// </summary>
        public bool ut(Sa session)
        {
            if (session == null)
            {
                return false;
            }
            foreach (ggc that in this.t)
            {
                if (that.Equals(session.F))
                {
                    return true;
                }
            }
            if (session is Sl)
            {
                foreach (Sl sl in this.cer)
                {
                    if ((object)sl == (object)session)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static SnapshotHeader GetSnapshotHeader(ggT snapshot)
        {
            return snapshot.L();
        }

        static gHY()
        {
            cen = ii.W();
        }
    }
}
