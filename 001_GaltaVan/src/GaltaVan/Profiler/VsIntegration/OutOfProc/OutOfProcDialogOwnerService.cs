/*
 * Gives WPF dialogs in this process an owner window that lives in a separate host process. Each
 * host request goes through the dispatcher to the IOutOfProcWindowHostService selected by the
 * context's ProcessHostId. InitDialogOwner attaches an existing window to the host's owner handle
 * and hooks its activation, load and close events, so the host receives BeginShowDialog,
 * CenterDialog, EndShowDialog and ReleaseDialogOwner over the dialog's life. ShowDialogWithOwner
 * wraps a window-creating callback in BeginShowDialog/EndShowDialog; when the suggested owner is
 * unusable, it runs the callback inside the modal loop of a hidden window owned by the host
 * handle. Handles cross the process boundary narrowed with NarrowSigned and come back widened with
 * WidenSigned.
 */
using System;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.WpfControls;
using GaltaVan.Services;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Deriving from DispatcherObject supplies the Dispatcher that ShowDialogWithOwner uses to
    /// queue the dialog callback.
    /// </summary>
    internal class OutOfProcDialogOwnerService : DispatcherObject, IDialogOwnerService
    {
        private readonly IProfilerOutOfProcVsContext context;
        private readonly DirectCallDispatcher dispatcher;

        internal OutOfProcDialogOwnerService(IProfilerOutOfProcVsContext context, DirectCallDispatcher dispatcher)
        {
            this.context = context;
            this.dispatcher = dispatcher;
        }

        public void BeginShowDialog()
        {
            this.DispatchCallIfRequired(h => h.BeginShowDialog());
        }

        public void EndShowDialog()
        {
            this.DispatchCallIfRequired(h => h.EndShowDialog(false));
        }

        public bool InitDialogOwner(Window window)
        {
            // A null host result is treated as 0, which widens to IntPtr.Zero; the method then
            // returns false and leaves the window untouched.
            IntPtr hwnd = OutOfProcParameter.WidenSigned(this.DispatchValueCallIfRequired(hs => hs.GetDialogOwner()) ?? 0);

            if (hwnd != IntPtr.Zero)
            {
                var ownerData = new
                                    {
                                        HWnd = hwnd
                                    };

                var helper = new WindowInteropHelper(window);
                // The local handlers below capture ownerSet. It is set only on the first
                // activation, so BeginShowDialog goes out once, and EndShowDialog is sent only if
                // that happened.
                bool ownerSet = false;
                helper.Owner = ownerData.HWnd;
                window.Activated += Window_Activated;

                if (window.WindowStartupLocation == WindowStartupLocation.CenterOwner)
                {
                    // The owner belongs to another process, so the host centers the dialog once it is loaded.
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Setting Manual stops WPF from positioning the window itself; Window_Loaded
                    // later sends both handles to the host's CenterDialog.
                    window.Loaded += this.Window_Loaded;
                }

                var dialogWindow = window as DialogWindow;
                if (dialogWindow != null)
                {
                    // For a DialogWindow, EndShowDialog is sent from BeforeClose. Other windows
                    // send it from Closed (see the dialogWindow == null check), so no window sends
                    // it from both handlers.
                    dialogWindow.BeforeClose += DialogWindow_BeforeClose;
                }
                
                void Window_Activated(object sender, EventArgs e)
                {
                    // Only use this one time...
                    if (!ownerSet)
                    {
                        Console.WriteLine("Window_Activated");
                        this.DispatchCallIfRequired(h => h.BeginShowDialog());
                        ownerSet = true;
                    }
                }

                void DialogWindow_BeforeClose(object sender, EventArgs e)
                {
                    if (ownerSet)
                    {
                        // Reads whether the main window is active at closing time and passes that
                        // flag to the host's EndShowDialog.
                        bool activateOwner = NativeMethods.IsWindowActive(this.context.MainWindowHandle);
                        this.DispatchCallIfRequired(hs => hs.EndShowDialog(activateOwner));
                    }
                }

                window.Closed += Window_Closed;

                void Window_Closed(object sender, EventArgs e)
                {
                    // ReleaseDialogOwner is sent on every close, whether or not activation
                    // happened. It pairs with the GetDialogOwner call that produced the handle.
                    this.DispatchCallIfRequired(hs => hs.ReleaseDialogOwner(OutOfProcParameter.NarrowSigned(ownerData.HWnd)));
                    if (ownerSet && dialogWindow == null)
                    {
                        bool activateOwner = NativeMethods.IsWindowActive(this.context.MainWindowHandle);
                        this.DispatchCallIfRequired(hs => hs.EndShowDialog(activateOwner));
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The three DispatchCallIfRequired variants differ only by result kind: reference results,
        /// no result, and value results returned as nullable. Each targets context.ProcessHostId.
        /// </summary>
        private TResult DispatchCallIfRequired<TResult>( Func<IOutOfProcWindowHostService, TResult> call)
            where TResult : class
        {
            return dispatcher.TryFuncCallWithHost( context.ProcessHostId, call );
        }

        private void DispatchCallIfRequired( Action<IOutOfProcWindowHostService> call )
        {
            dispatcher.TryActionCallWithHost( context.ProcessHostId, call );
        }

        private TResult? DispatchValueCallIfRequired<TResult>( Func<IOutOfProcWindowHostService, TResult> call)
            where TResult : struct
        {
            return dispatcher.TryValueFuncCallWithHost( context.ProcessHostId, call );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper((Window)sender);
            IntPtr dialogHwnd = helper.Handle;
            IntPtr ownerHwnd = helper.Owner;
            this.DispatchCallIfRequired(hs => hs.CenterDialog(OutOfProcParameter.NarrowSigned(dialogHwnd), OutOfProcParameter.NarrowSigned(ownerHwnd)));
        }

        /// <summary>
        /// Shows a dialog with the specified window as owner, but calls the specified method to create the window.
        /// This is intended to used with windows that construct the window within a constructor, since this is
        /// necessary to allow dialogs created with the remote UI to have use a remote UI as their owner.
        /// </summary>
        /// <typeparam name="T">Type of window to show.</typeparam>
        /// <param name="suggestedOwner">Window that would be suggested as owner if this was running in-proc. It is only used as owner
        /// if it can be used as an owner.</param>
        /// <param name="func">The method/callback that creates the window.</param>
        /// <returns>The result of the ShowDialog call.</returns>
        public T ShowDialogWithOwner< T >( Window suggestedOwner, Func< Window, T > func)
        {
            // BeginShowDialog is sent before any work, and the finally below sends
            // EndShowDialog(false), so the host gets the end call even if func throws.
            this.DispatchCallIfRequired( h => h.BeginShowDialog());
            try
            {
                T result = default(T);

                // Only when the suggested owner fails CanUseOwner does the code ask the host for
                // an owner handle.
                if (!DialogServices.CanUseOwner(suggestedOwner))
                {
                    // If the host returns no handle (null or 0), func gets a null owner and the
                    // dialog runs without one.
                    IntPtr hwnd = OutOfProcParameter.WidenSigned(this.DispatchValueCallIfRequired(hs => hs.GetDialogOwner()) ?? 0);
                    if (hwnd != IntPtr.Zero)
                    {
                        try
                        {
                            var window = new HiddenWindow();
                            window.ShowInTaskbar = false;
                            // Run the dialog from the Loaded event, so that the hidden owner window is shown first
                            window.Loaded += OpenDialog;
                            var helper = new WindowInteropHelper(window);
                            helper.Owner = hwnd;
                            // ShowDialog blocks in the hidden window's modal loop. Loaded fires,
                            // OpenDialog queues RunDialog, and func runs with the hidden window as
                            // owner. RunDialog then closes the hidden window, ShowDialog returns,
                            // and result holds func's value.
                            window.ShowDialog();

                            void OpenDialog( object sender, RoutedEventArgs e )
                            {
                                // BeginInvoke defers func until the Loaded handler has returned,
                                // so func's own dialog starts after the hidden window is fully
                                // shown.
                                this.Dispatcher.BeginInvoke( new Action( RunDialog ) );
                            }
                            
                            void RunDialog()
                            {
                                result = func(window);
                                window.Close();
                            }
                        }
                        finally
                        {
                            // The owner handle is released even if creating or showing the windows
                            // throws.
                            this.DispatchCallIfRequired(h => h.ReleaseDialogOwner(OutOfProcParameter.NarrowSigned(hwnd)));
                        }
                    }
                    else
                    {
                        // func receives null as owner here.
                        result = func(null);
                    }
                }
                else
                {
                    result = func(suggestedOwner);
                }

                return result;
            }
            finally
            {
                this.DispatchCallIfRequired( h => h.EndShowDialog(false));
            }
        }

        public IntPtr GetOwnerHwnd()
        {
            // A handle from NativeMethods.GetWpfWindowHandle takes precedence; the host is asked
            // only when that handle is zero.
            IntPtr hwnd = NativeMethods.GetWpfWindowHandle();
            if (hwnd != IntPtr.Zero)
                return hwnd;

            return OutOfProcParameter.WidenSigned(this.DispatchValueCallIfRequired(hs => hs.GetDialogOwner()) ?? 0);
        }

        public void ReleaseOwnerHwnd( IntPtr hWnd )
        {
            this.DispatchCallIfRequired(hs => hs.ReleaseDialogOwner(OutOfProcParameter.NarrowSigned(hWnd)));
        }

        /// <summary>
        /// A zero-size, borderless window kept out of the taskbar. It exists only to be owned by
        /// the host handle and to own the real dialog.
        /// </summary>
        private class HiddenWindow : Window
        {
            private const uint SWP_NOMOVE = 0x0002;
            private const uint SWP_NOACTIVATE = 0x0010;

            internal HiddenWindow()
            {
                SizeToContent = SizeToContent.Manual;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
                WindowStyle = WindowStyle.None;
                Width = Height = 0;
                MaxWidth = MaxHeight = 0;
                ResizeMode = ResizeMode.NoResize;
            }

            
            protected override Size ArrangeOverride(Size arrangeBounds)
            {
                // Returning an empty size keeps the window's content from enlarging it.
                return new Size();
            }

            protected override void OnSourceInitialized(EventArgs e)
            {
                base.OnSourceInitialized(e);
                // This seems to be enough to hide the window completely
                var helper = new WindowInteropHelper( this );
                // Win32 SetWindowPos with zero width and height shrinks the native window to 0x0.
                // SWP_NOMOVE keeps its position and SWP_NOACTIVATE avoids taking focus. Because
                // SWP_NOZORDER is not passed, the zero insert-after handle (HWND_TOP) places it at
                // the top of the z-order.
                NativeMethods.SetWindowPos( helper.Handle, System.IntPtr.Zero, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE );
            }
        }
    }
}
