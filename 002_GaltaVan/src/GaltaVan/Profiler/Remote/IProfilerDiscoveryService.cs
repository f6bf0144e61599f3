/*
 * WCF contract with two array-returning queries and one parameterless void operation, all
 * request/response.
 */
using System.ServiceModel;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.Remote
{
	[ServiceContract]
	interface IProfilerDiscoveryService { 
		[OperationContract]
		SessionInfo[] GetActiveSessions();

		[OperationContract]
		ProcessInfo[] GetProcesses();

		[OperationContract]
		void InitSessionService();
	}
}
