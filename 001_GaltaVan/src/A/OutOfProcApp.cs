using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using EltenorOutOfProcWindowHost;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Threading;

namespace A
{
    /// <summary>
    /// The host object of the out-of-process UI: opens the three services Visual Studio calls
    /// (OutOfProcService, OutOfProcCommandService, OutOfProcSessionService), holds the channels to
    /// the two services Visual Studio offers (IOutOfProcVsService, IOutOfProcWindowHostService), the
    /// window manager and the main command handler. Its addresses are made from the host
    /// connection name: a net.tcp URI (net.tcp://HOST:PORT/NAME) gives NetTcp without security,
    /// Visual Studio's services at PORT and this process's three at PORT+1, PORT+2 and PORT+3 (one
    /// service host per port); any other name gives named pipes under net.pipe://localhost/NAME/.
    /// </summary>
    internal class OutOfProcApp : IProfilerOutOfProcVsContext
    {
        private static readonly ILogger log = LoggerManager.GetLogger("A.OutOfProcApp");

        internal const string OutOfProcServiceName = "OutOfProcService";
        internal const string CommandServiceName = "OutOfProcCommandService";
        internal const string SessionServiceName = "OutOfProcSessionService";
        internal const string VsServiceName = "OutOfProcVsService";
        internal const string WindowHostServiceName = "OutOfProcWindowHostService";

        private static OutOfProcApp instance;

        private readonly OutOfProcProfilerApplication application;
        private readonly MainThreadInvoker mainThreadInvoker;
        private readonly string hostConnectionName;
        private readonly Action shutdown;
        private readonly List<ServiceHost> serviceHosts = new List<ServiceHost>();

        private int processHostId;
        private ChannelFactory<IOutOfProcVsService> vsServiceFactory;
        private ChannelFactory<IOutOfProcWindowHostService> windowHostServiceFactory;
        private IOutOfProcVsService vsService;
        private IOutOfProcWindowHostService windowHostService;
        private OutOfProcWindowManager windowManager;
        private OutOfProcCommandHandler defaultCommandHandler;

        private OutOfProcApp(OutOfProcProfilerApplication application, MainThreadInvoker mainThreadInvoker, string hostConnectionName, int processHostId, Action shutdown)
        {
            this.application = application;
            this.mainThreadInvoker = mainThreadInvoker;
            this.hostConnectionName = hostConnectionName;
            this.processHostId = processHostId;
            this.shutdown = shutdown;
        }

        internal static OutOfProcApp Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Creates the instance. processHostId is the Visual Studio process id when it is known
        /// beforehand, otherwise 0 until Connect tells it.
        /// </summary>
        internal static void CreateInstance(OutOfProcProfilerApplication application, MainThreadInvoker mainThreadInvoker, string hostConnectionName, int processHostId, Action shutdown)
        {
            if (String.IsNullOrEmpty(hostConnectionName))
                throw new ArgumentException("No host connection name.", "hostConnectionName");

            instance = new OutOfProcApp(application, mainThreadInvoker, hostConnectionName, processHostId, shutdown);
        }

        internal OutOfProcWindowManager WindowManager
        {
            get { return this.windowManager; }
        }

        /// <summary>
        /// The channel to Visual Studio's IOutOfProcVsService.
        /// </summary>
        internal IOutOfProcVsService VsService
        {
            get { return this.vsService; }
        }

        /// <summary>
        /// The channel to Visual Studio's IOutOfProcWindowHostService.
        /// </summary>
        internal IOutOfProcWindowHostService WindowHostService
        {
            get { return this.windowHostService; }
        }

        /// <summary>
        /// Creates the channels to Visual Studio (they connect on first use), the window manager and
        /// the main command handler, and opens this process's three services.
        /// </summary>
        internal void OpenServices()
        {
            Binding binding = CreateBinding(this.hostConnectionName);

            this.vsServiceFactory = new ChannelFactory<IOutOfProcVsService>(binding, new EndpointAddress(GetServiceAddress(this.hostConnectionName, VsServiceName)));
            this.windowHostServiceFactory = new ChannelFactory<IOutOfProcWindowHostService>(binding, new EndpointAddress(GetServiceAddress(this.hostConnectionName, WindowHostServiceName)));
            this.vsService = this.vsServiceFactory.CreateChannel();
            this.windowHostService = this.windowHostServiceFactory.CreateChannel();

            this.windowManager = new OutOfProcWindowManager(this.application, this.windowHostService, new OutOfProcServiceInvoker());
            this.defaultCommandHandler = new VsProfilerCommandsManager(this.application, this.windowHostService);

            this.OpenService(new ServiceHost(new OutOfProcService(this, this.mainThreadInvoker)), typeof(IOutOfProcService), binding, OutOfProcServiceName);
            this.OpenService(new ServiceHost(typeof(OutOfProcCommandService)), typeof(IOutOfProcCommandService), binding, CommandServiceName);
            this.OpenService(new ServiceHost(typeof(OutOfProcSessionService)), typeof(IOutOfProcSessionService), binding, SessionServiceName);
        }

        private void OpenService(ServiceHost host, Type contract, Binding binding, string serviceName)
        {
            host.AddServiceEndpoint(contract, binding, GetServiceAddress(this.hostConnectionName, serviceName));
            host.Open();
            lock (this.serviceHosts)
            {
                this.serviceHosts.Add(host);
            }
            log.Info("Opened " + host.Description.Endpoints[0].Address);
        }

        /// <summary>
        /// The binding the connection name calls for: NetTcp without security for a net.tcp URI,
        /// otherwise named pipes.
        /// </summary>
        internal static Binding CreateBinding(string hostConnectionName)
        {
            if (GetTcpBaseAddress(hostConnectionName) != null)
                return new NetTcpBinding(SecurityMode.None);

            return CreatePipeBinding();
        }

        private static Binding CreatePipeBinding()
        {
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        }

        /// <summary>
        /// The address of a service of this process or of Visual Studio.
        /// </summary>
        internal static Uri GetServiceAddress(string hostConnectionName, string serviceName)
        {
            Uri tcpBase = GetTcpBaseAddress(hostConnectionName);
            if (tcpBase == null)
                return new Uri("net.pipe://localhost/" + Uri.EscapeDataString(hostConnectionName) + "/" + serviceName);

            int portOffset;
            switch (serviceName)
            {
                case OutOfProcServiceName:
                    portOffset = 1;
                    break;
                case CommandServiceName:
                    portOffset = 2;
                    break;
                case SessionServiceName:
                    portOffset = 3;
                    break;
                default:
                    portOffset = 0;
                    break;
            }

            var builder = new UriBuilder(tcpBase);
            builder.Port = tcpBase.Port + portOffset;
            builder.Path = tcpBase.AbsolutePath.TrimEnd('/') + "/" + serviceName;
            return builder.Uri;
        }

        private static Uri GetTcpBaseAddress(string hostConnectionName)
        {
            Uri uri;
            if (Uri.TryCreate(hostConnectionName, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeNetTcp)
                return uri;

            return null;
        }

        #region IProfilerOutOfProcVsContext

        IOutOfProcWindowManager IProfilerOutOfProcVsContext.WindowDeployment
        {
            get { return this.windowManager; }
        }

        public IReentrantSyncContext SyncContext
        {
            get { return this.mainThreadInvoker; }
        }

        public OutOfProcCommandHandler DefaultCommandHandler
        {
            get { return this.defaultCommandHandler; }
        }

        public IOutOfProcVsService VisualStudioService
        {
            get { return this.vsService; }
        }

        public int ProcessHostId
        {
            get { return this.processHostId; }
        }

        public IntPtr MainWindowHandle
        {
            get
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    return process.MainWindowHandle;
                }
            }
        }

        /// <summary>
        /// Runs on the main thread. From now on the dialog owner service calls the window host
        /// service of this Visual Studio process.
        /// </summary>
        public void ConnectToHostProcess(int hostProcId)
        {
            log.Info(String.Format(CultureInfo.InvariantCulture, "Connected from host process {0}", hostProcId));
            this.processHostId = hostProcId;
            this.mainThreadInvoker.SetHostService(hostProcId, this.windowHostService);
        }

        /// <summary>
        /// Opens the channels to Visual Studio's two services; false when Visual Studio can't be
        /// reached at their addresses.
        /// </summary>
        public bool ConnectToProfilerService()
        {
            try
            {
                ((ICommunicationObject)this.vsService).Open();
                ((ICommunicationObject)this.windowHostService).Open();
                return true;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                log.Error("Failed to connect to the host's services", ex);
                return false;
            }
        }

        /// <summary>
        /// Ends the program's run. The services are closed on a worker thread, after the call that
        /// asked for the shutdown has been answered.
        /// </summary>
        public void ShutDown()
        {
            log.Info("Shutdown requested by the host");
            this.shutdown();
            ThreadPool.QueueUserWorkItem(_ => this.CloseServices());
        }

        #endregion

        private void CloseServices()
        {
            foreach (var communicationObject in new ICommunicationObject[] { (ICommunicationObject)this.vsService, (ICommunicationObject)this.windowHostService, this.vsServiceFactory, this.windowHostServiceFactory })
            {
                Close(communicationObject);
            }

            ServiceHost[] hosts;
            lock (this.serviceHosts)
            {
                hosts = this.serviceHosts.ToArray();
                this.serviceHosts.Clear();
            }

            foreach (var host in hosts)
            {
                Close(host);
            }
        }

        private static void Close(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
                return;

            try
            {
                if (communicationObject.State == CommunicationState.Faulted)
                    communicationObject.Abort();
                else
                    communicationObject.Close();
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                log.Warn("Failed to close " + communicationObject.GetType().Name, ex);
                communicationObject.Abort();
            }
        }
    }
}
