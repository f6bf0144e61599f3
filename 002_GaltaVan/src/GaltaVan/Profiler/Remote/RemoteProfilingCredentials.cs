using System;

namespace GaltaVan.Profiler.Remote
{
	/// <summary>
	/// How a client authenticates to a remote profiling server, and the user name and password
	/// when Type is UserName (a user name may be written as "domain\user").
	/// </summary>
	public class RemoteProfilingCredentials
	{
		public RemoteProfilingCredentials(RemoteCredentialsType type)
		{
			this.Type = type;
		}

		public RemoteProfilingCredentials(string userName, string password)
		{
			this.Type = RemoteCredentialsType.UserName;
			this.UserName = userName;
			this.Password = password;
		}

		public RemoteCredentialsType Type { get; private set; }

		public string UserName { get; private set; }

		public string Password { get; private set; }
	}
}
