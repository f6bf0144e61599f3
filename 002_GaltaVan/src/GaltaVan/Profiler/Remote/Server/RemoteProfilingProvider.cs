using System;
using System.Globalization;
using System.ServiceModel;

using App;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.Security;

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// The remote agent of the session host: while started it serves the session service, the
	/// Silverlight provider and the perf-counter service over NetTcp at
	/// net.tcp://127.0.0.1:PORT/, PORT being the value of the host's RemoteMode option.
	/// </summary>
	internal sealed class RemoteProfilingProvider
	{
		internal const string SessionServiceAddress = "ProfilerSessionService";
		internal const string SilverlightProviderAddress = "SilverlightProviderService";
		internal const string PerfCountersAddress = "PerfCountersService";

		private static readonly ILogger logger = LoggerManager.GetLogger("GaltaVan.Profiler.Remote.Server.RemoteProfilingProvider");

		private readonly BindingInfo bindingInfo;
		private readonly ProfilerSessionService sessionService = new ProfilerSessionService();
		private ServiceHost host;

		internal RemoteProfilingProvider(BindingInfo bindingInfo)
		{
			if (bindingInfo == null)
			{
				throw new ArgumentNullException("bindingInfo");
			}
			this.bindingInfo = bindingInfo;
		}

		/// <summary>
		/// Null when the options give no port (RemoteMode without an int value) or a port out of
		/// range. The agent asks no credentials of its clients. Remote sessions keep their data
		/// at the client, so there are no session files here for the tracker.
		/// </summary>
		internal static RemoteProfilingProvider Create(HostOptions options, ISessionFileTracker sessionFileTracker)
		{
			object portOption = options.GetOption(SettingKeys.RemoteMode);
			int port;
			if (portOption is int)
			{
				port = (int)portOption;
			}
			else if (portOption == null || !int.TryParse(portOption.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
			{
				logger.Error("Remote mode needs the port to listen on.");
				return null;
			}
			if (port <= 0 || port > 65535)
			{
				logger.Error("Invalid remote port " + port + ".");
				return null;
			}
			return new RemoteProfilingProvider(new Profiling.TcpServiceHostFactory(CreateBaseAddress(port), null));
		}

		internal static Uri CreateBaseAddress(int port)
		{
			return new Uri("net.tcp://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
		}

		internal BindingInfo BindingInfo
		{
			get { return this.bindingInfo; }
		}

		internal ProfilerSessionService SessionService
		{
			get { return this.sessionService; }
		}

		internal bool IsRunning
		{
			get { return this.host != null && this.host.State == CommunicationState.Opened; }
		}

		internal void Start()
		{
			if (this.host != null)
			{
				throw new InvalidOperationException("The remote profiling provider is already started.");
			}

			RemoteProfilingCredentials credentials = this.bindingInfo.Credentials;
			RightsManager.Instance.RequireAuthentication = credentials != null && credentials.Type != RemoteCredentialsType.None;

			RemoteAgentService agentService = new RemoteAgentService(this.sessionService, new global::App.SilverlightProvider(), new global::App.SecuredPerfCountersService());
			ServiceHost serviceHost = this.bindingInfo.CreateServiceHost<IProfilerSessionService>(agentService, SessionServiceAddress);
			this.bindingInfo.AddServiceEndpoint<ISilverlightProviderService>(serviceHost, SilverlightProviderAddress);
			this.bindingInfo.AddServiceEndpoint<IPerfCountersService>(serviceHost, PerfCountersAddress);
			serviceHost.Description.Behaviors.Add(new ProfilerFaultBehavior());
			serviceHost.Open();
			this.host = serviceHost;
			logger.Info("Remote profiling agent listening at " + this.bindingInfo.BaseAddress + ".");
		}

		/// <summary>
		/// Closes the sessions of the remote clients, then the host.
		/// </summary>
		internal void Stop()
		{
			ServiceHost serviceHost = this.host;
			if (serviceHost == null)
			{
				return;
			}
			this.host = null;
			this.sessionService.CloseAll();
			try
			{
				serviceHost.Close();
			}
			catch (CommunicationException x)
			{
				logger.Warn("Failed to close the remote profiling host.", x);
				serviceHost.Abort();
			}
			catch (TimeoutException x)
			{
				logger.Warn("Failed to close the remote profiling host.", x);
				serviceHost.Abort();
			}
			logger.Info("Remote profiling agent stopped.");
		}
	}
}
