namespace A
{
	/// <summary>
	/// How the host starts the projects to profile.
	/// </summary>
	internal enum ProjectStartMode
	{
		/// <summary>
		/// Started without the debugger.
		/// </summary>
		StartWithoutDebugging,

		/// <summary>
		/// Started under the host's debugger (the Debug commands; Professional and Enterprise).
		/// </summary>
		StartDebugging
	}
}
