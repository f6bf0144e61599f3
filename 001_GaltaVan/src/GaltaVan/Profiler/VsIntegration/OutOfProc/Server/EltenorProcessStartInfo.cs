namespace GaltaVan.Profiler.VsIntegration.OutOfProc.Server
{
    /// <summary>
    /// What to profile when Visual Studio starts a project of its solution: the profiler asks
    /// Visual Studio to start the project (VsProfileProcessStarter) instead of starting a
    /// program itself.
    /// </summary>
    public class EltenorProcessStartInfo : ProfileProcessStartInfo
    {
        private readonly VsProject project;
        private readonly bool isDotNetCore;

        public EltenorProcessStartInfo( ProfilingType profilingType, string name, VsProject project, bool isDotNetCore )
            : base( profilingType, name )
        {
            this.project = project;
            this.isDotNetCore = isDotNetCore;
        }

        protected EltenorProcessStartInfo( EltenorProcessStartInfo other )
            : base( other )
        {
            this.project = other.project;
            this.isDotNetCore = other.isDotNetCore;
        }

        public VsProject Project
        {
            get { return this.project; }
        }

        /// <summary>
        /// True when the project runs on .NET Core, whose host processes are not profiled.
        /// </summary>
        public bool IsDotNetCore
        {
            get { return this.isDotNetCore; }
        }

        public override ProfileProcessStartInfo Clone()
        {
            return new EltenorProcessStartInfo( this );
        }
    }
}
