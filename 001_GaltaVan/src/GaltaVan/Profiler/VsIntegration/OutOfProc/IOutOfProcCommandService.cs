using System;
using System.ServiceModel;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The Visual Studio menu commands, by command set and id, that this process executes and
    /// reports the state of (OutOfProcCommandService).
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcCommandService
    {
        [OperationContract]
        bool ExecuteCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId );

        [OperationContract( IsOneWay = true )]
        void ExecuteOneWayCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId );

        [OperationContract]
        UpdateCommandResult UpdateCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId, out RemoteCommandData remoteCmdData );
    }
}
