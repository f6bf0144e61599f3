using System;
using System.Windows;

namespace GaltaVan.Services
{
    /// <summary>
    /// Gives the dialogs of this process an owner window, which may belong to the host process
    /// (OutOfProcDialogOwnerService).
    /// </summary>
    public interface IDialogOwnerService
    {
        void BeginShowDialog();

        void EndShowDialog();

        /// <summary>
        /// Returns false when no owner could be given to the window.
        /// </summary>
        bool InitDialogOwner( Window window );

        T ShowDialogWithOwner<T>( Window suggestedOwner, Func<Window, T> func );

        IntPtr GetOwnerHwnd();

        void ReleaseOwnerHwnd( IntPtr hWnd );
    }
}
