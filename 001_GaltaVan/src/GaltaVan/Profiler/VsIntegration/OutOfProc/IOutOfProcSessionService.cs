using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The session documents and process starts Visual Studio asks this process for
    /// (OutOfProcSessionService).
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcSessionService
    {
        [OperationContract]
        Task AbortStartProcessAsync( int startContextId );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        Task<OutOfProcStartProcessContext> BeginStartProcessAsync( string sessionId, bool expectProcInfo, DbgLaunchAction dbgLaunchAction );

        [OperationContract]
        Task EndStartProcessAsync( int startContextId );

        [OperationContract]
        Task<bool> InjectCallbackAsync( int startContextId, int processId );

        [OperationContract]
        bool IsSessionAvailable( string sessionId );

        [OperationContract]
        Task LaunchIEAsync( int startContextId, string url );

        [OperationContract]
        bool IsSessionModified( OutOfProcWindowId windowId );

        [OperationContract]
        Task<bool> LoadSessionAsync( OutOfProcWindowId windowId, string sessionPath );

        [OperationContract]
        bool SaveSession( OutOfProcWindowId windowId, string sessionPath );

        [OperationContract]
        Task NotifyProcessStartedAsync( int startContextId, StartedProcessInfo startedProcessInfo );

        [OperationContract]
        void OnDebugContinue( int processId );

        [OperationContract]
        Task ShowInstanceInfoAsync( int processId, uint instanceNo );

        [OperationContract]
        [FaultContract( typeof( OutOfProcFault ) )]
        Task StartProcessAsync( int startContextId, string executablePath, string workingDir, string arguments, bool mergeEnvironment );

        [OperationContract]
        Task<OutOfProcSessionInformation> StartTestRunnerSessionAsync( OutOfProcWindowId windowId, string title );

        [OperationContract]
        Task<bool> StopSessionAsync( string sessionId, SessionCloseAction documentCloseAction );

        [OperationContract]
        FieldSet[] GetAvailableFieldSets( OutOfProcWindowId windowId );

        [OperationContract]
        FieldSet? GetFieldSet( OutOfProcWindowId windowId );

        [OperationContract( IsOneWay = true )]
        void SetFieldSet( OutOfProcWindowId windowId, FieldSet fieldSet, bool isSingleFieldSet );

        [OperationContract]
        Task<SessionStatus> GetSessionStatusAsync( OutOfProcWindowId windowId );
    }
}
