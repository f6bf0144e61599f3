using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The windows Visual Studio hosts for this process: document and tool windows, their
    /// captions, keyboard and tab-out forwarding, and the owners of this process's dialogs.
    /// Visual Studio implements it. Window handles travel as 32-bit ints (OutOfProcParameter).
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcWindowHostService
    {
        [OperationContract]
        Task CreateEditorWindowHostAsync( OutOfProcWindowId windowId, string windowType, bool activate );

        [OperationContract]
        void ShowToolWindow( string windowType );

        [OperationContract]
        void ActivateWindow( OutOfProcWindowId windowId );

        [OperationContract]
        void SetWindowCaption( OutOfProcWindowId windowId, string text, bool isFilePath );

        [OperationContract]
        Task<bool> TrySetWindowCaptionAsync( OutOfProcWindowId windowId, string text, bool isFilePath );

        [OperationContract]
        void UpdateUI( OutOfProcWindowId windowId, string part );

        [OperationContract]
        void NotifyDocumentDirty( OutOfProcWindowId windowId, bool isDirty );

        [OperationContract]
        bool TabOut( OutOfProcWindowId windowId, WpfTraversalRequest request );

        [OperationContract]
        bool BeginPreProcessMessage( OutOfProcWindowId windowId, WindowsMessage message, bool handled );

        [OperationContract]
        bool EndPreProcessMessage( OutOfProcWindowId windowId, WindowsMessage message, bool handled );

        [OperationContract]
        void BeginShowDialog();

        [OperationContract]
        void EndShowDialog( bool activateOwner );

        [OperationContract]
        int GetDialogOwner();

        [OperationContract]
        void ReleaseDialogOwner( int ownerHwnd );

        [OperationContract]
        void CenterDialog( int dialogHwnd, int ownerHwnd );
    }
}
