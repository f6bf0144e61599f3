// Stand-in for Visual Studio's side of the two contracts the out-of-process UI calls back
// (IOutOfProcVsService, IOutOfProcWindowHostService), for the tests only: Visual Studio is the host
// program and is not rebuilt. It serves both contracts from one service host at the addresses the
// host connection name gives (A.OutOfProcApp.GetServiceAddress) and, as Visual Studio does, calls the
// program's services. It answers only what the tests ask; the other operations are not part of it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.Tests.OutOfProc
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class VisualStudioStandIn : IOutOfProcVsService, IOutOfProcWindowHostService, IDisposable
    {
        private readonly string hostConnectionName;
        private readonly List<ICommunicationObject> channelFactories = new List<ICommunicationObject>();
        private ServiceHost host;

        public VisualStudioStandIn(string hostConnectionName)
        {
            this.hostConnectionName = hostConnectionName;
        }

        /// <summary>
        /// What GetIsBuilding answers: whether a build of the solution is running.
        /// </summary>
        public bool IsBuilding { get; set; }

        public void Open()
        {
            var binding = A.OutOfProcApp.CreateBinding(this.hostConnectionName);
            this.host = new ServiceHost(this);
            this.host.AddServiceEndpoint(typeof(IOutOfProcVsService), binding, A.OutOfProcApp.GetServiceAddress(this.hostConnectionName, A.OutOfProcApp.VsServiceName));
            this.host.AddServiceEndpoint(typeof(IOutOfProcWindowHostService), binding, A.OutOfProcApp.GetServiceAddress(this.hostConnectionName, A.OutOfProcApp.WindowHostServiceName));
            this.host.Open();
        }

        /// <summary>
        /// A channel to one of the program's services, as Visual Studio opens it.
        /// </summary>
        public T ConnectTo<T>(string serviceName)
        {
            var factory = new ChannelFactory<T>(A.OutOfProcApp.CreateBinding(this.hostConnectionName), new EndpointAddress(A.OutOfProcApp.GetServiceAddress(this.hostConnectionName, serviceName)));
            this.channelFactories.Add(factory);
            return factory.CreateChannel();
        }

        /// <summary>
        /// Aborts the channels to the program's services, which ends their sessions there, so
        /// that the program's service hosts can close, then this stand-in's own host.
        /// </summary>
        public void Dispose()
        {
            foreach (ICommunicationObject factory in this.channelFactories)
            {
                factory.Abort();
            }
            this.channelFactories.Clear();
            if (this.host != null)
            {
                this.host.Abort();
                this.host = null;
            }
        }

        public bool GetIsBuilding()
        {
            return this.IsBuilding;
        }

        public void UpdateUI()
        {
        }

        #region Not part of the stand-in

        private static Exception NotPartOfStandIn()
        {
            return new NotSupportedException("Not part of the Visual Studio stand-in.");
        }

        public Task ShowSourceDocumentAsync(string documentName, int sourceLine) { throw NotPartOfStandIn(); }
        public Task ShowSourceAsync(string sourceCode, string language) { throw NotPartOfStandIn(); }
        public Version GetDevEnvVersion() { throw NotPartOfStandIn(); }
        public bool GetIsSolutionLoaded() { throw NotPartOfStandIn(); }
        public VsProject[] GetStartupProjects() { throw NotPartOfStandIn(); }
        public VsProject GetSelectedProject(bool webProject) { throw NotPartOfStandIn(); }
        public GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo ExtractProcessStartInfo(VsProject project) { throw NotPartOfStandIn(); }
        public Task<BuildProjectResult> BuildSolutionAsync(bool skipBuild) { throw NotPartOfStandIn(); }
        public Task<BuildProjectResult> BuildProjectAsync(VsProject project, bool skipBuild) { throw NotPartOfStandIn(); }
        public bool InitTestRunnerClient(bool enable) { throw NotPartOfStandIn(); }
        public void UpdateTestRunnerEnvironment(Guid profilerClsId, string connectorPipeName) { throw NotPartOfStandIn(); }
        public int GetCurrentDbgProcessId() { throw NotPartOfStandIn(); }
        public bool GetIsStoppedAtDbgBreak() { throw NotPartOfStandIn(); }
        public bool IsDebuggingProcess(int processId) { throw NotPartOfStandIn(); }
        public StartedProcessInfo AttachDebugger(GaltaVan.NetMemProfiler.Core.Serialization.ProcessInfo processInfo, GaltaVan.Diagnostics.ProcessType processType) { throw NotPartOfStandIn(); }
        public Task<StartedProcessInfo> LaunchDebuggerAsync(ProcessStartInfo startInfo, GaltaVan.Diagnostics.ProcessType processType, IDictionary<string, string> environment, bool anyCpuAs32Bit) { throw NotPartOfStandIn(); }
        public Task<StartedProcessInfo> LaunchAppPackageAsync(WinStoreAppCollection apps, IDictionary<string, string> environment, bool anyCpuAs32Bit) { throw NotPartOfStandIn(); }
        public Task BeginCollectSnapshotAsync(int processId, DbgLaunchAction launchAction) { throw NotPartOfStandIn(); }
        public void EndCollectSnapshot() { throw NotPartOfStandIn(); }
        public void AddProfiledProcess(int processId, long debuggerExchangeEntryPoint) { throw NotPartOfStandIn(); }
        public void RemoveProfiledProcess(int processId) { throw NotPartOfStandIn(); }
        public Task StartProjectAsync(string sessionId, VsProject project, bool delayed, bool resourceTrackerEnabled) { throw NotPartOfStandIn(); }

        public Task CreateEditorWindowHostAsync(OutOfProcWindowId windowId, string windowType, bool activate) { throw NotPartOfStandIn(); }
        public void ShowToolWindow(string windowType) { throw NotPartOfStandIn(); }
        public void ActivateWindow(OutOfProcWindowId windowId) { throw NotPartOfStandIn(); }
        public void SetWindowCaption(OutOfProcWindowId windowId, string text, bool isFilePath) { throw NotPartOfStandIn(); }
        public Task<bool> TrySetWindowCaptionAsync(OutOfProcWindowId windowId, string text, bool isFilePath) { throw NotPartOfStandIn(); }
        public void UpdateUI(OutOfProcWindowId windowId, string part) { throw NotPartOfStandIn(); }
        public void NotifyDocumentDirty(OutOfProcWindowId windowId, bool isDirty) { throw NotPartOfStandIn(); }
        public bool TabOut(OutOfProcWindowId windowId, WpfTraversalRequest request) { throw NotPartOfStandIn(); }
        public bool BeginPreProcessMessage(OutOfProcWindowId windowId, WindowsMessage message, bool handled) { throw NotPartOfStandIn(); }
        public bool EndPreProcessMessage(OutOfProcWindowId windowId, WindowsMessage message, bool handled) { throw NotPartOfStandIn(); }
        public void BeginShowDialog() { throw NotPartOfStandIn(); }
        public void EndShowDialog(bool activateOwner) { throw NotPartOfStandIn(); }
        public int GetDialogOwner() { throw NotPartOfStandIn(); }
        public void ReleaseDialogOwner(int ownerHwnd) { throw NotPartOfStandIn(); }
        public void CenterDialog(int dialogHwnd, int ownerHwnd) { throw NotPartOfStandIn(); }

        #endregion
    }
}
