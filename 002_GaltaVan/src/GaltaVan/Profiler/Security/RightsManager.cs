using System;
using System.ServiceModel;

namespace GaltaVan.Profiler.Security
{
	/// <summary>
	/// Decides whether the caller of a remote service operation may use it. When the agent
	/// requires credentials (RequireAuthentication), an anonymous caller is refused with a
	/// ProfilerFault; when the agent is started without credentials, every caller that reaches
	/// it is let in.
	/// </summary>
	internal sealed class RightsManager
	{
		private static readonly RightsManager instance = new RightsManager();

		private RightsManager()
		{
		}

		public static RightsManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Set by the remote profiling provider from the credentials type its host is built with.
		/// </summary>
		public bool RequireAuthentication { get; set; }

		/// <summary>
		/// Demands the right to read data of the agent (resource: the item read, or null for the
		/// agent itself).
		/// </summary>
		public void DemandView(object resource)
		{
			this.Demand("view");
		}

		/// <summary>
		/// Demands the right to run and change profiling sessions.
		/// </summary>
		public void DemandProfile(object resource)
		{
			this.Demand("profile");
		}

		private void Demand(string right)
		{
			if (!this.RequireAuthentication)
			{
				return;
			}

			ServiceSecurityContext context = ServiceSecurityContext.Current;
			if (context == null || context.IsAnonymous)
			{
				string message = "Access denied: the caller has no " + right + " rights.";
				throw new FaultException<ProfilerFault>(new ProfilerFault(message), message);
			}
		}
	}
}
