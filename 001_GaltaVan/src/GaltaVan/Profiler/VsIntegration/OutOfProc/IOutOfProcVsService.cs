using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

using AppProcessInfo = GaltaVan.NetMemProfiler.Core.Serialization.ProcessInfo;
using VsProcessStartInfo = GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// What this process asks Visual Studio for: the solution's projects and builds, the debugger,
    /// source windows, the test runner and UI updates. Visual Studio implements it.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcVsService
    {
        [OperationContract]
        Task ShowSourceDocumentAsync( string documentName, int sourceLine );

        [OperationContract]
        Task ShowSourceAsync( string sourceCode, string language );

        [OperationContract]
        Version GetDevEnvVersion();

        [OperationContract]
        bool GetIsSolutionLoaded();

        [OperationContract]
        bool GetIsBuilding();

        [OperationContract]
        VsProject[] GetStartupProjects();

        [OperationContract]
        VsProject GetSelectedProject( bool webProject );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        VsProcessStartInfo ExtractProcessStartInfo( VsProject project );

        [OperationContract]
        Task<BuildProjectResult> BuildSolutionAsync( bool skipBuild );

        [OperationContract]
        Task<BuildProjectResult> BuildProjectAsync( VsProject project, bool skipBuild );

        [OperationContract]
        bool InitTestRunnerClient( bool enable );

        [OperationContract]
        void UpdateTestRunnerEnvironment( Guid profilerClsId, string connectorPipeName );

        [OperationContract]
        int GetCurrentDbgProcessId();

        [OperationContract]
        void UpdateUI();

        [OperationContract]
        bool GetIsStoppedAtDbgBreak();

        [OperationContract]
        bool IsDebuggingProcess( int processId );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        StartedProcessInfo AttachDebugger( AppProcessInfo processInfo, GaltaVan.Diagnostics.ProcessType processType );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        Task<StartedProcessInfo> LaunchDebuggerAsync( ProcessStartInfo startInfo, GaltaVan.Diagnostics.ProcessType processType, IDictionary<string, string> environment, bool anyCpuAs32Bit );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        Task<StartedProcessInfo> LaunchAppPackageAsync( WinStoreAppCollection apps, IDictionary<string, string> environment, bool anyCpuAs32Bit );

        [OperationContract]
        Task BeginCollectSnapshotAsync( int processId, DbgLaunchAction launchAction );

        [OperationContract]
        void EndCollectSnapshot();

        [OperationContract]
        void AddProfiledProcess( int processId, long debuggerExchangeEntryPoint );

        [OperationContract]
        void RemoveProfiledProcess( int processId );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        Task StartProjectAsync( string sessionId, VsProject project, bool delayed, bool resourceTrackerEnabled );
    }
}
