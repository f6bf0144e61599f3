namespace A
{
	/// <summary>
	/// How the host starts the projects to profile.
	/// </summary>
	internal enum BB
	{
		/// <summary>
		/// Started without the debugger.
		/// </summary>
		I,

		/// <summary>
		/// Started under the host's debugger (the Debug commands; Professional and Enterprise).
		/// </summary>
		Q
	}
}
