namespace App
{
	/// <summary>
	/// The options of the session host (see <see cref="HostOptions"/>).
	/// </summary>
	internal enum SettingKeys
	{
		/// <summary>No main window.</summary>
		NoGui,

		/// <summary>No main window and no messages.</summary>
		Silent,

		/// <summary>bool: whether the main window shows; wins over NoGui and Silent.</summary>
		ShowGui,

		/// <summary>Serve a remote client instead of running a session.</summary>
		RemoteMode,

		/// <summary>string: the program to profile.</summary>
		ProgramPath,

		/// <summary>string: the command line arguments of the program.</summary>
		ProgramArguments,

		/// <summary>string: the folder the program starts in.</summary>
		WorkingDirectory,

		/// <summary>int: the port the host's profiled process is reached on.</summary>
		ProcessPort
	}
}
