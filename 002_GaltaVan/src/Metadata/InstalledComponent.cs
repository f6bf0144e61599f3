namespace Metadata
{
    /// <summary>
    /// Class denoting the installation path of a component.
    /// </summary>
    /// <remarks>
    /// Instances of this class are typically used to denote a result of
    /// querying the Windows Installer for installation locations.
    /// </remarks>
    public class InstalledComponent
    {
		private string installationPath;
        private ComponentKind kind;

		/// <summary>
		/// The path comes from LocateComponent, which only constructs this after checking that the
		/// file exists.
		/// </summary>
		internal InstalledComponent(string path, ComponentKind kind)
		{
			this.installationPath = path;
            this.kind = kind;
		}

        /// <summary>
        /// Gets the installation path.
        /// </summary>
        public string Path
		{
			get
            {
                return installationPath;
            }
        }

        /// <summary>
        /// Gets the kind of the component.
        /// </summary>
        public ComponentKind Kind
        {
            get
            {
                return kind;
            }
        }
    }
}
